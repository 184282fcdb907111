/*
 * Runs the map-side work for trade parties. A throttled notice asks the player what to do with the
 * goods of a national order whose receiving city was cancelled. Navigation checks choose land or
 * sea travel and may buy port ships for a caravan. Move and escort orders are sent again only when
 * neither the party's live order nor a recent cached one matches. PlanPlayerStops turns depot
 * stock and needs into per-town delivery and purchase targets along a route, and PlayerStopText
 * renders them. InvalidatePlanning clears the caches these methods read, and PerformanceReport
 * exposes their hit and miss counters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Naval;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ScreenSystem;

namespace CityTradeNetwork;

public sealed partial class TradeBehavior : CampaignBehaviorBase
{
    /// <summary>
    /// Shows at most one receipt inquiry at a time, for the first open national order the player
    /// may manage that has a cancelled city allocation with no disposition and no deferral yet.
    /// </summary>
    public void TickNationalNotices()
    {
        // Bails out while any other dialog is open, while the main party is missing or in battle,
        // or while our own inquiry is still pending, so two popups never stack.
        if (!SessionReady || _faulted || _receiptInquiry || InformationManager.IsAnyInquiryActive() ||
            MobileParty.MainParty == null || MobileParty.MainParty.Party.MapEvent != null) return;
        // Polls at most every 500 ms; the map-screen check below runs only after this throttle
        // passes.
        if (!Due(ref _nationalNoticeNextPoll, 500)) return;
        if (ScreenManager.TopScreen == null || ScreenManager.TopScreen.GetType().Name.IndexOf("MapScreen", StringComparison.Ordinal) < 0) return;
        // A deferred allocation is keyed as "orderId:townId" so that "later" hides just that city
        // of that order.
        NationalOrder order = State.NationalOrders.FirstOrDefault(o => !o.Closed && CanManageNational(House(o.BuyerId)) &&
            o.Recipients.Any(a => a.Cancelled && a.Disposition == null && !_receiptDeferred.Contains(o.Id + ":" + a.TownId)));
        if (order == null) return;
        // Takes the same allocation the order query matched, using the identical predicate.
        var allocation = order.Recipients.First(a => a.Cancelled && a.Disposition == null && !_receiptDeferred.Contains(order.Id + ":" + a.TownId));
        // The flag is set before the inquiry opens; both DeferReceiptChoice and
        // CompleteReceiptChoice clear it again.
        _receiptInquiry = true; string title = "城市易主：处理订单余货";
        string text = PlaceName(allocation.TownId) + " 不再接收本单货物。未结算预留款退给取消时的城市领主。\n请选择余货留存国家商行，或在驻地市场分批出售。在途货物实际返城后处理。";
        var rows = new List<InquiryElement> { Row("留存", "留存国家商行", "", true), Row("市场", "流入驻地市场", "", true) };
        // Exactly one row must be chosen (min 1, max 1); the chosen row's identifier is passed on
        // as the choice string.
        MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(title, text, rows, true, 1, 1, "确认处理", "稍后处理",
            selected => {
                // An empty selection is treated like pressing the later button.
                if (selected.Count > 0) CompleteReceiptChoice(order, allocation, (string)selected[0].Identifier);
                else DeferReceiptChoice(order, allocation);
            }, selected => DeferReceiptChoice(order, allocation), "", true), true, false);
    }
    /// <summary>
    /// Releases the inquiry lock and records the allocation so TickNationalNotices stops offering
    /// it.
    /// </summary>
    private void DeferReceiptChoice(NationalOrder o, CityAllocation a)
    {
        _receiptInquiry = false;
        _receiptDeferred.Add(o.Id + ":" + a.TownId);
    }
    /// <summary>
    /// Checks rights and the empty disposition again, because ownership or the allocation may have
    /// changed while the dialog was open.
    /// </summary>
    private void CompleteReceiptChoice(NationalOrder o, CityAllocation a, string choice)
    {
        _receiptInquiry = false;
        if (CanManageNational(House(o.BuyerId)) && a.Disposition == null) SetReceiptDisposition(o, a, choice);
    }
    /// <summary>
    /// Returns false with a reason only when travel is by sea and the ships cannot carry the party;
    /// otherwise it returns true with the navigation type to use.
    /// </summary>
    private bool TryNavigation(MobileParty p, Settlement target, string mode, out MobileParty.NavigationType navigation, out string reason)
    {
        navigation = MobileParty.NavigationType.Default; reason = null;
        // A land order given while already at sea still needs All so the party can reach the
        // shore.
        if (mode == "陆路" && p.IsCurrentlyAtSea) { navigation = MobileParty.NavigationType.All; return true; }
        // Auto mode picks the sea only when the party sits in a settlement and RouteDistance
        // reports no finite land route to the target.
        bool useSea = mode == "海运" || (mode == "自动" && p.CurrentSettlement != null && double.IsInfinity(RouteDistance(p.CurrentSettlement, target)));
        // Tries to buy ships before the checks below, so a caravan in port can pass them this same
        // call.
        if (useSea && p.CurrentSettlement != null && p.CurrentSettlement.HasPort && !p.IsCurrentlyAtSea) AssignPortShips(p, p.CurrentSettlement);
        bool ships = p.Ships.Count > 0 && p.HasNavalNavigationCapability;
        if (useSea || p.IsCurrentlyAtSea)
        {
            if (!ships) { reason = "待真实船只：队伍没有可航行船舶"; return false; }
            int capacity = p.Ships.Sum(s => s.TotalCrewCapacity), minimum = p.Ships.Sum(s => s.SkeletalCrewCapacity);
            // The whole party must fit the summed crew capacity yet still meet the summed skeletal
            // crew, or the fleet cannot sail.
            if (p.MemberRoster.TotalManCount > capacity || p.MemberRoster.TotalManCount < minimum) { reason = "待船舶编制：载员或最低船员不足"; return false; }
            if (CargoWeight(p) > p.Ships.Sum(s => s.InventoryCapacity)) { reason = "船舶货舱运力不足"; return false; }
            navigation = MobileParty.NavigationType.All; return true;
        }
        // Over land, auto mode still allows mixed navigation when the party owns usable ships.
        navigation = mode == "自动" && ships ? MobileParty.NavigationType.All : MobileParty.NavigationType.Default;
        return true;
    }
    /// <summary>
    /// Buys the cheapest fitting port ships for an AI trade caravan, paid from trip and depot cash,
    /// until crew and cargo fit.
    /// </summary>
    private void AssignPortShips(MobileParty p, Settlement port)
    {
        if (p == null || p == MobileParty.MainParty || port == null || !port.IsTown || !port.HasPort ||
            p.CurrentSettlement != port || p.Party.MapEvent != null) return;
        Shipment trip = State.FindParty(p.StringId); Depot depot = trip == null
            ? State.Depots.FirstOrDefault(d => d.Caravans.Contains(p.StringId)) : State.FindDepot(trip.DepotId);
        // Player-led trips are skipped unless they carry a charter.
        if (depot == null || (trip != null && trip.PlayerLed && trip.Charter == null) ||
            !Config.Enabled || !depot.Enabled || !IsAllowed(port, p, Place(depot.TownId))) return;
        int people = p.MemberRoster.TotalManCount; float cargo = CargoWeight(p);
        // No purchase if the current fleet already holds every man and all cargo.
        if (p.Ships.Sum(s => s.TotalCrewCapacity) >= people && p.Ships.Sum(s => s.InventoryCapacity) >= cargo) return;
        var shipCostModel = Campaign.Current.Models.ShipCostModel;
        // Only ships the port owns, that are tradeable, free of quests and undamaged beyond zero
        // hit points, with a finite positive price below int.MaxValue, are offered, cheapest
        // first.
        var offers = port.Party.Ships.Where(s => s.Owner == port.Party && s.IsTradeable && !s.IsUsedByQuest && s.HitPoints > 0)
            .Select(s => new { Ship = s, Value = shipCostModel.GetShipTradeValue(s, port.Party, p.Party) })
            .Where(s => !float.IsNaN(s.Value) && !float.IsInfinity(s.Value) && s.Value > 0 && s.Value < int.MaxValue)
            .OrderBy(s => s.Value).ToList();
        var chosen = new List<Ship>(); int capacity = p.Ships.Sum(s => s.TotalCrewCapacity), minimum = p.Ships.Sum(s => s.SkeletalCrewCapacity);
        double hold = p.Ships.Sum(s => s.InventoryCapacity); long cost = 0;
        // Greedy pick: with 30 men and 500 cargo and no ships, ship A (value 800, skeletal 10,
        // crew 20, hold 300) is taken, then ship B (1200, skeletal 15, crew 25, hold 400) makes
        // crew 45 and hold 700, so the loop stops at cost 2000.
        foreach (var offer in offers)
        {
            // A ship whose skeletal crew would push the minimum above the party's head count could
            // never be crewed, so it is passed over.
            Ship ship = offer.Ship; if (minimum + ship.SkeletalCrewCapacity > people) continue;
            chosen.Add(ship); capacity += ship.TotalCrewCapacity; minimum += ship.SkeletalCrewCapacity; hold += ship.InventoryCapacity;
            cost += (long)Math.Ceiling(offer.Value);
            if (capacity >= people && hold >= cargo) break;
        }
        // Nothing is bought unless the chosen set fits everyone and everything and the price and
        // the town's new gold both stay within int.
        if (capacity < people || hold < cargo || cost <= 0 || cost > int.MaxValue || port.Town.Gold + cost > int.MaxValue) return;
        // The reserve is at least 1000; a caravan without a trip uses the dispatch budget, a trip
        // its own operating reserve.
        int reserve = Math.Max(1000, trip == null ? PlayerTaskRules.DispatchBudget(Config, false) : trip.OperatingReserve);
        // ShipFunding decides how much of the cost the trip and the depot each pay; false cancels
        // the purchase before any money moves.
        if (!TravelSupplyRules.ShipFunding(cost, trip == null ? 0 : trip.Cash, depot.Cash, reserve, port.Town.Gold, out int tripMoney, out int depotMoney)) return;
        if (tripMoney > 0) ChangeTripCash(trip, -tripMoney, 0);
        if (depotMoney > 0) CityModel.Spend(ref depot.Cash, ref depot.PlayerFunds, depotMoney);
        // The town is paid before ownership moves, and the record and log entries follow the
        // transfer.
        port.Town.ChangeGold((int)cost);
        foreach (Ship ship in chosen) ChangeShipOwnerAction.ApplyByTransferring(p.Party, ship);
        Record(depot, trip, port, null, "购置运输船", chosen.Count, 0, cost, cost, -cost, "港口真实待售船；按当前船价支付，装备费当期列支，不计玩家交易佣金");
        Log.Write("SHIP PURCHASE party=" + p.StringId + " port=" + port.StringId + " ships=" + chosen.Count + " cost=" + cost);
    }
    /// <summary>
    /// Sends the move order only if the party is not already travelling to the same settlement,
    /// off-port, with the same navigation, and a matching order is still fresh in the cache; this
    /// keeps the AI from being re-ordered every tick.
    /// </summary>
    private void MoveIfNeeded(MobileParty party, Settlement target, MobileParty.NavigationType navigation)
    {
        if (party.CurrentSettlement == null && party.TargetSettlement == target && !party.IsTargetingPort &&
            party.DefaultBehavior == AiBehavior.GoToSettlement && party.DesiredAiNavigationType == navigation && _movementOrders.TryGet(party, Hour, 6,
                out Tuple<Settlement, MobileParty.NavigationType> sent) && sent.Item1 == target && sent.Item2 == navigation) return;
        party.SetMoveGoToSettlement(target, navigation, false); _movementOrders.Put(party, Tuple.Create(target, navigation), Hour);
    }
    /// <summary>
    /// Same rule as MoveIfNeeded, for escort orders toward another party.
    /// </summary>
    private void EscortIfNeeded(MobileParty party, MobileParty target, MobileParty.NavigationType navigation)
    {
        if (party.TargetParty == target && party.DefaultBehavior == AiBehavior.EscortParty &&
            party.DesiredAiNavigationType == navigation && _escortOrders.TryGet(party, Hour, 6,
                out Tuple<MobileParty, MobileParty.NavigationType> sent) && sent.Item1 == target &&
            sent.Item2 == navigation) return;
        party.SetMoveEscortParty(target, navigation, false); _escortOrders.Put(party, Tuple.Create(target, navigation), Hour);
    }
    /// <summary>
    /// Stopwatch throttle: with next at 0 the first call succeeds, then for 500 ms next becomes now
    /// plus Frequency * 500 / 1000 ticks, half a second later.
    /// </summary>
    private static bool Due(ref long next, int milliseconds)
    {
        long now = Stopwatch.GetTimestamp();
        if (now < next) return false;
        next = now + Stopwatch.Frequency * milliseconds / 1000;
        return true;
    }
    /// <summary>
    /// Clears every cache of plans, distances, orders and supply data, so the next ticks rebuild
    /// them from current state.
    /// </summary>
    private void InvalidatePlanning()
    {
        _automaticPlans.Clear(); _routeDistances.Clear(); _movementOrders.Clear(); _escortOrders.Clear();
        _activityScores.Clear(); _supplyRates.Clear(); _supplyHighWater.Clear(); _supplyWindows.Clear();
        _adequateSupply.Clear(); _foodPurchaseAttempts.Clear();
    }
    private object PerformanceReport() => new
    {
        Timings = _performance.Snapshot(), DistanceEntries = _routeDistances.Count,
        DistanceHits = _routeDistances.Hits, DistanceMisses = _routeDistances.Misses,
        RouteHits = _automaticPlans.Hits, RouteMisses = _automaticPlans.Misses,
        OpportunityHits = _activityScores.Hits, OpportunityMisses = _activityScores.Misses
    };
    /// <summary>
    /// Plans goods to load, then walks the route's distinct towns in order, spreading sales evenly
    /// over the towns left and buying needs with the cash and room the sales free up.
    /// </summary>
    private List<PlayerStopPlan> PlanPlayerStops(Depot depot, MobileParty party, List<string> route,
        List<Need> needs)
    {
        var result = new List<PlayerStopPlan>();
        // Only a party other than the main party keeps back an operating reserve and food weight,
        // both planned for the route from the depot town.
        int reserve = party == MobileParty.MainParty ? 0 : PlannedOperatingReserve(party, Place(depot.TownId), route);
        long cash = Math.Min(depot.Cash, PlayerTaskRules.DispatchBudget(Config, party != MobileParty.MainParty)) - reserve;
        int capacity = PlayerTaskRules.CargoCapacity(Config); double weight = party == MobileParty.MainParty ? 0
            : PlannedFoodWeight(party, Place(depot.TownId), route);
        double space = Math.Max(0, party.InventoryCapacity - CargoWeight(party) - weight);
        var loaded = new List<Stock>();
        // Loads lots by value per unit of weight, best first; weights are floored at 0.1 to avoid
        // dividing by zero.
        foreach (Stock lot in depot.Stock.OrderByDescending(s => { var goods = Item(s.ItemId); return goods == null ? 0 : goods.Value / Math.Max(0.1, goods.Weight); }))
        {
            // Lots with a player share go only to the main party or to a depot the player may
            // manage.
            if (party != MobileParty.MainParty && !CanManage(depot) && lot.PlayerShare > 0) continue;
            ItemObject goods = Item(lot.ItemId); if (!IsTradeItem(goods)) continue;
            // Each lot is capped by the exportable units not yet loaded for that item, the unit
            // capacity left, and the weight space left.
            int quantity = Math.Min(lot.Quantity, ExportableUnits(depot, lot.ItemId) - loaded.Where(s => s.ItemId == lot.ItemId).Sum(s => s.Quantity)); quantity = Math.Min(Math.Min(quantity, capacity), (int)Math.Min(int.MaxValue, space / Math.Max(0.1, goods.Weight)));
            if (quantity <= 0) continue;
            // The cost basis is prorated: 5 of a 20-unit lot with basis 400 carries 100.
            loaded.Add(new Stock { ItemId = lot.ItemId, Quantity = quantity, Basis = lot.Basis * quantity / lot.Quantity });
            capacity -= quantity; space -= quantity * Math.Max(0.1, goods.Weight);
        }
        needs = needs.Where(n => IsTradeItemId(n.ItemId)).ToList();
        // Each need's ItemId becomes a dictionary key, so each item may appear only once in needs.
        var goal = needs.ToDictionary(n => n.ItemId, n => n.Target);
        var remaining = loaded.GroupBy(l => l.ItemId).ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));
        var towns = route.Where(id => Place(id) != null && Place(id).IsTown).Distinct().ToList();
        foreach (string id in towns)
        {
            Settlement town = Place(id); var stop = new PlayerStopPlan { TownId = id };
            long gold = town.Town.Gold;
            foreach (var pair in remaining.ToList())
            {
                ItemObject goods = Item(pair.Key); int price = Price(town, goods, party, false);
                // Average unit cost over every loaded lot of the item, used as the floor for a
                // sale.
                double cost = (double)loaded.Where(l => l.ItemId == pair.Key).Sum(l => l.Basis) /
                    Math.Max(1, loaded.Where(l => l.ItemId == pair.Key).Sum(l => l.Quantity));
                // The sale is skipped unless the price beats that cost times the larger of the
                // configured ratio and the fixed minimum.
                if (price < cost * Math.Max(Config.MinSellCostRatio, 1.141304347826087)) continue;
                // Stops left are this town and the distinct towns after it on the route.
                int stopsLeft = towns.Count - towns.IndexOf(id), target = Math.Min(pair.Value,
                    (int)Math.Min(int.MaxValue, gold / price));
                // Spreads sales: 10 units with 3 stops left gives (10 + 2) / 3 = 4 here; at the
                // last stop all that remain may be sold, limited by the town's gold.
                target = Math.Min(target, Math.Max(1, (pair.Value + stopsLeft - 1) / stopsLeft));
                if (target <= 0) continue;
                stop.Deliveries.Add(new PlayerStopLine { ItemId = pair.Key, Target = target });
                remaining[pair.Key] -= target; gold -= (long)target * price;
                // Only four fifths of the sale revenue is counted as spendable cash, while the
                // capacity and space of the sold units are freed for purchases.
                cash += (long)target * price * 4 / 5; capacity += target; space += target * Math.Max(0.1, goods.Weight);
            }
            foreach (Need need in needs)
            {
                ItemObject goods = Item(need.ItemId); if (!IsTradeItem(goods)) continue; int price = Price(town, goods, party, true);
                // A need is bought only when its price is at most the item value times
                // MaxBuyValueRatio, with a floor of 1.
                if (price > Math.Max(1, goods.Value * Config.MaxBuyValueRatio)) continue;
                int offer = PlayerTaskRules.PlanningPrice(price, Math.Max(1, goods.Value * Config.MaxBuyValueRatio));
                int purchase = Math.Min(capacity, (int)Math.Min(int.MaxValue, space / Math.Max(0.1, goods.Weight)));
                int quantity = PlayerTaskRules.AvailableQuantity(goal[need.ItemId], town.ItemRoster.GetItemNumber(goods), 2, cash, offer, purchase);
                if (quantity <= 0) continue;
                stop.Purchases.Add(new PlayerStopLine { ItemId = goods.StringId, Target = quantity });
                // Lowers the open goal so later towns buy only what is still missing.
                goal[need.ItemId] -= quantity; cash -= (long)quantity * offer; capacity -= quantity; space -= quantity * Math.Max(0.1, goods.Weight);
            }
            // Towns with neither sales nor purchases are left out of the plan.
            if (stop.Deliveries.Count > 0 || stop.Purchases.Count > 0) result.Add(stop);
        }
        return result;
    }
    /// <summary>
    /// Gives a town's stop plan only for player-led trips that have stops; other trips get null.
    /// </summary>
    private PlayerStopPlan PlayerPlan(Shipment trip, string town) => !trip.PlayerLed || trip.PlayerStops == null ? null : trip.PlayerStops.FirstOrDefault(p => p.TownId == town);
    internal string PlayerStopText(Shipment trip)
    {
        // Trips without planned stops are shown as old orders traded by their original purchase
        // list.
        if (trip.PlayerStops.Count == 0) return "旧订单：按原采购清单实际成交。";
        // One line per stop: the commission rate for reward version 5, a status whose wording
        // depends on RewardVersion when skipped, then trade-item deliveries and purchases as
        // done/target.
        return string.Join("\n", trip.PlayerStops.Select(p => PlaceName(p.TownId) +
            (trip.RewardVersion == 5 ? "（销售佣金" + TaskRewards.Rate(trip, p.TownId) + "%）" : "") +
            (p.Skipped ? (trip.RewardVersion == 5 ? " [已跳过，按实际销售额" + TaskRewards.Rate(trip, p.TownId) + "%计费]" :
                trip.RewardVersion == 4 ? " [已跳过，按实际成交2%计费]" :
                trip.RewardVersion >= 3 ? " [缺货离站，计基础报酬]" : " [已跳过，无站点报酬]") : p.Completed ? " [已完成]" : "") + "：交货 " +
            string.Join("、", p.Deliveries.Where(l => IsTradeItemId(l.ItemId)).Select(l => ItemName(l.ItemId) + " " + l.Done + "/" + l.Target)) +
            "；采购 " + string.Join("、", p.Purchases.Where(l => IsTradeItemId(l.ItemId)).Select(l => ItemName(l.ItemId) + " " + l.Done + "/" + l.Target))));
    }
}
