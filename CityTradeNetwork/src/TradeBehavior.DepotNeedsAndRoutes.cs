/*
 * Keeps each town depot's buying, stock, deliveries and caravan route in step with its town
 * market. New workshop output is bought from the market into depot stock only when the market
 * holds more than the depot's targets. RefreshNeeds rebuilds those per-item targets in
 * depot.Needs, which DeliverDepotInputs, OrderNeeds and route scoring then read. PlanRoute scores
 * reachable towns by sale prices and by supply for still-open needs, and RefreshAutomaticRoute
 * caches that plan per depot until its inputs change. A per-workshop counter sets what share of
 * output is collected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CharacterCreationContent;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Issues;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.MapNotificationTypes;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Locations;
using TaleWorlds.CampaignSystem.Settlements.Workshops;
using TaleWorlds.CampaignSystem.SceneInformationPopupTypes;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.InputSystem;
using TaleWorlds.ObjectSystem;
using TaleWorlds.ScreenSystem;
using Newtonsoft.Json;

namespace CityTradeNetwork
{
    public sealed partial class TradeBehavior : CampaignBehaviorBase
    {
        // 原版生产和工坊交易结算保持完整：此处只收货入库，不修改工坊账簿。
        public void OnWorkshopOutput(EquipmentElement output, Workshop workshop)
        {
            // Items that carry a modifier are skipped, so every stock entry collected here is a
            // plain unit keyed only by item id.
            if (!Running || !Config.Enabled || !Config.CollectWorkshopOutput || !State.Initialized || !IsTradeItem(output.Item) || output.ItemModifier != null)
                return;
            Safe("WorkshopOutput", delegate
            {
                if (workshop.Owner == null || workshop.Settlement == null || !workshop.Settlement.IsTown)
                    return;
                // With the AI economy off, only player-purchased depots collect workshop output.
                if (!Config.AiEconomyEnabled && !GetDepot(workshop.Settlement, true).IsPurchased)
                    return;
                Depot depot = GetDepot(workshop.Settlement, true);
                if (depot == null || !depot.CanOperate || !depot.Enabled)
                    return;
                int counter;
                // The counter goes up before the check, so skipped outputs still count. A unit is
                // taken only when floor((n+1)*ExportFraction) rises above floor(n*ExportFraction):
                // with 0.25, counter 3 gives floor(1.0)=1 against floor(0.75)=0, so the 4th, 8th,
                // … outputs are collected.
                _productionCounter.TryGetValue(workshop, out counter); _productionCounter[workshop] = counter + 1;
                if (Math.Floor((counter + 1) * Config.ExportFraction) == Math.Floor(counter * Config.ExportFraction))
                    return;
                Settlement locationSettlement = workshop.Settlement;
                int currentStock = locationSettlement.ItemRoster.GetItemNumber(output.Item);
                // Uses the highest non-reserve target for this item, or depot.Reserve if there is
                // none. The market must hold more than this, so only surplus is bought.
                int marketThreshold = depot.Needs.Where(n => n.ItemId == output.Item.StringId && n.Purpose != "玩家储备").Select(n => n.Target).DefaultIfEmpty(depot.Reserve).Max();
                if (currentStock <= marketThreshold)
                    return;
                // Also stops when the depot already holds four cargo capacities of stock.
                if (SourceMarketSurplus(locationSettlement, output.Item) <= 0 || Inventory.Units(depot.Stock) >= PlayerTaskRules.CargoCapacity(Config) * 4)
                    return;
                int value = Price(locationSettlement, output.Item, null, true);
                // The long sum keeps the town's gold from passing int.MaxValue.
                if (depot.Cash < value || (long)locationSettlement.Town.Gold + value > int.MaxValue)
                    return;
                locationSettlement.ItemRoster.AddToCounts(output, -1);
                locationSettlement.Town.ChangeGold(value);
                // Spend splits the cost between depot cash and player funds and returns the
                // player's part. For example, value 50 with a player part of 20 gives PlayerShare
                // 0.4, which DeliverDepotInputs later hands back to Receive.
                int playerPart = CityModel.Spend(ref depot.Cash, ref depot.PlayerFunds, value);
                Inventory.Put(depot.Stock, new Stock { ItemId = output.Item.StringId, Quantity = 1, Basis = value, Source = workshop.Tag, PlayerShare = (double)playerPart / value });
                Record(depot, null, locationSettlement, output.Item.StringId, "工坊收货", 1, value, value, 0, 0, "通过市场买入工坊新产出；工坊由原版生产结算收款");
            });
        }

        public int Price(Settlement location, ItemObject item, MobileParty party, bool buying)
        {
            // Passes !buying as GetItemPrice's selling flag, so a depot purchase gets the buyer's
            // price. The result is clamped to at least 1, so ratios and cash checks never see
            // zero.
            return Math.Max(1, location.SettlementComponent.GetItemPrice(item, party, !buying));
        }

        public void RefreshNeeds(Depot depot)
        {
            // In batch mode a depot already in the hourly set is skipped, so it refreshes at most
            // once per batch.
            if (_batchNeeds && !_hourlyNeeds.Add(depot)) return;
            using (_performance.Measure("needs"))
            {
                Settlement place = Place(depot.TownId);
                if (place == null || place.Town == null) return;
                Dictionary<string, Need> needs = new Dictionary<string, Need>();
                int inputTarget = Math.Max(0, Config.InputTarget);
                var foodModel = Campaign.Current.Models.SettlementFoodModel;
                // Estimated eaters: prosperity over the per-food divisor (at least 20), plus
                // garrison men over theirs (at least 10). Prosperity 4000 with divisor 40 gives
                // 100, and 200 men with divisor 20 gives 10, so 110 in all. That gives foodTarget
                // max(FoodTarget, 330), capped at 100000.
                double population = Math.Max(0, place.Town.Prosperity) / Math.Max(20, foodModel.NumberOfProsperityToEatOneFood) +
                    (place.Town.GarrisonParty == null ? 0 : place.Town.GarrisonParty.MemberRoster.TotalManCount) / (double)Math.Max(10, foodModel.NumberOfMenOnGarrisonToEatOneFood);
                int foodTarget = Math.Max(Config.FoodTarget, (int)Math.Min(100000, Math.Ceiling(population * 3)));
                foreach (Workshop w in place.Town.Workshops)
                {
                    if (w.WorkshopType == null) continue;
                    foreach (var p in w.WorkshopType.Productions)
                    foreach (var input in p.Inputs)
                    {
                        ItemObject item = WorkshopInput(input.Item1);
                        if (item == null) continue;
                        // Targets add up across all workshops and productions. Two inputs of 2
                        // units each with InputTarget 10 give 20 + 20 = 40.
                        if (!needs.TryGetValue(item.StringId, out Need old)) needs[item.StringId] = new Need { ItemId = item.StringId, Target = inputTarget * Math.Max(1, input.Item2), Purpose = "工坊原料" };
                        else old.Target += inputTarget * Math.Max(1, input.Item2);
                    }
                }
                if (depot.IsPublic)
                {
                    // Public depots add grain and fish at half the food target, rounded up: 330
                    // gives 165 each. If the item is already a workshop input, it keeps the larger
                    // target and its original purpose.
                    foreach (string id in new[] { "grain", "fish" })
                    {
                        ItemObject food = Item(id);
                        if (!IsTradeItem(food)) continue;
                        if (needs.TryGetValue(id, out Need n)) n.Target = Math.Max(n.Target, (foodTarget + 1) / 2);
                        else needs[id] = new Need { ItemId = id, Target = (foodTarget + 1) / 2, Purpose = "城镇保供" };
                    }
                }
                AddConsumptionNeeds(depot, needs);
                AddProductNeeds(depot, needs);
                // Player reserve needs are carried over from the old list and replace any computed
                // need for the same item. Every other need is rebuilt from scratch.
                foreach (Need preserved in depot.Needs.Where(n => n.Purpose == "玩家储备" && IsTradeItemId(n.ItemId))) needs[preserved.ItemId] = preserved;
                depot.Needs = needs.Values.ToList();
            }
        }
        private List<ItemObject> MBObjectManagerItems()
        {
            // Built on first call and cached in _items; later calls return the same list.
            if (_items == null) _items = TaleWorlds.ObjectSystem.MBObjectManager.Instance.GetObjectTypeList<ItemObject>().Where(i => IsTradeItem(i) && i.ItemCategory != null && i.Value > 0).ToList();
            return _items;
        }

        public void DeliverDepotInputs(Depot depot)
        {
            if (!depot.CanOperate) return;
            Settlement town = Place(depot.TownId);
            if (town == null) return;
            // Player reserves stay in the depot and are never sold to the market.
            foreach (Need need in depot.Needs.Where(n => n.Purpose != "玩家储备"))
            {
                ItemObject item = Item(need.ItemId);
                if (!IsTradeItem(item)) continue;
                // 一次读取库存快照，并按城镇价格逐件扣款；若价格变化导致资金耗尽，自动停止。
                int quantity = Math.Min(Inventory.Count(depot.Stock, need.ItemId), Math.Max(0, need.Target - town.ItemRoster.GetItemNumber(item)));
                for (int count = 0; count < quantity; count++)
                {
                    // Price is read again for each unit because each sale can change it. The loop
                    // stops when the town cannot pay, or when depot cash would overflow.
                    int value = Price(town, item, null, false); if (town.Town.Gold < value || (long)depot.Cash + value > int.MaxValue) break;
                    Stock used = Inventory.Take(depot.Stock, need.ItemId, 1);
                    town.ItemRoster.AddToCounts(item, 1); town.Town.ChangeGold(-value);
                    // Each unit returns money in the same player share it was bought with. Its
                    // profit is recorded as value minus its basis.
                    CityModel.Receive(ref depot.Cash, ref depot.PlayerFunds, value, used.PlayerShare);
                    Record(depot, null, town, item.StringId, "本地供货", 1, value, value, used.Basis, value - used.Basis, need.Purpose);
                }
            }
        }

        public List<string> PlanRoute(Depot depot)
        {
            using (_performance.Measure("route-plan"))
            {
                Settlement home = Place(depot.TownId);
                if (home == null) return new List<string>();
                // Candidates are other allowed towns on the same land or water side as home, with
                // a finite depot distance, sorted nearest first.
                var reachable = Settlement.All.Where(s => s.IsTown && s != home && IsAllowed(s, null, home) && s.Position.IsOnLand == home.Position.IsOnLand)
                    .Where(s => DepotDistance(depot, home, s) < double.PositiveInfinity)
                    .OrderBy(s => DepotDistance(depot, home, s)).ToList();
                var cargo = depot.Stock.Select(s => Item(s.ItemId)).Where(IsTradeItem).Distinct().ToList();
                var currentNeeds = OrderNeeds(depot);
                // A memo for one planning call, caching ComplementaryScore per ordered pair
                // "from:to".
                var opportunities = new Dictionary<string, double>();
                return CityModel.PlanTowns(home.StringId, reachable.Select(s => s.StringId), Config.MaxStops,
                    (from, to) => DepotDistance(depot, Place(from), Place(to)), id => RouteScore(home, Place(id), cargo, depot, currentNeeds), Config.AutoRouteRadius,
                    (from, to) =>
                    {
                        string key = from + ":" + to;
                        if (!opportunities.TryGetValue(key, out double score)) opportunities[key] = score = ComplementaryScore(Place(from), Place(to));
                        return score;
                    });
            }
        }

        internal void RefreshAutomaticRoute(Depot depot)
        {
            // An unset flag becomes true for unpurchased depots and false for purchased ones.
            if (!depot.AutomaticRoute.HasValue) depot.AutomaticRoute = !depot.IsPurchased;
            // A manual, non-empty route is left alone unless the mode is "区域经营".
            if (depot.Mode != "区域经营" && depot.AutomaticRoute != true && depot.Route.Count != 0) return;
            // Any change to town, transport, policy, mode, radius or stop count changes the
            // signature and forces a new plan.
            string signature = depot.TownId + "|" + depot.Transport + "|" + depot.Policy + "|" + depot.Mode + "|" + Config.AutoRouteRadius + "|" + Config.MaxStops;
            // The cached plan is kept only if the cache lookup (given the current hour and 6)
            // succeeds and the route is still the same list object with the same contents. Every
            // stop must also still be allowed.
            if (_automaticPlans.TryGet(depot, Hour, 6, out AutomaticPlan cachedPlan) && cachedPlan.Signature == signature &&
                ReferenceEquals(cachedPlan.Route, depot.Route) && cachedPlan.Contents == string.Join("|", depot.Route) &&
                depot.Route.All(id => IsAllowed(Place(id), null, Place(depot.TownId))))
                return;
            depot.Route = PlanRoute(depot);
            // A replanned route is marked automatic, even when it replaced a manual route in
            // "区域经营" mode.
            depot.AutomaticRoute = true;
            _automaticPlans.Put(depot, new AutomaticPlan
            {
                Route = depot.Route, Signature = signature, Contents = string.Join("|", depot.Route)
            }, Hour);
        }
        private List<string> DepartureRoute(Depot depot)
        {
            RefreshAutomaticRoute(depot);
            // Returns a copy, so the caller's edits do not touch depot.Route or the cached plan.
            return new List<string>(depot.Route);
        }

        private double RouteScore(Settlement home, Settlement target, List<ItemObject> cargo, Depot depot, List<Need> currentNeeds)
        {
            double distance = Math.Max(1, (target.GetPosition2D - home.GetPosition2D).Length);
            // Average ratio of the target's sale price to home's buy price over the cargo, or 1
            // with no cargo. For example, 120 against 100 gives 1.2.
            double sale = cargo.Count == 0 ? 1 : cargo.Average(i => (double)Price(target, i, null, false) / Math.Max(1, Price(home, i, null, true)));
            double supply = currentNeeds.Sum(n =>
            {
                ItemObject item = Item(n.ItemId);
                // A need adds nothing where buying exceeds MaxBuyValueRatio times the item's
                // value.
                if (item == null || Price(target, item, null, true) > Math.Max(item.Value * Config.MaxBuyValueRatio, 1))
                    return 0.0;
                // Share of the target the town can spare above 2 units, times 0.08. Target 50 with
                // 27 on hand gives 25/50*0.08 = 0.04.
                return (double)Math.Min(n.Target, Math.Max(0, target.ItemRoster.GetItemNumber(item) - 2)) / Math.Max(1, n.Target) * 0.08;
            });
            double weight = depot.Policy == "保供优先" ? 4.0 : depot.Policy == "利润优先" ? 0.5 : 1.0;
            // "安全优先" divides by distance^0.65 rather than ^0.25: at distance 100 that is about
            // 19.95 against 3.16, so far towns score much lower.
            return (sale + supply * weight) / Math.Pow(distance, depot.Policy == "安全优先" ? 0.65 : 0.25);
        }

        private List<Need> OrderNeeds(Depot depot)
        {
            Settlement town = Place(depot.TownId); List<Need> ordered = new List<Need>();
            foreach (Need n in depot.Needs)
            {
                ItemObject item = Item(n.ItemId);
                if (!IsTradeItem(item)) continue;
                // Player reserves ignore national arrivals and market stock and count only the
                // depot's own holdings and shipments.
                int incomingNational = n.Purpose == "玩家储备" ? 0 : IncomingNationalUnits(depot.TownId, n.ItemId);
                // The in-transit total (outstanding shipments plus national and activity arrivals)
                // is summed in long and clamped to int.MaxValue.
                int orderNeed = Accounting.RemainingNeed(n.Target, n.Purpose == "玩家储备" ? 0 : town.ItemRoster.GetItemNumber(item), Inventory.Count(depot.Stock, n.ItemId),
                    (int)Math.Min(int.MaxValue, (long)Accounting.Outstanding(State.Shipments, depot.Id, n.ItemId) + incomingNational + IncomingActivityUnits(depot.TownId, n.ItemId, null)));
                if (orderNeed > 0) ordered.Add(new Need { ItemId = n.ItemId, Target = orderNeed, Purpose = n.Purpose });
            }
            // Under "保供优先" town supply needs come first, otherwise workshop inputs do. OrderBy is
            // stable, so needs keep their order within each group.
            return ordered.OrderBy(n => depot.Policy == "保供优先" ? (n.Purpose == "城镇保供" ? 0 : 1) : (n.Purpose == "工坊原料" ? 0 : 1)).ToList();
        }
    }
}
