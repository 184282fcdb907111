/*
 * Runs the automated side of trade logistics: a consumption status line for a city depot,
 * food-resupply detours for logistics parties, and periodic mixed-load dispatch for national
 * houses. AutoDispatchMixedLoads is throttled on game hours and walks eligible houses.
 * AutoMixedForHouse picks each house's active order cities, chooses a direction and calls
 * ExecuteMixedLoad. AutoMixedRequests sizes the per-order quantities for that load.
 * PlanLogisticsFood chooses a food stop, and TickLogisticsFood drives the party there and buys
 * food. These two share the trip's FoodTownId and FoodDone fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TaleWorlds.ObjectSystem;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Buildings;
using TaleWorlds.Core;
using TaleWorlds.Library;
namespace CityTradeNetwork
{
    public sealed partial class TradeBehavior : CampaignBehaviorBase
    {
        public string ConsumptionSummary(Depot depot)
        {
            if (depot == null) return "城市生活供给：无城市";
            var consumption = State.CityConsumption.FirstOrDefault(s => s.TownId == depot.TownId);
            if (consumption == null) return "城市生活供给：等待每日记录。";
            // Converts game hours to a whole day index, e.g. Hour 50 gives day 2.
            int day = (int)Math.Floor(Hour / 24.0);
            // A record whose LastDay is more than one day behind counts as stale, so no old rate
            // is shown.
            if (day - consumption.LastDay > 1) return "城市生活供给：暂无最新消费记录。";
            return "近7日生活供给满足率 " + (CityConsumptionRules.Fulfilment(consumption, day) * 100.0).ToString("0") +
                "% · 繁荣收益 +" + consumption.ProsperityBonus.ToString("0.###") + "/日";
        }

        void PlanLogisticsFood(LogisticsTrip t, MobileParty p, Settlement origin)
        {
            // Plans at most one detour per trip. It skips returning trips, trips already resolved,
            // and trips that already have a target.
            if (t == null || p == null || origin == null || t.Returning || t.FoodDone || !string.IsNullOrEmpty(t.FoodTownId)) return;
            if (AvailableFood(p) > 0) return;
            // Falls back to the current origin when the trip's origin town can't be resolved.
            Settlement home = Place(t.OriginTownId) ?? origin;
            // Keeps villages and towns other than the origin that hold a food stack above the
            // market reserve. It drops unreachable ones (infinite or negative distance). It ranks
            // every village before any town, then by distance.
            var candidates = Settlement.All
                .Where(s => s != null && s != origin && s.SettlementComponent != null &&
                            (s.IsVillage || s.IsTown) && IsAllowed(s, p, home) &&
                            s.ItemRoster.Any(r => r.EquipmentElement.Item != null && r.EquipmentElement.Item.IsFood &&
                                                r.Amount > Config.MarketReserve))
                .Select(s => new { Town = s, Distance = SupplyDistance(p, s) })
                .Where(x => !double.IsInfinity(x.Distance) && x.Distance >= 0)
                .OrderBy(x => x.Town.IsVillage ? 0 : 1).ThenBy(x => x.Distance).ToList();
            Settlement best = candidates.Count == 0 ? null : candidates[0].Town;
            if (best == null)
            {
                // Setting FoodDone with no target stops the planner from searching again on later
                // ticks.
                t.FoodDone = true; t.Status = "口粮不足：附近无可达补给"; return;
            }
            t.FoodTownId = best.StringId; t.FoodDone = false;
            t.Status = "口粮不足，先前往最近" + (best.IsVillage ? "村庄" : "城镇") + "补给：" + best.Name;
            Log.Write("LOGISTICS FOOD DIVERT " + t.Id + " target=" + best.StringId + " origin=" + origin.StringId);
        }

        /// <summary>
        /// Returns true only when it issued a move toward the food stop this tick; every other path
        /// returns false.
        /// </summary>
        bool TickLogisticsFood(LogisticsTrip t, MobileParty p, NationalHouse h)
        {
            if (t.FoodDone || string.IsNullOrEmpty(t.FoodTownId) || t.Returning) return false;
            Settlement food = Place(t.FoodTownId);
            Settlement home = Place(t.OriginTownId);
            // Drops the stop if it vanished, is besieged or is no longer allowed. FoodDone is set
            // so no new stop is planned.
            if (food == null || food.SettlementComponent == null || food.IsUnderSiege || !IsAllowed(food, p, home))
            { t.FoodTownId = null; t.FoodDone = true; t.Status = "补给点失效，继续原路线"; return false; }
            if (p.CurrentSettlement != food) { MoveLogistics(t, p, food); return true; }
            int before = AvailableFood(p);
            BuyLogisticsFood(p, food, null);
            int after = AvailableFood(p);
            // The target is cleared after one purchase attempt whatever the outcome, so the trip
            // stops at most once.
            t.FoodTownId = null; t.FoodDone = true;
            // Counts as success if the purchase added food or the party holds any food at all.
            if (after > before || after > 0)
            {
                t.Status = "已补口粮，继续原路线";
                Log.Write("LOGISTICS FOOD BOUGHT " + t.Id + " at=" + food.StringId + " food=" + after);
            }
            else { t.Status = "口粮补给失败，继续原路线"; Log.Write("LOGISTICS FOOD SHORT " + t.Id + " at=" + food.StringId); }
            return false;
        }

        void AutoDispatchMixedLoads()
        {
            if (!SessionReady || !Config.Enabled || State.Houses == null) return;
            long now = (long)Hour;
            // A negative _autoMixedHour lets the first call run. After that a pass runs at most
            // once every 3 game hours.
            if (_autoMixedHour >= 0 && now - _autoMixedHour < 3) return;
            _autoMixedHour = now;
            // Only houses with dispatch on, not liquidating and holding at least 4000 cash take
            // part. Kingdom order keeps each pass deterministic.
            foreach (NationalHouse house in State.Houses.Where(h => h != null && h.DispatchEnabled && !h.Liquidating && h.Cash >= 4000).OrderBy(h=>h.KingdomId))
            {
                // Logs success at most once per game hour. An exception only defers that house;
                // the remaining houses are still processed.
                try { if (AutoMixedForHouse(house)) { if (_autoMixedLogHour != now) { _autoMixedLogHour = now; Log.Write("AUTO MIXED dispatched house=" + house.KingdomId + " hour=" + now); } } }
                catch (Exception e) { Log.Write("AUTO MIXED deferred house=" + (house == null ? "?" : house.KingdomId) + ": " + e.Message); }
            }
        }

        bool AutoMixedForHouse(NationalHouse house)
        {
            // Lists the distinct towns tied to this house's live, treaty-valid orders. For orders
            // it sells, these are the supply towns; for orders it buys, the recipient towns. The
            // list is sorted by id.
            var cities = State.NationalOrders.Where(o => !o.Closed && !o.Recalled && (o.Deadline <= 0 || Hour <= o.Deadline) && TreatyValid(o.SellerId,o.BuyerId) && (o.SellerId==house.KingdomId || o.BuyerId==house.KingdomId)).SelectMany(o=>o.SellerId==house.KingdomId ? o.Supply.Select(a=>a.TownId) : o.Recipients.Select(a=>a.TownId)).Where(id=>!string.IsNullOrEmpty(id)).Distinct().OrderBy(id=>id).ToList();
            bool any=false;int dispatched=0;
            foreach (string cityId in cities)
            {
                // Caps a single pass at 4 successful dispatches.
                if (dispatched>=4) break;
                if (CityBusy(cityId)) continue;
                string key=house.KingdomId+"|"+cityId;
                // A failed city stays blocked until both the game-hour delay and the real-time
                // delay have passed.
                long delayed;if (_autoMixedRetry.TryGetValue(key,out delayed) && (long)Hour<delayed) continue;
                DateTime realDelayed;if(_autoMixedRetryReal.TryGetValue(key,out realDelayed) && DateTime.UtcNow<realDelayed) continue;
                var outbound = AutoMixedRequests(house, cityId, "供货");
                var back = AutoMixedRequests(house, cityId, "提货");
                if (outbound.Count==0 && back.Count==0) continue;
                // With both directions pending, even hours send supply and odd hours send pickup.
                // With only one pending, that one is used.
                bool isSupply = outbound.Count>0 && (back.Count==0 || ((long)Hour%2)==0);
                var items = isSupply ? outbound : back;
                if (items.Count==0) continue;
                string result=ExecuteMixedLoad(cityId,isSupply ? "供货" : "提货",items);
                // Only a result text starting with "已" counts as dispatched. Any other result, or
                // null, sets a 24-game-hour and 2-minute retry delay for this house and city.
                if (result!=null && result.StartsWith("已",StringComparison.Ordinal)){any=true;dispatched++;}
                else {_autoMixedRetry[key]=(long)Hour+24; _autoMixedRetryReal[key]=DateTime.UtcNow.AddMinutes(2);Log.Write("AUTO MIXED deferred "+key+": "+(result ?? "unknown"));}
            }
            return any;
        }

        List<MixedLoadRequest> AutoMixedRequests(NationalHouse house,string cityId,string direction)
        {
            var requests=new List<MixedLoadRequest>();
            Settlement town=Place(cityId); if(town==null || !town.IsTown) return requests;
            Depot depot=GetDepot(town,true);
            var availablePurchase=new Dictionary<string,int>(); var remainingCash=new Dictionary<string,int>();
            // Orders are served by earliest deadline, with no-deadline orders last, then by
            // creation hour and id. Earlier orders draw first on the shared stock and cash pools.
            foreach(NationalOrder order in State.NationalOrders.Where(o=>!o.Closed && !o.Recalled && (o.Deadline<=0||Hour<=o.Deadline) && TreatyValid(o.SellerId,o.BuyerId) && (direction=="供货" ? o.SellerId==house.KingdomId : o.BuyerId==house.KingdomId)).OrderBy(o=>o.Deadline<=0?double.MaxValue:o.Deadline).ThenBy(o=>o.CreatedHour).ThenBy(o=>o.Id))
            {
                ItemObject item=Item(order.ItemId); if(item==null) continue;
                int quantity;
                if(direction=="供货")
                {
                    CityAllocation alloc=order.Supply.FirstOrDefault(a=>a.TownId==cityId); if(alloc==null || alloc.Cancelled) continue;
                    int remaining=Math.Max(0,alloc.Quantity-alloc.Collected-alloc.Dispatched-alloc.Lost); if(remaining<=0) continue;
                    // Excess is depot stock above the summed need targets. When nothing is spare,
                    // the goods come from the market, estimated here at market price; otherwise
                    // spare depot stock is used at the order's unit price.
                    int excess=Math.Max(0,Inventory.Count(depot.Stock,order.ItemId)-depot.Needs.Where(n=>n.ItemId==order.ItemId).Sum(n=>n.Target));
                    bool market=excess==0; int price=market?Price(town,item,null,true):order.UnitPrice; if(price<=0) continue;
                    // The pool is keyed per item and source, so orders for the same item draw down
                    // one figure. The market pool is the town roster minus the larger of the depot
                    // reserve and the summed need targets.
                    string key=order.ItemId+"|"+(market?"m":"d"); int pool; if(!availablePurchase.TryGetValue(key,out pool)){int reserve=Math.Max(depot.Reserve,depot.Needs.Where(n=>n.ItemId==order.ItemId).Sum(n=>n.Target)); pool=market?Math.Max(0,town.ItemRoster.GetItemNumber(item)-reserve):excess; availablePurchase[key]=pool;}
                    if(!remainingCash.TryGetValue(order.Id,out int cash)) cash=order.ProcurementCash;
                    // Example: remaining 50, pool 30, cash 1000 at price 40 gives min(50, 30, 25)
                    // = 25. Pool and order cash are then reduced for later orders.
                    quantity=Math.Min(remaining,Math.Min(pool,cash/price)); if(quantity<=0) continue;
                    availablePurchase[key]=Math.Max(0,pool-quantity); remainingCash[order.Id]=Math.Max(0,cash-quantity*price);
                } else {
                    CityAllocation alloc=order.Recipients.FirstOrDefault(a=>a.TownId==cityId); if(alloc==null || alloc.Cancelled) continue;
                    // Pickup remaining also subtracts delivered and disposed units.
                    int remaining=Math.Max(0,alloc.Quantity-alloc.Delivered-alloc.Dispatched-alloc.Lost-alloc.Disposed); if(remaining<=0) continue;
                    // The ready pool is keyed per order and item and starts from the order's
                    // imported stock count.
                    string key=order.Id+"|"+order.ItemId; if(!availablePurchase.TryGetValue(key,out int ready)){ready=Inventory.Count(order.Imported,order.ItemId);availablePurchase[key]=ready;}
                    // The quantity is also capped by the allocation's own Ready amount.
                    quantity=Math.Min(remaining,Math.Min(alloc.Ready,ready)); if(quantity<=0) continue;
                    availablePurchase[key]=Math.Max(0,ready-quantity);
                }
                requests.Add(new MixedLoadRequest{OrderId=order.Id,Quantity=quantity});
            }
            return requests;
        }
    }
}
