/*
 * Loads goods for several national orders into one temporary party that travels between a town and
 * its kingdom's trade house, and then drives that party on the map. ExecuteMixedLoad checks the
 * selection, fits each line against stock, budgets and the party's free weight, and then commits
 * the fitted lines into a LogisticsTrip that is added to State.Logistics; if the commit throws, it
 * rolls back. Supply trips load at the town and hand goods over at the house town. Pickup trips go
 * to the house town, load there, and deliver back to the origin. TickMixedLogistics is called for
 * each trip and routes by Task to the supply or pickup step, which moves the party, holds it when
 * a town is unusable, and runs the handover on arrival.
 */
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Election;
using TaleWorlds.CampaignSystem.Issues;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.TournamentGames;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using TaleWorlds.SaveSystem;
namespace CityTradeNetwork
{
    public sealed partial class TradeBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Every outcome is returned as a user-facing message string, whether it succeeds or fails.
        /// Checks run in three passes: first against the requests, then against live stock, budgets
        /// and capacity while fitting the party, and last a commit pass that changes state.
        /// </summary>
        internal string ExecuteMixedLoad(string cityId, string direction, IEnumerable<MixedLoadRequest> requests)
        {
            if (!SessionReady || !Config.Enabled) return "城市商路未启用。";
            if (direction != "供货" && direction != "提货") return "混装方向无效。";
            var city = Place(cityId); if (city == null || !city.IsTown) return "出发城市无效。";
            // The kingdom is found through the town's current owner clan, so a town whose clan has
            // no kingdom, or whose kingdom has no house, cannot load.
            var kingdom = city.OwnerClan == null ? null : city.OwnerClan.Kingdom;
            var house = kingdom == null ? null : House(kingdom.StringId);
            if (house == null) return "本城没有所属国家商行。";
            // Only one temporary party may be out per town at a time.
            if (CityBusy(cityId)) return "本城已有一支执行中的临时队，请等待返城。";
            // Null requests, requests with no id and requests with a non-positive quantity are
            // dropped, and only the first request per order id is kept. Two requests for one order
            // with 5 and 8 units therefore load at most 5.
            var unique = (requests ?? Enumerable.Empty<MixedLoadRequest>()).Where(r => r != null && !string.IsNullOrEmpty(r.OrderId) && r.Quantity > 0).GroupBy(r => r.OrderId).Select(g => g.First()).ToList();
            if (unique.Count == 0) return "没有勾选可装货单。";
            var plans = new List<MixedPlanLine>();
            foreach (var request in unique)
            {
                var order = State.NationalOrders.FirstOrDefault(o => o.Id == request.OrderId);
                if (order == null || order.Closed || order.Recalled) return "订单已结束或已召回，请刷新后再试。";
                var allocation = direction == "供货"
                    ? order.Supply.FirstOrDefault(a => a.TownId == cityId)
                    : order.Recipients.FirstOrDefault(a => a.TownId == cityId);
                if (allocation == null || allocation.Cancelled) return "订单不属于本城或已取消。";
                // Units still open for this town: for supply, those not yet collected, in transit
                // or lost; for pickup, also excluding disposed units. The value is clamped at zero
                // so an over-booked allocation reads as nothing available.
                var available = direction == "供货"
                    ? Math.Max(0, allocation.Quantity - allocation.Collected - allocation.Dispatched - allocation.Lost)
                    : Math.Max(0, allocation.Quantity - allocation.Delivered - allocation.Dispatched - allocation.Lost - allocation.Disposed);
                // Any request above current availability aborts the whole call before a party is
                // created.
                if (request.Quantity > available) return "货量已变化，请刷新后再试。";
                plans.Add(new MixedPlanLine { Order = order, Allocation = allocation, Quantity = request.Quantity });
            }
            // Orders with a positive deadline come first, earliest first, and orders with a
            // deadline of zero or less go last; ties break by creation hour and then id. This
            // order decides which lines get capacity once the party fills up.
            plans = plans.OrderBy(c => c.Order.Deadline <= 0 ? double.MaxValue : c.Order.Deadline).ThenBy(c => c.Order.CreatedHour).ThenBy(c => c.Order.Id).ToList();
            // Total requested units per item, given to party creation; it counts what was asked
            // for, not what will fit.
            var requestByItem = plans.GroupBy(c => c.Order.ItemId).ToDictionary(g => g.Key, g => g.Sum(c => c.Quantity));
            string message;
            // A null party ends the call, with the reason taken from message.
            var party = CreateLogisticsParty(house, city, false, null, out message, requestByItem);
            if (party == null) return "无法编队：" + message;
            var target = Place(house.TownId);
            // From here on the party exists, so every early exit must hand it to ReturnMixedParty.
            if (target == null) { ReturnMixedParty(house, city, party); return "国家商行驻地无效。"; }
            var committed = new List<MixedPlanLine>();
            // Free weight left after any cargo the new party already holds; each fitted line
            // spends part of it below.
            double capacity = Math.Max(0f, party.InventoryCapacity - CargoWeight(party));
            // Units already claimed by earlier lines in this call, keyed by item plus source (d
            // for depot, m for market, p for pickup), so two orders for the same item cannot count
            // the same spare stock twice.
            var requestedSoFar = new Dictionary<string, int>();
            // Payment already set aside per order id in this call; it is subtracted from that
            // order's procurement cash.
            var paymentReservedSoFar = new Dictionary<string, int>();
            try
            {
                foreach (var line in plans)
                {
                    var order = line.Order; var allocation = line.Allocation;
                    // A validation failure clears all planned lines and loads nothing. A line that
                    // merely lacks space is skipped below and waits for a later trip.
                    var item = Item(order.ItemId); if (item == null || !IsTradeItem(item)) { committed.Clear(); message = "货单物品无效。"; break; }
                    // Recomputed from the allocation with the same formula as the first pass, and
                    // capped by the requested quantity.
                    int remaining = Math.Min(line.Quantity, direction == "供货" ? Math.Max(0, allocation.Quantity - allocation.Collected - allocation.Dispatched - allocation.Lost) : Math.Max(0, allocation.Quantity - allocation.Delivered - allocation.Dispatched - allocation.Lost - allocation.Disposed));
                    if (remaining <= 0) continue;
                    bool market = false;
                    int price;
                    if (direction == "供货")
                    {
                        var depot = GetDepot(city, true);
                        int stock = Inventory.Count(depot.Stock, order.ItemId);
                        // Depot stock above the depot's own need targets for this item counts as
                        // spare; only when none is spare does the line buy from the town market.
                        int spare = Math.Max(0, stock - depot.Needs.Where(n => n.ItemId == order.ItemId).Sum(n => n.Target));
                        market = spare == 0;
                        // For a market line, the current town price is read at this point only to
                        // decide whether buying is allowed.
                        price = market ? Price(city, item, null, true) : order.UnitPrice;
                        int reserve = Math.Max(depot.Reserve, depot.Needs.Where(n => n.ItemId == order.ItemId).Sum(n => n.Target));
                        // If the market price is above the order's unit price, nothing is bought.
                        // Otherwise spare is the market roster count above the larger of the depot
                        // reserve and the need targets; for example, 40 in the market with reserve
                        // 10 and targets 15 gives a spare of 25.
                        if (market) spare = price > order.UnitPrice ? 0 : Math.Max(0, city.ItemRoster.GetItemNumber(item) - reserve);
                        // A market line is escrowed at the order's unit price, the amount the
                        // acceptance settlement pays the city for each unit.
                        if (market) price = order.UnitPrice;
                        string key = order.ItemId + "|" + (market ? "m" : "d");
                        requestedSoFar.TryGetValue(key, out var alreadyRequested);
                        // Spare units not yet claimed by earlier lines of the same item and
                        // source.
                        int demand = Math.Max(0, spare - alreadyRequested);
                        int budget = order.ProcurementCash;
                        paymentReservedSoFar.TryGetValue(order.Id, out var paymentReserved);
                        budget = Math.Max(0, budget - paymentReserved);
                        // Caps market units so that town gold plus units times price stays within
                        // int range.
                        if (market) demand = Math.Min(demand, price <= 0 ? 0 : Math.Max(0, (int.MaxValue - city.Town.Gold) / Math.Max(1, price)));
                        // Spare stock and budget must cover the whole remaining quantity, even
                        // when the party can carry only part of it. budget/price is integer
                        // division, so a budget of 250 at a price of 100 covers 2 units.
                        if (demand < remaining || price <= 0 || budget / price < remaining) { committed.Clear(); message = "货单 " + order.Id + " 的可集货量或采购预算已变化。"; break; }
                    }
                    else
                    {
                        price = order.UnitPrice;
                        // Pickup quantity is bounded by the allocation's Ready count and by the
                        // item's units in the order's imported stock.
                        int available = Math.Min(allocation.Ready, Inventory.Count(order.Imported, order.ItemId));
                        string key = order.ItemId + "|p"; requestedSoFar.TryGetValue(key, out var alreadyRequested);
                        // Imported stock of an item is shared by every line in this call, so
                        // earlier claims on it are subtracted.
                        available = Math.Min(available, Math.Max(0, Inventory.Count(order.Imported, order.ItemId) - alreadyRequested));
                        // The town must have cash reserved for the full remaining quantity at the
                        // unit price. The product is computed in long, and a price of zero or less
                        // counts as 1.
                        if (allocation.ReservedCash < (long)remaining * Math.Max(1, price)) { committed.Clear(); message = "货单 " + order.Id + " 的城市付款预留不足。"; break; }
                        if (available < remaining) { committed.Clear(); message = "货单 " + order.Id + " 的可装量已变化。"; break; }
                    }
                    // Units that fit by weight, with item weight floored at 0.1 so weightless
                    // items still use capacity. For example, 100 free weight at weight 2 fits 50
                    // units, so a line of 80 loads 50 and the other 30 wait for a later trip.
                    int weightFit = (int)Math.Floor(capacity / Math.Max(0.1f, item.Weight));
                    var fit = Math.Min(remaining, weightFit);
                    // When there is no room, the line is skipped without failing; a later, lighter
                    // line may still fit.
                    if (fit <= 0) continue;
                    if (direction == "供货" && !market)
                    {
                        // An overflow here ends planning with nothing committed, and the depot
                        // stock stays where it is.
                        try { NationalRules.CheckSupplyPayment(order, GetDepot(city, true), fit); }
                        catch (OverflowException)
                        {
                            committed.Clear();
                            message = "城市收款余额达到上限，保留库存。";
                            break;
                        }
                    }
                    // Payment is checked, so an overflow jumps to the outer catch, which clears
                    // every planned line.
                    var plan = new MixedPlanLine { Order = order, Allocation = allocation, Quantity = fit, Price = price, FromMarket = market, Payment = checked(fit * price) };
                    committed.Add(plan);
                    // Capacity shrinks by the same floored weight used to compute the fit.
                    capacity -= fit * Math.Max(0.1f, item.Weight);
                    string itemKey = order.ItemId + "|" + (direction == "供货" ? (market ? "m" : "d") : "p");
                    requestedSoFar.TryGetValue(itemKey, out var itemTotal);
                    requestedSoFar[itemKey] = itemTotal + fit;
                    paymentReservedSoFar.TryGetValue(order.Id, out var paymentTotal);
                    paymentReservedSoFar[order.Id] = paymentTotal + plan.Payment;
                }
            }
            catch (OverflowException)
            {
                committed.Clear();
                message = "装车金额超出安全范围。";
            }
            // message may come from a failing line or from party creation; when it is empty, the
            // default says that nothing fitted.
            if (committed.Count == 0) { ReturnMixedParty(house, city, party); return string.IsNullOrEmpty(message) ? "没有可在本趟运力内装载的货单。" : message; }
            // The trip is built before any state changes, but it is added to State.Logistics only
            // after every line has committed.
            var trip = BuildMixedLogistics(house, city, target, party, direction, committed);
            var dispatched = new List<MixedPlanLine>();
            var staged = new List<MixedPlanLine>();
            try
            {
                foreach (var line in committed)
                {
                    var order = line.Order; var allocation = line.Allocation; var item = Item(order.ItemId); var depot = GetDepot(city, true);
                    if (direction == "供货")
                    {
                        if (line.FromMarket)
                        {
                            // The checked sums come first, so an overflow leaves this line unchanged.
                            int escrow = checked(order.SupplyEscrow + line.Payment), due = checked(allocation.SupplyDue + line.Payment);
                            city.ItemRoster.AddToCounts(item, -line.Quantity);
                            order.ProcurementCash -= line.Payment;
                            order.SupplyEscrow = escrow;
                            allocation.SupplyDue = due;
                            line.Sold = new Stock { ItemId = order.ItemId, Quantity = line.Quantity, Basis = line.Payment, Source = order.Id };
                        }
                        else line.Sold = NationalRules.TakeSupplyForDelivery(order, depot, allocation, line.Quantity);
                        // Goods on the trip are tagged with the order id and carry no player
                        // share.
                        line.Sold.PlayerShare = 0; line.Sold.Source = order.Id;
                        Inventory.Put(trip.Cargo, line.Sold);
                        party.ItemRoster.AddToCounts(item, line.Quantity);
                        // Dispatched counts units in transit; DeliverMixedSupply later subtracts
                        // the reserved amount again.
                        allocation.Dispatched += line.Quantity;
                        dispatched.Add(line);
                        // The logged margin is zero for market lines and payment minus cost basis
                        // for depot lines.
                        Record(depot, null, city, order.ItemId, line.FromMarket ? "国家市场采购（混装，验收后付款）" : "国家采购（混装，验收后付款）", line.Quantity, line.Price, line.Payment, line.Sold.Basis, line.FromMarket ? 0 : line.Payment - line.Sold.Basis, "同城混装 " + trip.Id + "，订单 " + order.Id);
                    }
                    else { allocation.Ready -= line.Quantity; allocation.Dispatched += line.Quantity; staged.Add(line); }
                    // Each committed line has exactly one manifest entry, because requests were
                    // deduplicated by order id.
                    var manifest = trip.Manifest.First(m => m.OrderId == order.Id);
                    // Supply entries count as loaded now; pickup entries show zero loaded until
                    // LoadMixedPickup runs.
                    manifest.Reserved = line.Quantity; manifest.Quantity = line.Quantity; manifest.Loaded = direction == "供货"; manifest.LoadedQuantity = direction == "供货" ? line.Quantity : 0;
                }
                trip.Quantity = committed.Sum(l => l.Quantity); trip.Loaded = direction == "供货"; trip.Status = direction == "供货" ? "同城混装已装车，前往国家商行" : "同城混装提货，前往国家商行";
                // Registered last, so a commit that throws never leaves a registered trip behind.
                State.Logistics.Add(trip);
                message = direction == "供货" ? "已装车：" + committed.Count + " 单、" + trip.Quantity + " 件；临时队 " + party.Name + "。超出本趟运力的货单保留待下一趟。" : "已派出提货：" + committed.Count + " 单、" + trip.Quantity + " 件预留；临时队 " + party.Name + "。超出本趟运力的货单保留待下一趟。";
            }
            catch (Exception ex)
            {
                Log.Write("MIXED LOAD commit failed, rolling back: " + ex);
                // Rollback undoes only lines that finished committing, and Dispatched is clamped
                // at zero.
                foreach (var line in staged) { line.Allocation.Ready += line.Quantity; line.Allocation.Dispatched = Math.Max(0, line.Allocation.Dispatched - line.Quantity); }
                // Committed supply lines get back their cash, escrow and amount due, and their
                // units leave the party roster.
                foreach (var line in dispatched)
                {
                    line.Allocation.Dispatched = Math.Max(0, line.Allocation.Dispatched - line.Quantity);
                    line.Order.ProcurementCash += line.Payment;
                    line.Order.SupplyEscrow = Math.Max(0, line.Order.SupplyEscrow - line.Payment);
                    line.Allocation.SupplyDue = Math.Max(0, line.Allocation.SupplyDue - line.Payment);
                    var item = Item(line.Order.ItemId);
                    if (item != null) party.ItemRoster.AddToCounts(item, -line.Quantity);
                    // Market goods go back to the market roster only; depot goods to the depot.
                    if (line.Sold != null && !line.FromMarket) Inventory.Put(GetDepot(city, true).Stock, line.Sold);
                    if (line.FromMarket && item != null) city.ItemRoster.AddToCounts(item, line.Quantity);
                }
                // The cargo is emptied before the party goes back, so the abort path carries
                // nothing.
                trip.Cargo.Clear(); ReturnMixedParty(house, city, party);
                message = "装车失败，已回滚，未派出队伍：" + ex.Message;
            }
            return message;
        }
        /// <summary>
        /// Creates the trip record for a mixed load. OrderId stays null because one trip serves
        /// several orders; the orders are listed in the manifest instead, one entry per plan line,
        /// in plan order.
        /// </summary>
        private LogisticsTrip BuildMixedLogistics(NationalHouse house, Settlement origin, Settlement target, MobileParty party, string direction, List<MixedPlanLine> plans)
        {
            var trip = new LogisticsTrip { Id = "ctn_log_" + Guid.NewGuid().ToString("N"), OrderId = null, KingdomId = house.KingdomId, OriginTownId = origin.StringId, TargetTownId = target.StringId, PartyId = party.StringId, Task = direction == "供货" ? "混装供货" : "混装提货", Transport = "自动", Cash = party.PartyTradeGold, StartedHour = Hour, LastProgress = Hour, OriginalPeople = party.MemberRoster.TotalManCount, LeaderId = party.LeaderHero == null ? null : party.LeaderHero.StringId };
            foreach (var line in plans) trip.Manifest.Add(new NationalCargoAllocation { OrderId = line.Order.Id, ItemId = line.Order.ItemId, Quantity = line.Quantity, Reserved = line.Quantity });
            PlanLogisticsFood(trip, party, origin);
            return trip;
        }
        /// <summary>
        /// Passes a party that will carry nothing to FinishLogistics, using a throwaway trip with
        /// empty cargo that is never added to State.Logistics.
        /// </summary>
        private void ReturnMixedParty(NationalHouse house, Settlement origin, MobileParty party)
        {
            if (party == null) return;
            var trip = new LogisticsTrip { Id = "ctn_mixed_abort_" + Guid.NewGuid().ToString("N"), PartyId = party.StringId, KingdomId = house.KingdomId, OriginTownId = origin.StringId, TargetTownId = house.TownId, Cargo = new List<Stock>() };
            FinishLogistics(trip, party, origin);
        }
        /// <summary>
        /// Matches the two Task values that BuildMixedLogistics assigns.
        /// </summary>
        private bool IsMixedTask(string task) { return task == "混装供货" || task == "混装提货"; }
        /// <summary>
        /// Runs once per tick for a mixed trip. If the house is missing, the party holds in place;
        /// during a map event, only the status and progress hour change. Otherwise it routes by
        /// Task, and any task other than mixed supply takes the pickup path.
        /// </summary>
        private void TickMixedLogistics(LogisticsTrip t, MobileParty p)
        {
            var h = House(t.KingdomId); if (h == null) { t.Status = "国家商行缺失，保留在途资产"; p.SetMoveModeHold(); return; }
            if (p.Party.MapEvent != null) { t.Status = "交战中"; t.LastProgress = Hour; return; }
            if (t.Task == "混装供货") TickMixedSupply(t, p, h);
            else TickMixedPickup(t, p, h);
        }
        private void TickMixedSupply(LogisticsTrip t, MobileParty p, NationalHouse h)
        {
            if (t.Manifest == null) t.Manifest = new List<NationalCargoAllocation>();
            // If any listed order is gone or recalled, the whole trip turns back, including the
            // orders that are still valid.
            if (t.Manifest.Any(m => { var o = State.NationalOrders.FirstOrDefault(x => x.Id == m.OrderId); return o == null || o.Recalled; })) { t.Recalled = true; t.Returning = true; t.Status = "货单召回，返城退库"; }
            // The destination is the house town on the way out and the origin town on the way
            // back.
            var place = t.Returning ? Place(t.OriginTownId) : Place(h.TownId);
            // An unusable destination holds the party so the trip retries on a later tick without
            // dropping goods.
            if (place == null || !LegalHouseTown(h, place) || place.IsUnderSiege) { t.Status = place == null ? "交接城无效，保留货物" : "交接城不可用，暂停"; p.SetMoveModeHold(); return; }
            if (p.CurrentSettlement != place) { MoveLogistics(t, p, place); return; }
            // Arrival at the house town hands everything over; DeliverMixedSupply sets Returning,
            // so the next arrival is at the origin.
            if (!t.Returning) { DeliverMixedSupply(t, p); return; }
            // At the origin, a recall or leftover cargo goes through ReturnMixedSupply; only an
            // empty trip that was not recalled finishes directly.
            if (t.Recalled) { ReturnMixedSupply(t, p, h, place); return; }
            if (t.Cargo.Any()) { ReturnMixedSupply(t, p, h, place); return; }
            FinishLogistics(t, p, place);
        }
        /// <summary>
        /// The outbound leg goes to the house town and loads there through LoadMixedPickup, and the
        /// return leg delivers at the origin town. Both legs hold while their town is missing, not
        /// legal for the house, or under siege.
        /// </summary>
        private void TickMixedPickup(LogisticsTrip t, MobileParty p, NationalHouse h)
        {
            if (t.Manifest == null) t.Manifest = new List<NationalCargoAllocation>();
            if (!t.Returning)
            {
                var houseTown = Place(h.TownId);
                if (houseTown == null || !LegalHouseTown(h, houseTown) || houseTown.IsUnderSiege) { t.Status = "国家商行不可用，暂停提货"; p.SetMoveModeHold(); return; }
                if (p.CurrentSettlement != houseTown) { MoveLogistics(t, p, houseTown); return; }
                LoadMixedPickup(t, p);
            }
            else
            {
                var back = Place(t.OriginTownId);
                if (back == null || !LegalHouseTown(h, back) || back.IsUnderSiege) { t.Status = "返城交接不可用，保留货物"; p.SetMoveModeHold(); return; }
                if (p.CurrentSettlement != back) { MoveLogistics(t, p, back); return; }
                DeliverMixedPickup(t, p, h, back);
            }
        }
        /// <summary>
        /// Moves each manifest entry's goods into its order's gathered stock, updates the origin
        /// town's supply allocation, and pays the town when enough is owed. An entry whose order or
        /// allocation no longer exists is skipped and left unflagged.
        /// </summary>
        private void DeliverMixedSupply(LogisticsTrip t, MobileParty p)
        {
            foreach (var entry in t.Manifest)
            {
                var order = State.NationalOrders.FirstOrDefault(o => o.Id == entry.OrderId);
                var allocation = order == null ? null : order.Supply.FirstOrDefault(a => a.TownId == t.OriginTownId);
                if (order != null && allocation != null)
                {
                    var item = Item(entry.ItemId);
                    // Counts every unit of the item in cargo, not just this order's, so when
                    // orders share an item and units were lost, earlier entries with earlier
                    // deadlines are filled first. For example, reservations of 30 and 20 with 40
                    // in cargo hand over 30 and 10, leaving 10 missing on the second entry.
                    int available = Inventory.Count(t.Cargo, entry.ItemId);
                    int handed = Math.Min(entry.Reserved, available);
                    if (handed > 0 && item != null)
                    {
                        var stock = Inventory.Take(t.Cargo, entry.ItemId, handed);
                        stock.PlayerShare = 0; stock.Source = "混装供货 " + order.Id;
                        Inventory.Put(order.Gathered, stock);
                        p.ItemRoster.AddToCounts(item, -handed);
                    }
                    int missing = Math.Max(0, entry.Reserved - handed);
                    // The full reserved amount leaves in-transit, whether it was handed over or
                    // lost.
                    allocation.Dispatched = Math.Max(0, allocation.Dispatched - entry.Reserved);
                    allocation.Collected += handed; allocation.Lost += missing; order.Collected += handed;
                    var origin = Place(t.OriginTownId);
                    // Settles only when the allocation still owes at least the full reserved
                    // value, computed in long; otherwise no payment is made here.
                    if (origin != null && allocation.SupplyDue >= (long)entry.Reserved * order.UnitPrice)
                    {
                        try
                        {
                            // The settlement is given both the handed and the reserved quantity,
                            // and only a positive returned payment is recorded.
                            int payment = NationalRules.SettleSupply(order, allocation, GetDepot(origin, true), handed, entry.Reserved);
                            if (payment > 0) Record(GetDepot(origin, true), null, origin, order.ItemId, "国家订单供货验收结算", handed, order.UnitPrice, payment, 0, 0, "国家商行验收后支付城市；订单 " + order.Id);
                        }
                        catch (OverflowException)
                        {
                            // An overflow leaves the payment unsettled and notes it in the trip
                            // status; the goods handed over above stay handed over.
                            t.Status = "城市收款余额达到上限，供货付款保留待结算";
                        }
                    }
                    entry.LoadedQuantity = handed; entry.Handovered = true; entry.Released = true;
                    if (missing > 0) Log.Write("MIXED SUPPLY LOSS " + t.Id + " order=" + order.Id + " quantity=" + missing);
                }
            }
            // After one pass over every entry, the trip turns back toward its origin, where
            // TickMixedSupply either finishes it or returns leftover cargo.
            t.HandoverDone = true; t.Returning = true; t.Phase = "返程"; t.Status = "混装供货已逐单交接，返城结算"; t.LastProgress = Hour;
        }
    }
}
