/*
 * Runs one caravan shipment from stop to stop and settles it when it returns. At each stop
 * SellCargo sells cargo one unit at a time at the live market price, and BuySupplies fills the
 * trip's purchase needs within cash, capacity and stock limits. Advance and MoveNext pick the next
 * allowed stop and issue the move order. CompleteTrip moves the remaining cargo and cash into the
 * home depot, pays any task reward, and then keeps or releases the caravan. LoseTrip writes off a
 * failed trip. The remaining helpers serve logistics trips: leader repair, a busy check, retry
 * throttling and choosing a national leader. All these methods read and write the shared State
 * ledger, the depots and the Shipment fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace CityTradeNetwork
{
    public sealed partial class TradeBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Sells each item one unit per pass, so the price is read again after every sale as the
        /// settlement's stock changes. Selling an item stops at the first failed check.
        /// </summary>
        private void SellCargo(Shipment trip, Settlement location)
        {
            var depot = State.FindDepot(trip.DepotId); var party = Party(trip);
            // When a player plan exists for this stop, only items with a delivery line are sold,
            // and each line is capped at Target minus Done.
            var plan = PlayerPlan(trip, location.StringId);
            // Sets the floor on price over average cost basis. Version 1 trips start from 1.12,
            // other trips from the config value, and the task minimum wins if it is higher. With a
            // basis of 100 and a ratio of 1.12, the price must be at least 112.
            var ratio = Math.Max(trip.ActivityVersion == 1 ? 1.12 : Config.MinSellCostRatio, TaskRewards.MinimumSaleRatio(trip));
            // Takes a snapshot with ToList because emptied lots are removed from trip.Cargo inside
            // the loop.
            foreach (var id in trip.Cargo.Select(c=>c.ItemId).Distinct().ToList())
            {
                var line = plan?.Deliveries.FirstOrDefault(l => l.ItemId == id);
                if (plan != null && line == null) continue;
                // Without a plan, version 0 trips do not sell items that also appear among their
                // purchase needs.
                if (plan == null && trip.ActivityVersion == 0 && trip.Purchases.Any(n => n.ItemId == id)) continue;
                var item = Item(id); if (!IsTradeItem(item)) continue;
                // Version 0 sells any lot of the item; other versions sell only lots whose
                // destination is this settlement.
                var lots = trip.Cargo.Where(s => s.ItemId == id && s.Quantity > 0 && (trip.ActivityVersion == 0 || s.DestinationId == location.StringId)).ToList();
                int target = Inventory.Units(lots);
                if (trip.CityEscort != null) target = Math.Min(target, DestinationGap(location, item, trip));
                if (trip.ActivityVersion == 1) target = Math.Min(target, DestinationGap(location, item, trip));
                if (line != null) target = Math.Min(target, Math.Max(0, line.Target - line.Done));
                // Tracks the remaining basis and units so the average basis can be recomputed
                // after each unit. For 3 units with a total basis of 300 the average is 100; after
                // selling a unit with basis 90 it becomes 210/2 = 105.
                long remaining = lots.Sum(s => s.Basis); int remainingUnits = Inventory.Units(lots);
                for (int i = 0; i < target && remainingUnits > 0; i++)
                {
                    int price = Price(location, item, party, false);
                    double basis = (double)remaining / remainingUnits;
                    // Stops when the town cannot pay, when trip cash would overflow int, or when
                    // the party's trade gold would overflow. The trade gold check is skipped for
                    // player-led trips without a charter. It also stops when the price falls below
                    // the floor.
                    if (location.SettlementComponent.Gold < price || (long)trip.Cash + price > int.MaxValue || ((trip.PlayerLed && trip.Charter == null) == false && (long)party.PartyTradeGold + price > int.MaxValue) || price < basis * ratio) break;
                    var lot = lots.FirstOrDefault(s=>s.Quantity>0); if (lot == null) break;
                    // An emptied lot is removed from both the local list and the trip cargo.
                    var taken = lot.Take(1); if (lot.Quantity == 0) { lots.Remove(lot); trip.Cargo.Remove(lot); }
                    remaining -= taken.Basis; remainingUnits--; if (line != null) line.Done++;
                    // The checked addition throws OverflowException instead of wrapping.
                    if (trip.RewardVersion >= 2) trip.RewardTradedValue = checked(trip.RewardTradedValue + taken.Basis);
                    party.ItemRoster.AddToCounts(item, -1); location.ItemRoster.AddToCounts(item, 1);
                    location.SettlementComponent.ChangeGold(-price); ChangeTripCash(trip, price, taken.PlayerShare);
                    if (trip.CityEscort != null) RecordCitySale(trip, price);
                    else TaskRewards.RecordTurnover(trip, location.StringId, price);
                    // The ledger row carries quantity 1, the price as unit and total amount, the
                    // unit's basis, and the profit as price minus basis.
                    Record(depot,trip,location,id,"销售",1,price,price,taken.Basis,price-taken.Basis,"按成交时实际市场价");
                }
            }
        }

        /// <summary>
        /// Buys one unit per pass for each purchase need. It stops on price, cash reserve, town
        /// gold overflow, local stock, the cargo unit limit or the weight capacity.
        /// </summary>
        private void BuySupplies(Shipment trip, Settlement location)
        {
            var depot = State.FindDepot(trip.DepotId); var party = Party(trip);
            var plan = PlayerPlan(trip, location.StringId);
            bool market = trip.ActivityVersion == 1;
            HashSet<string> sold = null;
            // In market mode, items this shipment already sold at this settlement are found from
            // the ledger and not bought back here.
            if (market)
            {
                sold = new HashSet<string>();
                foreach (var e in State.Ledger)
                    if (e.ShipmentId == trip.Id && e.LocationId == location.StringId && e.Kind == "销售") sold.Add(e.ItemId);
            }
            // A CargoLimit of 0 or less falls back to Config.CargoUnits. Units and weight are read
            // once here and then updated by hand in the loop.
            int limit=trip.CargoLimit>0?trip.CargoLimit:Config.CargoUnits; int units=Inventory.Units(trip.Cargo); double weight=CargoWeight(party); double capacity=party.InventoryCapacity;
            foreach (var need in trip.Purchases)
            {
                if (sold != null && sold.Contains(need.ItemId)) continue;
                var line = plan?.Purchases.FirstOrDefault(l => l.ItemId == need.ItemId);
                if (plan != null && line == null) continue;
                // The amount to buy is the need's target minus the units of that item already
                // carried, and is never negative.
                var item = Item(need.ItemId); if (!IsTradeItem(item)) continue; int buyable = Math.Max(0, need.Target - Inventory.Count(trip.Cargo, need.ItemId));
                if (line != null) buyable = Math.Min(buyable, Math.Max(0, line.Target - line.Done));
                // Market mode buys only from the computed surplus. Otherwise the roster count is
                // used, and buying stops once 2 or fewer units remain.
                int localStock = market ? SourceMarketSurplus(location, item) : location.ItemRoster.GetItemNumber(item);
                for (int i=0;i<buyable;i++)
                {
                    var sourcePrice=Price(location,item,party,true);
                    // The price cap is item.Value times MaxBuyValueRatio, but never below 1. Cash
                    // above the operating reserve must cover the price.
                    if (sourcePrice > Math.Max(item.Value*Config.MaxBuyValueRatio,1) || trip.Cash-trip.OperatingReserve<sourcePrice || (long)location.SettlementComponent.Gold+sourcePrice>int.MaxValue) break;
                    if ((!market && localStock<=2) || (market && localStock<=0) || units>=limit || weight+item.Weight>capacity) break;
                    location.ItemRoster.AddToCounts(item,-1); party.ItemRoster.AddToCounts(item,1); location.SettlementComponent.ChangeGold(sourcePrice);
                    // ChangeTripCash returns the player's share of the money spent, and that share
                    // is stored on the new stock lot.
                    var share=ChangeTripCash(trip,-sourcePrice,0);
                    Inventory.Put(trip.Cargo,new Stock{ItemId=item.StringId,Quantity=1,Basis=sourcePrice,Source=need.Purpose,PlayerShare=share});
                    // Cargo value counts from reward version 1 and traded value from version 2.
                    // Traded value is also increased by sales at cost basis.
                    if (trip.RewardVersion >= 1) trip.RewardCargoValue = checked(trip.RewardCargoValue + sourcePrice);
                    if (trip.RewardVersion >= 2) trip.RewardTradedValue = checked(trip.RewardTradedValue + sourcePrice);
                    if (line != null) line.Done++;
                    // Escort trips record no turnover for purchases; their sales go through
                    // RecordCitySale instead.
                    if (trip.CityEscort == null) TaskRewards.RecordTurnover(trip, location.StringId, sourcePrice, true);
                    Record(depot,trip,location,item.StringId,"采购",1,sourcePrice,sourcePrice,0,0,need.Purpose+"；未交付前为在途库存");
                    // Keeps the local counters in step so the next pass checks its limits without
                    // reading the rosters again.
                    localStock--; units++; weight += item.Weight;
                }
            }
        }

        /// <summary>
        /// Saves the returning flag before advancing, so the RETURN log is written only on the step
        /// where the trip turns home.
        /// </summary>
        private void Advance(Shipment trip, Settlement location)
        {
            bool wasReturning = trip.Returning;
            TradeCycle.Advance(trip, location.StringId, State.FindDepot(trip.DepotId).TownId);
            if (!wasReturning && trip.Returning) Log.Write("RETURN " + trip.Id + " party=" + trip.PartyId + " home=" + State.FindDepot(trip.DepotId).TownId);
            trip.Status = trip.Returning ? "返程" : "前往 " + PlaceName(NextStop(trip));
        }

        /// <summary>
        /// An escort goes to its handover town after an accident, or on the way back when a forced
        /// return is set. All other trips follow TradeCycle.
        /// </summary>
        public string NextStop(Shipment trip) => trip.CityEscort != null && (trip.CityEscort.Accident || (trip.Returning && trip.CityEscort.ForcedReturn)) ? trip.CityEscort.HandoverTownId : TradeCycle.NextStop(trip, State.FindDepot(trip.DepotId).TownId);

        /// <summary>
        /// Returns true only when a move order was issued. Passing maintained as true skips
        /// MaintainCityEscort when the caller has already run it.
        /// </summary>
        private bool MoveNext(Shipment trip, bool maintained = false)
        {
            var party = Party(trip); var depot = State.FindDepot(trip.DepotId);
            var home = Place(depot.TownId);
            var destination = Place(NextStop(trip));
            if (trip.CityEscort != null)
            {
                // Escort maintenance may end this step or change the route, so the destination is
                // read again afterwards.
                if (!maintained && MaintainCityEscort(trip)) return false;
                destination = Place(NextStop(trip));
                if (trip.Closed || !CitySafe(destination, party, depot) || !CityReachable(destination, party)) { party.SetMoveModeHold(); return false; }
            }
            // Each disallowed destination is logged as a detour and skipped. Passing the route's
            // end switches the trip to returning, which ends the loop. At most MaxStops+1 skips
            // are tried.
            int skip = 0;
            while (!IsAllowed(destination,party,home) && !trip.Returning && skip++ < Config.MaxStops+1)
            {
                Record(depot,trip,destination,null,"改道",0,0,0,0,0,"目的地围城、敌对或被掠夺");
                trip.Stop++;
                if (trip.Stop >=trip.Route.Count) trip.Returning=true;
                destination = Place(NextStop(trip));
            }
            // If even the final destination, such as home, is not allowed, the party holds and
            // waits.
            if (!IsAllowed(destination,party,home)) { party.SetMoveModeHold(); trip.Status="家乡受阻，等待"; return false; }
            if (!PrepareDepartureFood(trip, party, home)) return false;
            string reason; MobileParty.NavigationType navigation;
            if (!TryNavigation(party,destination, trip.Transport, out navigation, out reason)) { party.SetMoveModeHold(); trip.Status=reason; return false; }
            var position=party.GetPosition2D;
            // Progress resets when the party has moved more than 0.5 by Manhattan distance, or on
            // the first check. More than 12 hours without progress counts one recovery attempt.
            // The fourth attempt makes the party hold.
            if (Math.Abs(position.X - trip.ProgressX) + Math.Abs(position.Y - trip.ProgressY) > 0.5 || trip.LastProgressHour == 0) { trip.ProgressX = position.X; trip.ProgressY = position.Y; trip.LastProgressHour = Hour; trip.RecoveryAttempts = 0; }
            else if (Hour - trip.LastProgressHour > 12)
            {
                trip.LastProgressHour = Hour; trip.RecoveryAttempts++;
                if (trip.RecoveryAttempts > 3) { party.SetMoveModeHold(); trip.Status = "路径受阻，等待通行；请查看运行诊断"; return false; }
            }
            // A party still inside a settlement is made to leave before the move order is given.
            if (party.CurrentSettlement != null) LeaveSettlementAction.ApplyForParty(party);
            MoveIfNeeded(party,destination, navigation);
            trip.Status=(trip.Returning?"返程："+destination.Name:"行进："+destination.Name);
            return true;
        }

        /// <summary>
        /// Holds and leaves the current settlement first. DEPART is logged only when the trip
        /// started inside one.
        /// </summary>
        private void LeaveAndMove(Shipment trip)
        {
            var party = Party(trip); var origin = party.CurrentSettlement; if (origin != null) { party.SetMoveModeHold(); LeaveSettlementAction.ApplyForParty(party); }
            MoveNext(trip); if (origin != null) Log.Write("DEPART " + trip.Id + " from=" + origin.StringId + " to=" + NextStop(trip) + " returning=" + trip.Returning);
        }

        /// <summary>
        /// Does nothing on a closed trip and hands escort trips to CompleteCityEscort. It throws
        /// unless the party is at its home depot town, and for a charter the player must be there
        /// as well.
        /// </summary>
        public void CompleteTrip(Shipment trip)
        {
            if (trip.Closed) return;
            if (trip.CityEscort != null) { CompleteCityEscort(trip); return; }
            var depot=State.FindDepot(trip.DepotId); var home=Place(depot.TownId); var party=Party(trip);
            if (party == null || party.CurrentSettlement != home) throw new InvalidOperationException("必须回到出发商栈交付。");
            if (trip.Charter != null && Settlement.CurrentSettlement != home) throw new InvalidOperationException("请本人返回原城与商队实际交接。");
            // A recovery trip waits outside settlement when depot cash plus party trade gold minus
            // private cash would overflow int.
            if (trip.Id.StartsWith("ctn_recovery_", StringComparison.Ordinal) && (long)depot.Cash + party.PartyTradeGold - trip.PrivateCash > int.MaxValue)
            { party.SetMoveModeHold(); trip.Status = "已回城，商栈资金容量不足，等待接收余款与货物"; return; }
            if (trip.PlayerLed) FinishTaskEscort(trip);
            TradeItemRules.RetireExcludedTargets(trip, IsTradeItemId);
            // Cargo and cash are reconciled against the party before anything moves to the depot.
            ReconcileCargo(trip,party); ReconcileCash(trip,party);
            foreach (var stock in trip.Cargo.ToList())
            {
                var item=Item(stock.ItemId); if (item != null) { party.ItemRoster.AddToCounts(item,-stock.Quantity); stock.DestinationId = null; Inventory.Put(depot.Stock,stock); Record(depot,trip,home,item.StringId,"返城入库",stock.Quantity,0,0,0,0,"库存调拨，采购物资按实际成本入库"); }
            }
            // Trips that are AI-run or chartered carry their cash in PartyTradeGold, so it is
            // taken out of the party here.
            trip.Cargo.Clear(); if (!trip.PlayerLed || trip.Charter != null) party.PartyTradeGold-=trip.Cash;
            // Both values are saved before the transfer, which changes trip.Cash by reference.
            int tripCash=trip.Cash,personal=trip.PlayerFunds;
            if (trip.Charter != null) ReturnCharterCash(trip);
            else { Accounting.TransferCash(ref trip.Cash, ref depot.Cash, tripCash); depot.PlayerFunds=checked(depot.PlayerFunds+personal); trip.PlayerFunds=0; }
            trip.Closed=true; trip.Status="已结算";
            depot.TotalTrips++;
            // A chartered caravan stays under quest control, holds, and is re-listed among the
            // depot's caravans.
            if (trip.Charter != null) { StopCharterEscort(trip); FinishCharter(trip, party.MemberRoster.TotalManCount); PayClosedCharterDebt(trip); party.Ai.SetDoNotMakeNewDecisions(true); party.SetPartyUsedByQuest(true); party.SetMoveModeHold(); if(!depot.Caravans.Contains(party.StringId)) depot.Caravans.Add(party.StringId); }
            if (trip.CityTask && trip.PlayerLed) {
                // Reward settlement is passed the hero's gold by reference and the number of
                // visited towns.
                int gold=Hero.MainHero.Gold; int reward=TaskRewards.Settle(trip,depot,ref gold,trip.Visited.Count(id=>Place(id)?.IsTown==true));
                if(reward>0){Hero.MainHero.ChangeHeroGold(reward);Record(depot,trip,home,null,"带队任务报酬",0,0,reward,reward,-reward,"公共资金支付；合同应计 "+trip.RewardDue+(trip.RewardVersion>=5?"；按合同各站实际销售额及锁定比例":trip.RewardVersion==4?"；逐站实际销售收入+任务采购支出2%":"；货值 "+TaskRewards.EffectiveValue(trip)+"；比例 "+trip.CargoRewardPercent+"%"));}
                // The notice shows a partial payment whenever the amount paid is less than the
                // amount due.
                Notice("本城交易任务已清算：应计 "+trip.RewardDue+"，实付 "+reward+" 第纳尔"+(reward<trip.RewardDue?"（公共资金或钱包容量限制，按可付额结清）。":"。"));
                UpdateQuest(trip, "返城交付完成。\n" + TaskContractText(trip));
            }
            // A caravan repeats when TradeCycle allows it, or always when its fleet profile is
            // held or upgraded. A repeating caravan stays listed, keeps its AI frozen and holds;
            // any other caravan is removed and its AI is freed.
            if (!trip.PlayerLed) { bool repeat=TradeCycle.CanRepeat(trip,depot,Config,State.Shipments.Count(s=>!s.Closed&&!s.PlayerLed&&s.DepotId==depot.Id)); var fleet=FleetProfile(party); if(fleet!=null && (fleet.Hold || fleet.Upgraded)) repeat=true; if(repeat){if(!depot.Caravans.Contains(party.StringId)) depot.Caravans.Add(party.StringId);} else depot.Caravans.Remove(party.StringId); party.Ai.SetDoNotMakeNewDecisions(repeat); party.SetPartyUsedByQuest(repeat); if(repeat)party.SetMoveModeHold(); }
            FinishQuest(trip, true); RefreshNeeds(depot);
            // Depot inputs are delivered only when the mod is enabled and the depot is private,
            // purchased, or AI economy is on.
            if (Config.Enabled) { if(!depot.IsPublic || depot.IsPurchased || Config.AiEconomyEnabled)DeliverDepotInputs(depot); }
            Record(depot,trip,home,null,"订单结算",0,0,0,0,0,"余款与未售库存返还");
            if(trip.PlayerOwned)Notice("商队已返城结算："+home.Name);
            Log.Write("SETTLED " + trip.Id + " party=" + trip.PartyId + " depot=" + depot.Id + " cash=" + depot.Cash);
            // The caravan is restarted last, after every settlement step.
            if(!trip.PlayerLed && depot.Caravans.Contains(party.StringId)) TryRestartCaravan(depot,party);
        }

        /// <summary>
        /// Escort trips are passed to MaintainCityEscort instead of being closed here.
        /// </summary>
        private void LoseTrip(Shipment trip, string reason)
        {
            if (trip.CityEscort != null) { MaintainCityEscort(trip); return; }
            if (trip.Charter != null) StopCharterEscort(trip);
            var depot= State.FindDepot(trip.DepotId);
            // Each lost lot is recorded at its cost basis as a negative result.
            foreach (var s in trip.Cargo) Record(depot,trip,null,s.ItemId,"货物损失",s.Quantity,0,0,s.Basis,-s.Basis,reason);
            trip.Cargo.Clear();
            // A player-led trip without a charter returns its unspent cash to the depot. Other
            // trips record the cash as lost and set it to zero.
            if (trip.PlayerLed && trip.Charter == null) { int n=trip.Cash,p=trip.PlayerFunds; Accounting.TransferCash(ref trip.Cash,ref depot.Cash,n); depot.PlayerFunds=checked(depot.PlayerFunds+p); trip.PlayerFunds=0; }
            else { Record(depot,trip,null,null,"资金损失",0,0,trip.Cash,trip.Cash,-trip.Cash,reason+"，随队资金不返还"); trip.Cash=0; trip.PlayerFunds=0; }
            depot.Caravans.Remove(trip.PartyId); trip.Closed=true; trip.Status=reason; FinishQuest(trip, false);
            if (trip.Charter != null) FinishCharter(trip, 0);
            if(trip.PlayerOwned)Notice(reason+(trip.PlayerLed&&trip.Charter==null?"；未使用的商栈托管资金已退回。":"；随队货物和订单资金记损。"));
        }

        /// <summary>
        /// Tradable means the item exists, its id is allowed, and it is neither non-merchandise nor
        /// unique.
        /// </summary>
        public bool IsTradeItem(ItemObject item) => item != null && TradeItemRules.AllowedId(item.StringId) && !item.NotMerchandise && !item.IsUniqueItem;
        public bool IsTradeItemId(string id) => TradeItemRules.AllowedId(id) && IsTradeItem(Item(id));

        /// <summary>
        /// Returns null when there is no party id, the party is not tracked, or it is inactive.
        /// </summary>
        private MobileParty LogisticsParty(LogisticsTrip t)
        {
            MobileParty p; return t.PartyId != null && _parties.TryGetValue(t.PartyId, out p) && p.IsActive ? p : null;
        }

        /// <summary>
        /// Gives a leaderless logistics party a leader. A living free hero already in the roster
        /// comes first, then a merchant notable of the origin town, then any notable there.
        /// </summary>
        private void EnsureLogisticsLeader(LogisticsTrip t, MobileParty p)
        {
            if (p == null || p.LeaderHero != null) return;
            var home = Place(t.OriginTownId);
            var leader = p.MemberRoster.GetTroopRoster()
                .Where(r => r.Character.IsHero)
                .Select(r => r.Character.HeroObject)
                .FirstOrDefault(h => h != null && h.IsAlive && !h.IsPrisoner);
            if (leader == null && home != null)
                leader = home.Notables.FirstOrDefault(n => n.IsAlive && !n.IsPrisoner && n.IsMerchant)
                    ?? home.Notables.FirstOrDefault(n => n.IsAlive && !n.IsPrisoner);
            // A leader who already belongs to another party is not moved; a hero of this party's
            // own roster only takes the lead.
            if (leader == null || (leader.PartyBelongedTo != null && leader.PartyBelongedTo != p) || leader.IsPrisoner) return;
            // A notable from outside the party is added to the roster before being made leader.
            if (leader.PartyBelongedTo != p) p.MemberRoster.AddToCounts(leader.CharacterObject, 1);
            p.ChangePartyLeader(leader);
            Log.Write("LOGISTICS LEADER repaired trip=" + t.Id + " party=" + p.StringId + " leader=" + leader.StringId);
        }

        private NationalOrder LogisticsOrder(LogisticsTrip t)
            => State.NationalOrders.FirstOrDefault(o => o.Id == t.OrderId);

        /// <summary>
        /// A town counts as busy while it has an open logistics trip that is neither asset custody
        /// nor national transport.
        /// </summary>
        private bool CityBusy(string town)
            => State.Logistics.Any(t => !t.Closed && !t.AssetCustody && t.Task != "国家运输" && t.OriginTownId == town);

        /// <summary>
        /// Throttles retries per key. It returns false until the saved hour is reached, then sets
        /// the next allowed hour 12 hours later and returns true.
        /// </summary>
        private bool LogisticsRetryReady(string key)
        {
            double due;
            if (_logisticsRetry.TryGetValue(key, out due) && Hour < due) return false;
            _logisticsRetry[key] = Hour + 12;
            return true;
        }

        /// <summary>
        /// Picks a free, adult, living ruling-clan hero or companion at the settlement, excluding
        /// the ruler and governors. If the player rules, only the hero named by the order's
        /// LeaderId qualifies. Otherwise the lowest StringId is chosen, so the choice is
        /// repeatable.
        /// </summary>
        private Hero AvailableNationalLeader(NationalOrder o, NationalHouse house, Settlement at)
        {
            var k = Nation(house.KingdomId); if (k?.RulingClan == null) return null;
            var eligible = k.RulingClan.Heroes.Concat(k.RulingClan.Companions).Distinct()
                .Where(h => h.IsAlive && !h.IsPrisoner && !h.IsChild && h != k.Leader && h.CanLeadParty() && h.CurrentSettlement == at && h.PartyBelongedTo == null && h.GovernorOf == null);
            if (k.Leader == Hero.MainHero) return eligible.FirstOrDefault(h => h.StringId == o.LeaderId);
            return eligible.OrderBy(h => h.StringId).FirstOrDefault();
        }

    }
}
