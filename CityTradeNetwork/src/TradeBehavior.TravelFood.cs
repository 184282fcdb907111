/*
 * Keeps a trade shipment's party supplied with operating food. Rations are sized from travel days
 * and daily consumption, then the cheapest eligible market food is bought one unit at a time
 * against the trip's cash. PrepareDepartureFood holds the party at home until the departure goal
 * is met. TickTravelResupply either polls a pending supplier or searches Settlement.All for one,
 * steers the party there and calls BuyTravelFood on arrival. State is shared through fields on the
 * Shipment and through two hour-stamped caches keyed by roster-version strings, which stop a
 * purchase or adequacy check from repeating when nothing has changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using TaleWorlds.Library;

namespace CityTradeNetwork
{
    public sealed partial class TradeBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Days come from the route distance between the two settlements and the party's current
        /// speed, so the same leg plans more days for a slower party.
        /// </summary>
        private int TravelDays(MobileParty p,Settlement at,Settlement target)
        {
            return TravelSupplyRules.Days(RouteDistance(at,target),p.Speed);
        }
        /// <summary>
        /// Every food goal and floor in this file passes through here; for example the resupply
        /// floor is Rations(p,2).
        /// </summary>
        private int Rations(MobileParty p,int days)
        {
            return TravelSupplyRules.Food(SupplyDaily(p),days);
        }
        private int AvailableFood(MobileParty p)
        {
            // The count is delegated to PlayerCargoProtection, and each read is timed under the
            // "food-read" label.
            using(_performance.Measure("food-read")) return PlayerCargoProtection.AvailableFood(p);
        }
        private int FoodPrice(Settlement at,MobileParty p)
        {
            // The filter mirrors what BuyTravelFoodCore can buy: trade-item food with stock above
            // Config.MarketReserve. The result is the cheapest price a purchase would start at.
            var food=at.ItemRoster.Where(r=>IsTradeItem(r.EquipmentElement.Item)&&r.EquipmentElement.Item.IsFood&&r.Amount>Config.MarketReserve)
                .Select(r=>r.EquipmentElement.Item).ToList();
            // An empty market falls back to a fixed 30, so the reserve calculation still receives
            // a positive price.
            return food.Count==0?30:food.Min(i=>Price(at,i,p,true));
        }
        private int PlannedOperatingReserve(MobileParty p,Settlement at,Settlement target)
        {
            // This overload plans for the direct hop from at to target, not a whole route.
            var days=TravelDays(p,at,target);var food=Rations(p,days);
            return TravelSupplyRules.Reserve(p.TotalWage,days,food,AvailableFood(p),FoodPrice(at,p));
        }
        private int PlannedOperatingReserve(MobileParty p,Settlement at,IList<string> route)
        {
            // This overload sizes the window over the given route with SupplyWindowDays instead of
            // a single leg.
            var days=SupplyWindowDays(p,at,route,0,false,at);
            return TravelSupplyRules.Reserve(p.TotalWage,days,Rations(p,days),AvailableFood(p),FoodPrice(at,p));
        }
        private double PlannedFoodWeight(MobileParty p,Settlement at,IList<string> route)
        {
            // Shortfall is rations minus food already held, clamped at zero. For example, 40
            // needed and 25 held gives 15.
            var missing=Math.Max(0,Rations(p,SupplyWindowDays(p,at,route,0,false,at))-AvailableFood(p));
            var foodWeights=at.ItemRoster.Where(r=>IsTradeItem(r.EquipmentElement.Item)&&r.EquipmentElement.Item.IsFood).Select(r=>r.EquipmentElement.Item.Weight).ToList();
            // Each missing unit is weighed as the heaviest food on sale, at least 0.1, or 10 if
            // the market has none. For example, 15 missing units at a maximum weight of 1.5 gives
            // 22.5.
            return missing*(foodWeights.Count==0?10f:Math.Max(0.1f,foodWeights.Max()));
        }
        private void BuyTravelFood(Shipment trip,Settlement at)
        {
            using(_performance.Measure("food-buy"))
            BuyTravelFoodCore(trip,at);
        }
        private void BuyTravelFoodCore(Shipment trip,Settlement at)
        {
            // Closed trips, player-led trips without a charter and settlements without a
            // component, which has the gold that receives payment, are skipped.
            if(trip==null||trip.Closed||(trip.PlayerLed&&trip.Charter==null)||at==null||at.SettlementComponent==null)return;
            var p=Party(trip);if(p==null||p.Party.MapEvent!=null||!SupplyPresent(trip,p,at))return;
            var depotTown=Place(State.FindDepot(trip.DepotId).TownId);
            // A returning trip that is back at its depot town needs no further food, so its
            // reserve is cleared.
            if(trip.Returning&&at==depotTown){trip.OperatingReserve=0;return;}
            // The goal never drops below a pending ResupplyGoal, so a target set while diverting
            // is not shrunk by a shorter window here.
            var days=SupplyWindowDays(trip,p,at);var goal=Math.Max(trip.ResupplyGoal,Rations(p,days));
            var before=AvailableFood(p);var missing=Math.Max(0,goal-before);
            // With nothing to buy, the reserve is recomputed with a unit price of 1.
            if(missing==0){trip.OperatingReserve=TravelSupplyRules.Reserve(p.TotalWage,days,goal,before,1);return;}
            // The key includes the market roster's VersionNo, so any change in market stock yields
            // a different key.
            var snapshot=trip.Id+"|"+at.StringId+"|"+trip.Stop+"|"+trip.Returning+"|"+at.ItemRoster.VersionNo;
            int failedCash;
            // If an attempt with the same key was recorded within the last half hour and cash is
            // unchanged, the outcome cannot differ, so the call returns.
            if(missing>0&&_foodPurchaseAttempts.TryGet(snapshot,Hour,0.5,out failedCash)&&failedCash==trip.Cash)return;
            var weight=CargoWeight(p);var capacity=p.InventoryCapacity;
            // Items are ranked by their price at the start, with modified items excluded. This
            // order stays fixed while prices are re-read inside the loop.
            var choices=at.ItemRoster.Where(r=>IsTradeItem(r.EquipmentElement.Item)&&r.EquipmentElement.Item.IsFood&&r.Amount>Config.MarketReserve&&r.EquipmentElement.ItemModifier==null)
                .OrderBy(r=>Price(at,r.EquipmentElement.Item,p,true)).ToList();
            foreach(var r in choices)
            {
                var item=r.EquipmentElement.Item;int qty=0;long spent=0;
                // Units are bought one at a time, and Config.MarketReserve units are always left
                // in the market.
                while(missing>0&&at.ItemRoster.GetItemNumber(item)>Config.MarketReserve)
                {
                    var price=Price(at,item,p,true);
                    // A unit is refused when cash is short, when the settlement's gold would pass
                    // int.MaxValue, or when capacity is full. The loop then moves on to the next
                    // item, which may be lighter.
                    if(trip.Cash<price||(long)at.SettlementComponent.Gold+price>int.MaxValue||weight+item.Weight>capacity)break;
                    // These four steps must stay together: market stock down, party stock up,
                    // settlement gold up, trip cash down.
                    at.ItemRoster.AddToCounts(item,-1);p.ItemRoster.AddToCounts(item,1);
                    at.SettlementComponent.ChangeGold(price);
                    ChangeTripCash(trip,-price,0);
                    qty++;missing--;spent+=price;weight+=item.Weight;
                }
                // One ledger entry is written per item, carrying the quantity and the total spent,
                // with the net recorded as negative.
                if(qty>0)Record(State.FindDepot(trip.DepotId),trip,at,item.StringId,"运输口粮",qty,0,spent,spent,-spent,"实际市场购买运营口粮；合同货物不参与消耗；按当前模型预备"+days+"天");
                if(missing<=0)break;
            }
            // The key is rebuilt because the purchases changed the roster version. The stored key
            // then matches the post-purchase market, so an untouched market with the same cash
            // returns early at the check above.
            snapshot=trip.Id+"|"+at.StringId+"|"+trip.Stop+"|"+trip.Returning+"|"+at.ItemRoster.VersionNo;
            _foodPurchaseAttempts.Put(snapshot,trip.Cash,Hour);
            trip.OperatingReserve=TravelSupplyRules.Reserve(p.TotalWage,days,goal,AvailableFood(p),FoodPrice(at,p));
            // A remaining shortfall is reported in the status and in the log.
            if(missing>0){trip.Status="运营口粮不足"+missing+"件：市场、资金或运力受限";Log.Write("SUPPLY SHORT "+trip.Id+" at="+at.StringId+" missing="+missing+" reserve="+trip.OperatingReserve);}
        }
        private bool SupplyPresent(Shipment trip,MobileParty party,Settlement at)
        {
            if(at==null)return false;
            if(party.CurrentSettlement!=at)
            {
                // The native map can stop just inside a small settlement's radius.
                // Operating food is still supply from that place once the party is
                // on the settlement side of its gate; requiring a zero-gate
                // coincidence can keep a fully supplied ship sailing past the dock.
                var isArrivalTarget=trip.ResupplyArrivalId==at.StringId||trip.ArrivalLocationId==at.StringId;
                // Outside the settlement, only a village counts. It must be the trip's resupply or
                // arrival target, on the same land or sea side as its gate, and within 0.25 of the
                // gate.
                return at.IsVillage&&isArrivalTarget&&party.Position.IsOnLand==at.GatePosition.IsOnLand&&
                    (party.GetPosition2D-at.GatePosition.ToVec2()).Length<=.25f;
            }
            return true;
        }
        /// <summary>
        /// Returns true while a resupply target is pending or the party has been held or steered.
        /// Returns false when the caller may continue normal routing.
        /// </summary>
        private bool TickTravelResupply(Shipment trip)
        {
            var p=Party(trip);var depot=State.FindDepot(trip.DepotId);
            if(p==null||depot==null||trip.Closed||(trip.PlayerLed&&trip.Charter==null)||trip.Paused||p.Party.MapEvent!=null)return false;
            var depotTown=Place(depot.TownId);
            // Once home on the return leg, all resupply state is cleared.
            if(trip.Returning&&p.CurrentSettlement==depotTown)
            {
                trip.ResupplyTargetId=null;trip.ResupplyArrivalId=null;trip.ResupplyGoal=0;
                return false;
            }
            var target=Place(trip.ResupplyTargetId);
            // The key covers the party's item, member and prison roster versions plus its
            // location, so a change to any of them forces a fresh adequacy check.
            var snapshot=trip.Id+"|"+trip.Stop+"|"+trip.Returning+"|"+p.ItemRoster.VersionNo+"|"+p.MemberRoster.VersionNo+"|"+p.PrisonRoster.VersionNo+"|"+(p.CurrentSettlement==null?"field":p.CurrentSettlement.StringId);
            bool adequate;
            // With no target or goal and departure food prepared, a positive result cached within
            // the last hour skips the check.
            if(target==null&&trip.ResupplyGoal==0&&trip.SupplyPrepared&&_adequateSupply.TryGet(snapshot,Hour,1.0,out adequate))return false;
            bool arriving=target!=null&&trip.ResupplyArrivalId==target.StringId;
            // A pending target that is not yet arriving is re-polled at most hourly. Between polls
            // the method keeps control and returns true.
            if(target!=null&&!arriving&&!TravelSupplyRules.ShouldPollDiversion(true,Hour,trip.ResupplyLastAttempt,1.0))return true;
            if(target!=null)trip.ResupplyLastAttempt=Hour;
            var floor=Rations(p,2);
            var before=AvailableFood(p);
            // Without a target, enough food for the larger of the floor and the goal caches
            // adequacy and releases the party.
            if(target==null&&!TravelSupplyRules.NeedsResupply(before,Math.Max(floor,trip.ResupplyGoal)))
            {trip.ResupplyGoal=0;_adequateSupply.Put(snapshot,true,Hour);return false;}
            // A target that is no longer allowed is dropped. ResupplyLastAttempt is set to Hour-1,
            // so Hour minus it equals 1, the one-hour gate below passes, and a new search runs in
            // this same call.
            if(target!=null&&!IsAllowed(target,p,depotTown))
            {trip.ResupplyTargetId=null;trip.ResupplyArrivalId=null;trip.ResupplyGoal=0;target=null;trip.ResupplyLastAttempt=Hour-1;}
            if(target==null)
            {
                // A search runs at most once an hour. In between, the party is held only when it
                // has no food at all.
                if(Hour-trip.ResupplyLastAttempt<1)
                {
                    if(before==0){p.SetMoveModeHold();return true;}
                    return false;
                }
                trip.ResupplyLastAttempt=Hour;
                // Exhaustion must not freeze the caravan while every food purchase is
                // rejected by a partially filled cargo hold elsewhere.  Retry the
                // current allowed supplier, then the nearest affordable substitute.
                if(p.CurrentSettlement!=null&&IsAllowed(p.CurrentSettlement,p,depotTown)&&
                    (p.CurrentSettlement.StringId!=trip.ResupplyFailedId||Hour>=trip.ResupplyRetryAfter))
                {
                    // The current settlement is tried first, unless it failed within its six-hour
                    // retry window.
                    BuyTravelFood(trip,p.CurrentSettlement);
                    before=AvailableFood(p);
                    // Success means reaching the largest of the goal, the two-day floor and the
                    // current window's rations.
                    if(before>=Math.Max(trip.ResupplyGoal,Math.Max(floor,Rations(p,SupplyWindowDays(trip,p,p.CurrentSettlement)))))
                    {trip.ResupplyGoal=0;return false;}
                    // The failed settlement is blacklisted for six hours, so the search below
                    // skips it.
                    trip.ResupplyFailedId=p.CurrentSettlement.StringId;
                    trip.ResupplyRetryAfter=Hour+6;
                }
                // Without free cargo capacity or operating cash no market can
                // fill the goal.
                var freeWeight=p.InventoryCapacity-CargoWeight(p);
                if(freeWeight<=0||trip.Cash<=0)
                {
                    trip.Status="口粮待补齐：运营款或运力不足";
                    if(before==0){p.SetMoveModeHold();return true;}
                    return false;
                }
                using(_performance.Measure("resupply-search"))
                {
                    // Candidates are allowed towns or villages, not the failed one, and reachable:
                    // ports when at sea, the same land side otherwise. Each must stock some
                    // unmodified food above the reserve whose unit weight fits. They are ranked by
                    // SupplyDistance within Config.AutoRouteRadius, and the first with an
                    // affordable offer is taken.
                    target=Settlement.All.Where(s=>(s.IsTown||s.IsVillage)&&IsAllowed(s,p,depotTown)&&
                            (s.StringId!=trip.ResupplyFailedId||Hour>=trip.ResupplyRetryAfter)&&s.SettlementComponent!=null)
                        .Where(s=>p.IsCurrentlyAtSea?s.HasPort:s.Position.IsOnLand==p.Position.IsOnLand)
                        .Where(s=>s.ItemRoster.Any(r=>r.Amount>Config.MarketReserve&&r.EquipmentElement.Item!=null&&r.EquipmentElement.ItemModifier==null&&r.EquipmentElement.Item.IsFood&&r.EquipmentElement.Item.Weight<=freeWeight))
                        .Select(s=>new{Town=s,Distance=SupplyDistance(p,s)})
                        .Where(s=>s.Distance>=0&&s.Distance<=Config.AutoRouteRadius)
                        .OrderBy(s=>s.Distance).Select(s=>s.Town)
                        .FirstOrDefault(s=>HasSupplyOffer(trip,p,s,freeWeight));
                }
                if(target==null)
                {trip.Status="口粮不足：附近无可负担补给";if(before==0){p.SetMoveModeHold();return true;}return false;}
                // The arrival id is cleared, so the new target is not treated as arriving at the
                // polling gate above.
                trip.ResupplyTargetId=target.StringId;trip.ResupplyArrivalId=null;
                trip.ResupplyLastAttempt=Hour;
                // The goal is raised to cover the window from the chosen target.
                trip.ResupplyGoal=Math.Max(trip.ResupplyGoal,Rations(p,SupplyWindowDays(trip,p,target)));
                Log.Write("RESUPPLY DIVERT "+trip.Id+" target="+target.StringId+" food="+before+" goal="+trip.ResupplyGoal);
            }
            if(SupplyPresent(trip,p,target))
            {
                // Cash is reconciled with the party before BuyTravelFood spends trip.Cash.
                ReconcileCash(trip,p);
                var provisioningBefore=AvailableFood(p);
                BuyTravelFood(trip,target);
                var after=AvailableFood(p);
                var refillGoal=Math.Max(trip.ResupplyGoal,Rations(p,SupplyWindowDays(trip,p,target)));
                if(TravelSupplyRules.RefillComplete(provisioningBefore,after,refillGoal,floor))
                {
                    trip.ResupplyTargetId=null;trip.ResupplyArrivalId=null;trip.ResupplyGoal=0;trip.ResupplyFailedId=null;trip.ResupplyRetryAfter=0;trip.ResupplyLastAttempt=Hour;
                    // When the supplier is also the route's next stop, arrival is recorded there,
                    // and a trip that is not player-led is flagged for dispatch.
                    if(target.StringId==NextStop(trip))
                    {
                        TradeCycle.Arrive(trip,target.StringId,Hour);
                        if(!trip.PlayerLed)trip.NeedsDispatch=true;
                    }
                    trip.Status="已补给口粮，继续原商路";
                    Log.Write("RESUPPLY COMPLETE "+trip.Id+" at="+target.StringId+" food="+after+" goal="+refillGoal);
                    return false;
                }
                // On a partial refill the target is dropped and blacklisted for six hours. With
                // ResupplyLastAttempt set to Hour, the next search waits an hour.
                trip.ResupplyTargetId=null;trip.ResupplyArrivalId=null;
                trip.ResupplyFailedId=target.StringId;trip.ResupplyRetryAfter=Hour+6;
                trip.ResupplyLastAttempt=Hour;
                trip.Status="补给未配齐：已备"+after+"件，目标"+refillGoal+"件；另寻可用补给点";
                Log.Write("RESUPPLY PARTIAL "+trip.Id+" at="+target.StringId+" food="+after+" goal="+refillGoal);
                // Keep the ship moving to the next reachable supplier.  A
                // standing caravan cannot discover a different market.
                if(after==0){p.SetMoveModeHold();return true;}
                return false;
            }
            else
            {
                MobileParty.NavigationType mode;string reason;
                // If no navigation to the target exists, the party is held and the reason goes
                // into the status.
                if(!TryNavigation(p,target,trip.Transport,out mode,out reason))
                {p.SetMoveModeHold();trip.Status="补给路径受阻："+reason;return true;}
                // The party must leave its current settlement before it can move toward the
                // target.
                if(p.CurrentSettlement!=null)LeaveSettlementAction.ApplyForParty(p);
                MoveIfNeeded(p,target,mode);
            }
            trip.Status="紧急补给："+target.Name;
            return true;
        }
        private bool PrepareDepartureFood(Shipment trip,MobileParty p,Settlement home)
        {
            // Departure food is only bought at the very start of an outbound trip. Any later state
            // passes straight through.
            if((trip.PlayerLed&&trip.Charter==null)||
                trip.SupplyPrepared||trip.Returning||trip.Stop>0||trip.Visited.Count>0)return true;
            // A party that is not at home is marked prepared without buying anything.
            if(p.CurrentSettlement!=home){trip.SupplyPrepared=true;return true;}
            var required=Rations(p,SupplyWindowDays(trip,p,home));
            trip.ResupplyGoal=Math.Max(required,trip.ResupplyGoal);
            BuyTravelFood(trip,home);
            var available=AvailableFood(p);
            if(available>=trip.ResupplyGoal)
            {trip.SupplyPrepared=true;trip.ResupplyGoal=0;return true;}
            // Returning false with the party held tells the caller that departure is blocked until
            // the goal is met.
            p.SetMoveModeHold();
            trip.Status="出发口粮待备齐："+available+"/"+trip.ResupplyGoal+"件（资金、货源或运力受限）";
            return false;
        }
        private bool HasSupplyOffer(Shipment trip,MobileParty p,Settlement at)
        {
            // Free weight is capacity minus the current cargo weight.
            return HasSupplyOffer(trip,p,at,p.InventoryCapacity-CargoWeight(p));
        }
        private bool HasSupplyOffer(Shipment trip,MobileParty p,Settlement at,double freeWeight)
        {
            // An offer needs at least one unit that is affordable, fits the free weight and leaves
            // the market reserve intact.
            if(at.SettlementComponent==null||trip.Cash<=0||freeWeight<=0)return false;
            return at.ItemRoster.Any(r=>IsTradeItem(r.EquipmentElement.Item)&&r.EquipmentElement.Item.IsFood&&
                r.Amount>Config.MarketReserve&&r.EquipmentElement.ItemModifier==null&&
                Price(at,r.EquipmentElement.Item,p,true)<=trip.Cash&&
                r.EquipmentElement.Item.Weight<=freeWeight);
        }
        private double SupplyDistance(MobileParty party,Settlement at)
        {
            if(party.CurrentSettlement==at)return 0;
            // When at sea, naval distance is used only for port settlements, with every navigation
            // type allowed.
            var distance=Campaign.Current.Models.MapDistanceModel.GetDistance(party,at,
                party.IsCurrentlyAtSea&&at.HasPort,
                party.IsCurrentlyAtSea?MobileParty.NavigationType.All:MobileParty.NavigationType.Default,out _);
            // A NaN, infinite or negative distance becomes PositiveInfinity, so a finite
            // AutoRouteRadius filter drops that settlement.
            return !float.IsNaN(distance)&&!float.IsInfinity(distance)&&distance>=0?distance:double.PositiveInfinity;
        }
    }
}
