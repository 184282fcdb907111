/*
 * Runs the daily life of national logistics trips. Each open trip is matched to its party, its
 * order and its kingdom house. It is fed, loaded at its origin, sent to a target town, handed over
 * there, then brought back and disbanded. Recalling an order spreads to every order sharing its
 * batch id, turns its trips home and returns escrow, gathered stock and reservations.
 * LoseLogistics and FinishLogistics are the two ways a trip closes. PayLogisticsExpenses covers
 * wages from house cash and recalls any trip it cannot pay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Locations;
using TaleWorlds.Core;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.CampaignSystem.CharacterDevelopment;

namespace CityTradeNetwork
{
    public sealed partial class TradeBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Undoes what an order holds back. Supply escrow is refunded, and procurement cash returns
        /// to the seller house when that house exists. Cancelled recipients go through
        /// RefundCapturedCity. Other recipients get their reserved cash back in their town's depot
        /// only once the order has no imported stock left and no open pickup trip still carries it.
        /// Until then the reservation stays, because it pays for goods still on the road.
        /// </summary>
        void ReleaseNationalReservations(NationalOrder o)
        {
            var house = House(o.SellerId);
            foreach (var allocation in o.Supply) NationalRules.RefundSupplyEscrow(o, allocation);
            if (house != null) NationalRules.TransferAvailable(ref o.ProcurementCash, ref house.Cash);
            foreach (var allocation in o.Recipients)
            {
                // Both "提货" and "混装提货" trips count here. A trip in asset custody does not hold the
                // reservation.
                if (allocation.Cancelled) RefundCapturedCity(o, allocation);
                else if (Inventory.Units(o.Imported) <= 0 && !State.Logistics.Any(t => !t.Closed && !t.AssetCustody && TripHasOrder(t, o.Id) && (t.Task == "提货" || t.Task == "混装提货")))
                {
                    // If the town has no depot, the reserved cash stays on the allocation.
                    var depot = State.Depots.FirstOrDefault(d => d.TownId == allocation.TownId);
                    if (depot != null) NationalRules.TransferAvailable(ref allocation.ReservedCash, ref depot.Cash);
                }
            }
        }

        /// <summary>
        /// Recalled is set before the batch recursion, so a recursive call back onto this order
        /// finds first false and does not recurse again. For a batch A, B, C, recalling A reaches
        /// B, and B reaches A and C. A repeated call on an order that is already recalled still
        /// marks its trips and runs NationalRules.Recall and the release steps.
        /// </summary>
        void RecallNationalOrder(NationalOrder o)
        {
            // RefundTotal is taken from Escrow only on the first recall, so later calls cannot
            // overwrite it.
            bool first = !o.Recalled; if (first) o.RefundTotal = o.Escrow;
            o.Recalled = true;
            foreach (var t in State.Logistics.Where(t => !t.Closed && !t.AssetCustody && TripHasOrder(t, o.Id)))
            {
                t.Recalled = true; t.Returning = true; t.Status = "关系终止或到期，真实返程";
            }
            if (first && !string.IsNullOrEmpty(o.BatchId))
                foreach (var related in State.NationalOrders.Where(x => x.BatchId == o.BatchId && x.Id != o.Id).ToList()) RecallNationalOrder(related);
            NationalRules.Recall(o, House(o.BuyerId));
            // If the seller house is missing, gathered stock stays on the order, as its
            // procurement cash does.
            var seller = House(o.SellerId);
            if (seller != null)
            {
                // Iterates a copy, because Gathered is cleared just after.
                foreach (var s in o.Gathered.ToList()) Inventory.Put(seller.Stock, s);
                o.Gathered.Clear();
            }
            ReleaseNationalReservations(o);
        }

        /// <summary>
        /// Iterates a snapshot, so State.Logistics can change inside the loop. Checks run in a
        /// fixed order, and each one that holds the trip ends its tick with continue.
        /// </summary>
        void TickNationalLogistics()
        {
            foreach (var t in State.Logistics.Where(t => !t.Closed).ToList())
            {
                try
                {
                    var p = LogisticsParty(t);
                    var o = LogisticsOrder(t);
                    var k = House(t.KingdomId);
                    if (p == null)
                    {
                        // A trip whose party is gone is written off through the loss path that
                        // matches its task.
                        if (IsMixedTask(t.Task)) LoseMixedLogistics(t, "队伍被消灭或解散");
                        else LoseLogistics(t, "队伍被消灭或解散"); continue;
                    }
                    EnsureLogisticsLeader(t, p);
                    // Food is planned only on the outward leg, only when none is planned or done
                    // yet, only when the party has no food and only when the house exists. The
                    // origin town is used as the place to supply from.
                    if (!t.Returning && !t.FoodDone && string.IsNullOrEmpty(t.FoodTownId) && AvailableFood(p) <= 0 && k != null)
                        PlanLogisticsFood(t, p, Place(t.OriginTownId));
                    // A true result means the food step took this tick.
                    if (TickLogisticsFood(t, p, k)) continue;
                    if (IsMixedTask(t.Task)) { TickMixedLogistics(t, p); continue; }
                    if (o == null || k == null) { t.Status = "订单或商行缺失，保留在途资产"; p.SetMoveModeHold(); continue; }
                    // LastProgress is reset during battle, so time spent fighting does not count
                    // as a stall in MoveLogistics.
                    if (p.Party.MapEvent != null) { t.Status = "交战中"; t.LastProgress = Hour; continue; }
                    if (t.AssetCustody) { t.Status = "清算完成，船只与护卫在港保管"; p.SetMoveModeHold(); continue; }
                    // Batch loading happens once, at the origin, before departure. If any order on
                    // the manifest has been recalled, the trip turns home without loading.
                    if (t.Task == "国家运输" && t.Manifest != null && t.Manifest.Count > 0 && !t.Loaded && !t.Returning)
                    {
                        var orders = t.Manifest.Select(m => State.NationalOrders.First(x => x.Id == m.OrderId)).ToList();
                        if (orders.Any(x => x.Recalled)) { t.Returning = true; t.Recalled = true; }
                        else
                        {
                            var origin = Place(t.OriginTownId);
                            // The party holds at the origin until it is there and
                            // EnsureNationalBatchCapacity reports enough pack animals or budget.
                            if (p.CurrentSettlement != origin || !EnsureNationalBatchCapacity(k, p, origin, t.Manifest))
                            { t.Status = "等待市场驮畜或运力预算"; p.SetMoveModeHold(); continue; }
                            foreach (var entry in t.Manifest)
                            {
                                var order = orders.First(x => x.Id == entry.OrderId);
                                LoadLogistics(t, p, order.Gathered, order.ItemId, entry.Quantity);
                            }
                            // Every order sharing the batch id of this trip's own order is marked
                            // as launched.
                            foreach (var order in State.NationalOrders.Where(x => x.BatchId == o.BatchId)) order.BatchLaunched = true;
                            // Quantity is reset to the units actually loaded, and later arrival
                            // steps compare against it.
                            t.Quantity = Inventory.Units(t.Cargo);
                        }
                    }
                    if (!PrepareNationalEscortDeparture(t, p)) { p.SetMoveModeHold(); continue; }
                    // Matches recorded cargo against the party's item roster and writes off any
                    // shortfall. With 50 recorded and 42 in the roster, 8 are taken off and
                    // logged, leaving 42. An item that cannot be resolved counts as 0 held, so all
                    // of it is written off.
                    foreach (var st in t.Cargo.ToList())
                    {
                        var item = Item(st.ItemId); int have = item == null ? 0 : p.ItemRoster.GetItemNumber(item);
                        if (have < st.Quantity)
                        {
                            var loss = st.Take(st.Quantity - Math.Max(0, have));
                            Log.Write("LOGISTICS LOSS " + t.Id + " item=" + loss.ItemId + " quantity=" + loss.Quantity);
                            if (st.Quantity == 0) t.Cargo.Remove(st);
                        }
                    }
                    // Once the house is liquidating, the trip is forced home and its estate is
                    // cleared in whichever town LiquidationTarget picks.
                    if (k.Liquidating)
                    {
                        t.Returning = true; t.Recalled = true;
                        var liquidationTown = LiquidationTarget(k, p, t);
                        t.Phase = "灭国清算";
                        if (liquidationTown == null) { t.Status = "灭国清算：无可进入城市，保留在途资产"; p.SetMoveModeHold(); continue; }
                        t.TargetTownId = liquidationTown.StringId;
                        if (p.CurrentSettlement == liquidationTown) ClearEstateTrip(t, p, o, k, liquidationTown);
                        else MoveLogistics(t, p, liquidationTown);
                        continue;
                    }
                    // Only "提货" trips have a recipient row, found by their origin town.
                    var allocation = t.Task == "提货" ? o.Recipients.FirstOrDefault(a => a.TownId == t.OriginTownId) : null;
                    if (allocation != null && allocation.Cancelled) t.Returning = true;
                    // A returning "国家运输" trip heads for the house town, and any other returning
                    // trip heads back to its origin. On the way out, "供货" goes to the house town
                    // and every other task goes to the buyer house's town. A cancelled recipient
                    // overrides this with the house town.
                    Settlement target = (t.Returning ? (t.Task == "国家运输" ? Place(k.TownId) : Place(t.OriginTownId)) :
                        t.Task == "供货" ? Place(k.TownId) : t.Task == "提货" ? Place(House(o.BuyerId).TownId) : Place(House(o.BuyerId).TownId));
                    if (allocation != null && allocation.Cancelled) target = Place(k.TownId);
                    // The target must belong to the trip's own kingdom, unless it is an outward
                    // "国家运输" leg, which must reach the buyer's nation. A mismatch sends the trip
                    // home.
                    if (target == null || target.MapFaction != (t.Returning || t.Task != "国家运输" ? Nation(t.KingdomId) : Nation(o.BuyerId)))
                    {
                        t.Returning = true;
                        target = Place(k.TownId);
                        t.Status = "原城失效，改返本国商行";
                    }
                    // The legality check uses the same house choice as the faction check above.
                    if (target == null || !LegalHouseTown(t.Returning || t.Task != "国家运输" ? k : House(o.BuyerId), target))
                    { t.Status = "无合法驻地，保留在途资产"; p.SetMoveModeHold(); continue; }
                    if (target.IsUnderSiege) { t.Status = "目标城市遭围攻，暂停交接"; p.SetMoveModeHold(); continue; }
                    t.TargetTownId = target.StringId;
                    if (t.Escort != null && !t.Escort.Closed) SampleNationalProgress(t, p, NationalEscortParty(t.Escort));
                    if (p.CurrentSettlement == target)
                    {
                        // A "提货" trip that gets back to its origin with cargo pays the city
                        // receipt. Any other pickup return unloads into the order's imported
                        // stock.
                        if (t.Returning)
                        {
                            if (t.Task == "提货" && !allocation.Cancelled && target.StringId == t.OriginTownId && t.Cargo.Any())
                            {
                                var recipient = o.Recipients.First(x => x.TownId == t.OriginTownId);
                                var destination = GetDepot(target, true);
                                var quantity = Inventory.Units(t.Cargo);
                                // The product is computed as long so a large order cannot overflow
                                // int. For example, 300 units at 2000 gives 600000, which must not
                                // exceed ReservedCash.
                                if ((long)quantity * o.UnitPrice > recipient.ReservedCash) { t.Status = "城市付款预留不足，保留货物"; continue; }
                                // On OverflowException the goods stay aboard and the receipt is
                                // tried again on a later tick.
                                try { NationalRules.CheckCityReceipt(o, recipient, k, quantity); }
                                catch (OverflowException) { t.Status = "国库收款余额达到上限，保留货物待结算"; continue; }
                                // Releases the reservation with the delivered quantity before the
                                // cargo is removed from the roster and handed to the depot.
                                NationalRules.ReleasePickup(recipient, t, quantity, NationalRules.PickupStockAtHouse(t));
                                foreach (var st in t.Cargo.ToList())
                                {
                                    p.ItemRoster.AddToCounts(Item(st.ItemId), -st.Quantity);
                                    CompleteCityReceipt(o, recipient, destination, st);
                                }
                                t.Cargo.Clear();
                            }
                            else if (t.Task == "提货")
                            {
                                var recipient = o.Recipients.First(x => x.TownId == t.OriginTownId);
                                var pickup = Inventory.Units(t.Cargo);
                                UnloadLogistics(t, p, o.Imported);
                                // Nothing was received, so the reservation is released with 0
                                // against the units that are being put back.
                                NationalRules.ReleasePickup(recipient, t, 0, pickup + NationalRules.PickupStockAtHouse(t));
                            }
                            else if (target.StringId == k.TownId) UnloadLogistics(t, p, k.Stock);
                            else UnloadLogistics(t, p, NationalCityStock(GetDepot(target, true), k.KingdomId));
                            // A "供货" trip that comes back without handing over counts its whole
                            // quantity as lost.
                            if (t.Task == "供货" && !t.HandoverDone)
                            {
                                var supplier = o.Supply.First(x => x.TownId == t.OriginTownId);
                                supplier.Dispatched = Math.Max(0, supplier.Dispatched - t.Quantity);
                                supplier.Lost += t.Quantity;
                                t.HandoverDone = true;
                            }
                            // Makes sure a pickup's reservation is released, at most once, before
                            // the trip closes.
                            if (t.Task == "提货" && !t.ReservationReleased)
                                NationalRules.ReleasePickup(o.Recipients.First(x => x.TownId == t.OriginTownId), t, 0, NationalRules.PickupStockAtHouse(t));
                            // FinishLogistics may refuse and leave the trip open. It is retried on
                            // the next tick.
                            FinishLogistics(t, p, target);
                            continue;
                        }
                        else if (t.Task == "供货")
                        {
                            var before = Inventory.Units(t.Cargo);
                            // A "供货" trip unloads into the order's Gathered stock. Collected
                            // counts what actually arrived, and Lost counts the rest of the
                            // dispatched quantity. With Quantity 100 and 92 arriving, Collected
                            // gains 92, Dispatched drops by 100 (not below 0) and Lost gains 8.
                            UnloadLogistics(t, p, o.Gathered);
                            var supplier = o.Supply.First(x => x.TownId == t.OriginTownId);
                            supplier.Collected += before;
                            supplier.Dispatched = Math.Max(0, supplier.Dispatched - t.Quantity);
                            supplier.Lost += Math.Max(0, t.Quantity - before);
                            o.Collected += before;
                            t.HandoverDone = true;
                        }
                        else if (t.Task == "提货")
                        {
                            // Loads no more than the trip's quantity or the order's imported stock
                            // of the item.
                            int expected = Math.Min(t.Quantity, Inventory.Count(o.Imported, o.ItemId));
                            if (expected > 0) LoadLogistics(t, p, o.Imported, o.ItemId, expected);
                        }
                        else
                        {
                            // A true result means DeliverNationalManifest handled this arrival.
                            // Otherwise a recalled order or a broken treaty turns the trip home
                            // without handing anything over.
                            if (DeliverNationalManifest(t, p, k)) continue;
                            if (o.Recalled || !TreatyValid(o.SellerId, o.BuyerId)) { t.Returning = true; continue; }
                            // Accepts only what the order still lacks. With 80 aboard, Quantity
                            // 100 and Accepted 50, 50 are accepted and 30 stay aboard.
                            int accepted = Math.Min(Inventory.Units(t.Cargo), o.Quantity - o.Accepted);
                            if (accepted > 0) { NationalRules.Accept(o, k, accepted); p.ItemRoster.AddToCounts(Item(o.ItemId), -accepted); Inventory.Move(t.Cargo, o.Imported, o.ItemId, accepted); NationalRules.AllocateReceipt(o, accepted); t.HandoverDone = true; }
                        }
                        // After any outward handover the trip turns around, and its stall tracking
                        // is reset.
                        t.Returning = true; t.Phase = "返程"; t.Status = "已交接，返城结算"; t.LastProgress = Hour; t.RecoveryAttempts = 0;
                    }
                    else MoveLogistics(t, p, target);
                }
                catch (Exception e) { Log.Write("LOGISTICS TRIP deferred id=" + t.Id + " task=" + t.Task + ": " + e); t.Status = "运输任务异常，保留资产"; t.LastProgress = Hour; }
            }
        }

        /// <summary>
        /// A trip with an open player escort waits while the player is on a different surface (land
        /// or sea) or more than 10 units away. This check is skipped while the main hero is a
        /// prisoner.
        /// </summary>
        void MoveLogistics(LogisticsTrip t, MobileParty p, Settlement target)
        {
            if (t.Escort != null && !t.Escort.Closed && t.Escort.Player)
            {
                var player = MobileParty.MainParty;
                if (player != null && !Hero.MainHero.IsPrisoner && player.IsCurrentlyAtSea != p.IsCurrentlyAtSea)
                { p.SetMoveModeHold(); t.Status = "等待护送队完成陆海接驳"; return; }
                if (player != null && !Hero.MainHero.IsPrisoner && player.IsCurrentlyAtSea == p.IsCurrentlyAtSea && (player.GetPosition2D - p.GetPosition2D).Length > 10f)
                { p.SetMoveModeHold(); t.Status = "等待护送队跟上"; return; }
            }
            var pos = p.GetPosition2D;
            // Movement of more than 0.5 in Manhattan distance counts as progress and clears the
            // recovery counter.
            if (Math.Abs(pos.X - t.LastX) + Math.Abs(pos.Y - t.LastY) > 0.5) { t.LastX = pos.X; t.LastY = pos.Y; t.LastProgress = Hour; t.RecoveryAttempts = 0; }
            // Each 12 hours without progress adds one recovery attempt. From the fourth attempt
            // on, no new move order is issued.
            if (Hour - t.LastProgress > 12) { t.LastProgress = Hour; t.RecoveryAttempts++; if (t.RecoveryAttempts > 3) { t.Status = "路径受阻，保留货物等待通行"; return; } }
            string failure;
            MobileParty.NavigationType navigationType;
            if (!TryNavigation(p, target, t.Transport, out navigationType, out failure)) { t.Status = failure; return; }
            // The party leaves any settlement first, then the game's own AI is stopped so it
            // cannot replace the move order.
            if (p.CurrentSettlement != null) LeaveSettlementAction.ApplyForParty(p);
            p.Ai.SetDoNotMakeNewDecisions(true);
            p.SetPartyUsedByQuest(true);
            p.SetMoveGoToSettlement(target, navigationType);
            t.Status = (t.Returning ? "返程至 " : "行进至 ") + target.Name;
        }

        /// <summary>
        /// Closed makes repeat calls do nothing. A pickup row has its reservation released. A
        /// supply row not yet handed over moves the trip quantity from Dispatched to Lost. Cargo
        /// and cash are then written off.
        /// </summary>
        void LoseLogistics(LogisticsTrip t, string why)
        {
            if (t.Closed) return; t.Closed = true; t.Status = why;
            var o = LogisticsOrder(t);
            if (o != null)
            {
                var list = t.Task == "供货" ? o.Supply : t.Task == "提货" ? o.Recipients : null;
                var row = list?.FirstOrDefault(x => x.TownId == t.OriginTownId);
                if (row != null && t.Task == "提货") NationalRules.ReleasePickup(row, t, 0, NationalRules.PickupStockAtHouse(t));
                else if (row != null && !t.HandoverDone)
                { row.Dispatched = Math.Max(0, row.Dispatched - t.Quantity); row.Lost += t.Quantity; t.HandoverDone = true; }
                o.Status = "运输损失待处理：" + why;
            }
            t.Cargo.Clear(); t.Cash = 0;
            Log.Write("LOGISTICS LOST " + t.Id + " " + why);
            // A lost "国家运输" trip recalls each distinct order on its manifest, once even if the
            // order has several entries.
            if (t.Task == "国家运输" && t.Manifest != null && t.Manifest.Count > 0)
                foreach (var related in t.Manifest.Select(m => State.NationalOrders.FirstOrDefault(x => x.Id == m.OrderId)).Where(x => x != null).Distinct().ToList())
                    RecallNationalOrder(related);
        }

        /// <summary>
        /// Each early return leaves the trip open to retry on a later tick. The town must be legal
        /// and not besieged, must have a garrison to take the troops, and the cargo must be counted
        /// off. An escort must be at the town, or within 2 units on the same surface.
        /// </summary>
        void FinishLogistics(LogisticsTrip t, MobileParty p, Settlement at)
        {
            if (t.Closed) return;
            var house = House(t.KingdomId);
            if (!LegalHouseTown(house, at) || p.CurrentSettlement != at || at.IsUnderSiege) { t.Returning = true; t.Status = "交接城归属或通行失效，保留资产"; return; }
            var garrison = at.Town.GarrisonParty == null ? null : at.Town.GarrisonParty.MemberRoster;
            if (garrison == null) { t.Status = "已返城，等待守军接收人员"; return; }
            if (t.Cargo.Any()) { t.Status = "待清点货物，暂缓解散"; return; }
            if (t.Escort != null && !t.Escort.Closed)
            {
                var escortParty = NationalEscortParty(t.Escort);
                if (escortParty != null && escortParty.CurrentSettlement != at && (escortParty.IsCurrentlyAtSea != p.IsCurrentlyAtSea || (escortParty.GetPosition2D - p.GetPosition2D).Length > 2f))
                {
                    t.Status = "运输队已返城，等待护送者到城交接";
                    p.SetMoveModeHold();
                    return;
                }
                // The escort outcome is chosen as "early" first, then "recall" if recalled,
                // "success" if a handover happened, and "recall" otherwise.
                CloseNationalEscort(t, t.Escort.EarlyReturn ? "early" : (t.Recalled ? "recall" : (t.HandoverDone ? "success" : "recall")));
            }
            int cash = Math.Max(0, p.PartyTradeGold);
            // Cash moves first. If the house cannot take all of it, the party stays intact and the
            // trip waits.
            NationalRules.TransferAvailable(ref cash, ref house.Cash);
            p.PartyTradeGold = cash;
            if (cash > 0) { t.Status = "已返城，国库余额上限，余款待结算"; return; }
            // Only non-hero troops move to the garrison, with wounded and xp carried over.
            foreach (var el in p.MemberRoster.GetTroopRoster().Where(r => !r.Character.IsHero).ToList())
            { garrison.AddToCounts(el.Character, el.Number, false, el.WoundedNumber, el.Xp, true); p.MemberRoster.AddToCounts(el.Character, -el.Number, false, -el.WoundedNumber, -el.Xp, true); }
            // Leftover items go into stock with Basis 0, in the house town's stock or in the
            // kingdom's consignment at the local depot.
            foreach (var el in p.ItemRoster.ToList()) { var it = el.EquipmentElement.Item; if (it != null && el.Amount > 0) { var list = at.StringId == house.TownId ? house.Stock : NationalCityStock(GetDepot(at, true), house.KingdomId); Inventory.Put(list, new Stock { ItemId = it.StringId, Quantity = el.Amount, Source = "运输余资", Basis = 0 }); p.ItemRoster.AddToCounts(it, -el.Amount); } }
            foreach (var ship in p.Ships.ToList()) ChangeShipOwnerAction.ApplyByTransferring(at.Party, ship);
            t.Closed = true; t.Cash = 0; t.Status = "已返城结算并解散"; p.SetPartyUsedByQuest(false); p.Ai.SetDoNotMakeNewDecisions(false); DestroyPartyAction.ApplyForDisbanding(p, at);
            Log.Write("LOGISTICS COMPLETE " + t.Id + " at=" + at.StringId);
        }

        /// <summary>
        /// Returns this kingdom's consignment stock at the depot. A section is created and added
        /// the first time, so later calls reuse it.
        /// </summary>
        List<Stock> NationalCityStock(Depot d, string kingdomId)
        {
            var section = d.Consignments.FirstOrDefault(c => c.KingdomId == kingdomId);
            if (section == null) { section = new NationalConsignment { KingdomId = kingdomId }; d.Consignments.Add(section); }
            return section.Stock;
        }

        /// <summary>
        /// Skips trips whose estate is settled or in custody.
        /// </summary>
        void PayLogisticsExpenses()
        {
            foreach (var t in State.Logistics.Where(t => !t.Closed))
            {
                var p = LogisticsParty(t); if (p == null) continue;
                if (t.EstateSettled || t.AssetCustody) continue;
                int wage = Math.Max(0, p.TotalWage); var h = House(t.KingdomId);
                if (p.PartyTradeGold < wage && h != null && h.Cash > 0)
                {
                    // A top-up grant is at least 1000 or the shortfall, whichever is larger, and
                    // never more than the house cash. With wage 1500, gold 200 and house 5000,
                    // 1300 is granted and the full 1500 is paid. With wage 300 and gold 100, 1000
                    // is granted and 800 remains afterwards.
                    int grant = Math.Min(h.Cash, Math.Max(wage - p.PartyTradeGold, 1000));
                    // checked makes an overflow throw instead of wrapping.
                    h.Cash -= grant; p.PartyTradeGold = checked(p.PartyTradeGold + grant);
                }
                int paid = Math.Min(Math.Max(0, p.PartyTradeGold), wage);
                // t.Cash mirrors the party gold left after wages.
                p.PartyTradeGold -= paid; t.WagesPaid = checked(t.WagesPaid + paid); t.Cash = p.PartyTradeGold;
                // A wage that cannot be paid in full recalls the trip.
                if (paid < wage) { t.Returning = true; t.Status = "运输运营预算不足，召回"; }
                if (p.CurrentSettlement != null && p.CurrentSettlement.IsTown) BuyLogisticsFood(p, p.CurrentSettlement);
            }
        }
    }
}
