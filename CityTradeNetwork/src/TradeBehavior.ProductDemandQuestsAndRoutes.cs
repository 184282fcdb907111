/*
 * Works out what goods each town should stock and at what daily rate, runs the player's stop on a
 * trade quest, builds quest text, measures and caches route distances, and drives the mod settings
 * menus. Workshop outputs and consumption ids are gathered once into a cached product list, which
 * also fills the per-group member counts that ProductDaily reads. AdjustPlayerStop either skips a
 * stop with no remaining trade or passes it to ProcessStop. Route building chooses distances by
 * the depot's transport mode through RouteDistance, which caches results per settlement pair and
 * navigation type. The settings menus route each edit through SaveModSettings and return to
 * OpenModSettings.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Buildings;
using TaleWorlds.CampaignSystem.Settlements.Workshops;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace CityTradeNetwork
{
    public sealed partial class TradeBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Only the player can call this, and only at the trip's current next stop after a trade
        /// attempt there. It lowers that stop's targets to what was actually achieved, then either
        /// skips the stop or runs the normal stop processing.
        /// </summary>
        internal void AdjustPlayerStop(Shipment trip)
        {
            var settlement = Settlement.CurrentSettlement;
            // plan stays null when the player is in no settlement; the check below rejects that
            // case before settlement.StringId is read.
            var plan = settlement == null ? null : PlayerPlan(trip, settlement.StringId);
            string reason;
            if (!CanTradePlayerStop(trip, out reason)) throw new InvalidOperationException(reason);
            if (trip.Closed || !trip.PlayerLed || plan == null || plan.Completed || NextStop(trip) != settlement.StringId)
                throw new InvalidOperationException("只能在当前任务站点调整未完成清单。");
            // Targets are cut to Done on the next line, so Done must already hold the real results
            // of this stop.
            if (!plan.Attempted) throw new InvalidOperationException("请先执行本站交货与采购，确认实际缺口后再调整。");
            // Shrinks every delivery and purchase to its achieved amount, which leaves no open
            // gap. For example, a target of 20 with 12 done becomes 12.
            foreach (var line in plan.Deliveries.Concat(plan.Purchases)) line.Target = line.Done;
            plan.Adjusted = true;
            // When PlayerTaskRules.HasTrade reports no trade for the plan, the stop is closed as
            // skipped instead of processed.
            if (!PlayerTaskRules.HasTrade(plan))
            {
                if (trip.CityEscort != null)
                    CityEscortRules.ServeStop(trip.CityEscort, settlement.StringId, Settlement.CurrentSettlement == settlement && Party(trip) != null && Party(trip).CurrentSettlement == settlement, plan.Attempted, true);
                // Skipped and Completed are set before Advance so the trip moves past this
                // settlement.
                plan.Skipped = true; plan.Completed = true; Advance(trip, settlement);
                // Escort trips get their own wording; otherwise the message depends on
                // RewardVersion. For example, version 3 gets the base-reward text, and versions
                // below 3 get the old-contract text.
                var detail = trip.CityEscort != null ? "；本站计为已履约，不扣完成比例与信誉。"
                    : trip.RewardVersion >= 4 ? "；本站无成交、无报酬，继续下一站。"
                    : trip.RewardVersion >= 3 ? "；已计本站基础报酬，交易提成为0，返城统一结算。" : "，按旧合同不计本站报酬。";
                var message = "玩家确认跳过无成交站点：" + settlement.Name + detail;
                UpdateQuest(trip, message); Notice(message);
                return;
            }
            ProcessStop(trip, settlement);
        }
        /// <summary>
        /// Caches the cheapest trade item of each category by Value. A null result is cached as
        /// well, so a category with no match is not searched again; a null category is never
        /// cached.
        /// </summary>
        private ItemObject WorkshopInput(ItemCategory category)
        {
            if (category == null) return null;
            ItemObject item;
            if (!_workshopInputs.TryGetValue(category, out item))
                _workshopInputs[category] = item = MBObjectManagerItems().Where(i => IsTradeItem(i) && i.ItemCategory == category).OrderBy(i => i.Value).FirstOrDefault();
            return item;
        }
        /// <summary>
        /// Built lazily, only once. Each workshop output category contributes its cheapest
        /// qualifying item, with ties broken by ordinal StringId, and the consumption ids are added
        /// after those items. _productMembers is counted in this same pass, so the counts exist
        /// only after the first call.
        /// </summary>
        private List<ItemObject> WorkshopProducts()
        {
            if (_products != null) return _products;
            var classes = WorkshopType.All.SelectMany(w => w.Productions).SelectMany(p => p.Outputs).Select(o => o.Item1).Where(c => c != null).Distinct().ToList();
            _products = classes.Select(c => MBObjectManagerItems().Where(i => IsTradeItem(i) && i.ItemCategory == c && i.Value > 0 && !i.IsAnimal && !i.IsCraftedByPlayer && (i.IsTradeGood || i.HasArmorComponent || i.HasWeaponComponent || i.HasHorseComponent)).OrderBy(i => i.Value).ThenBy(i => i.StringId, StringComparer.Ordinal).FirstOrDefault()).Concat(ConsumptionIds.Select(Item)).Where(IsTradeItem).Distinct().ToList();
            foreach (var item in _products) _productMembers[ProductGroup(item)]++;
            return _products;
        }
        /// <summary>
        /// The key is the category id, or the item's own id when the item has no category. Armor,
        /// weapons and horses are flagged as equipment.
        /// </summary>
        private int ProductGroup(ItemObject item)
        {
            return ProductDemandRules.Group(item.ItemCategory == null ? item.StringId : item.ItemCategory.StringId, item.HasArmorComponent || item.HasWeaponComponent || item.HasHorseComponent);
        }
        private double ProductDaily(Depot depot, ItemObject item)
        {
            // Towns that are missing give zero demand.
            var place = Place(depot.TownId);
            if (place == null || place.Town == null) return 0;
            int group = ProductGroup(item);
            // Called only so that _productMembers is filled before it is read below.
            WorkshopProducts();
            return ProductDemandRules.Daily(place.Town.Prosperity, Config.ProsperityDemandPercent, group, _productMembers[group], item.Value);
        }
        /// <summary>
        /// Merges workshop product demand into needs. An existing need is only ever raised, never
        /// lowered, and new needs are added only when the target is above zero. Nothing changes
        /// when the mod is disabled.
        /// </summary>
        private void AddProductNeeds(Depot depot, Dictionary<string, Need> needs)
        {
            if (!Config.Enabled) return;
            foreach (var item in WorkshopProducts())
            {
                int target = ProductDemandRules.Target(ProductDaily(depot, item), ProductGroup(item));
                Need current;
                if (needs.TryGetValue(item.StringId, out current)) current.Target = Math.Max(current.Target, target);
                else if (target > 0) needs[item.StringId] = new Need { ItemId = item.StringId, Target = target, Purpose = item.IsFood ? "城镇保供" : "工坊成品补货" };
            }
        }
        private IEnumerable<string> SafeConsumptionIds()
        {
            // Cached list of the non-food, non-equipment trade goods that ConsumptionGroup assigns
            // to a group.
            return _safeConsumptionIds ?? (_safeConsumptionIds = WorkshopProducts().Where(i => !i.IsFood && i.IsTradeGood && !i.HasArmorComponent && !i.HasWeaponComponent && !i.HasHorseComponent && ConsumptionGroup(i.StringId) >= 0).Select(i => i.StringId).ToList());
        }
        /// <summary>
        /// Returns the consumption group index, or -1 when the item has none. The rule table is
        /// checked first; after that, only the oil, planks and garment categories map to a group.
        /// </summary>
        private int ConsumptionGroup(string id)
        {
            int groupIndex = CityConsumptionRules.GroupIndex(id);
            if (groupIndex >= 0) return groupIndex;
            var item = Item(id);
            if (!IsTradeItem(item) || item.HasArmorComponent || item.HasHorseComponent || item.HasWeaponComponent || item.IsFood) return -1;
            var cat = item.ItemCategory == null ? "" : item.ItemCategory.StringId;
            if (cat == "oil" || cat == "planks" || cat == "garment")
                return ProductGroup(item) == 1 ? 1 : cat == "oil" ? 2 : 4;
            return -1;
        }
        /// <summary>
        /// Adds a display row for each product that has no row yet, so goods that have not been
        /// observed still appear with their modelled demand.
        /// </summary>
        private void AddUnobservedProductRows(Depot depot, List<CityConsumptionRow> rows)
        {
            var place = Place(depot.TownId);
            if (place == null) return;
            foreach (var item in WorkshopProducts().Where(i => !rows.Any(r => r.ItemId == i.StringId)))
            {
                int group = ProductGroup(item);
                double daily = ProductDaily(depot, item);
                // The label table has six entries, so group must be between 0 and 5. Available
                // counts both the town market and the depot stock.
                rows.Add(new CityConsumptionRow { ItemId = item.StringId, Group = new[] { "日常用品", "衣料服装", "酒油", "工具木板", "贵重品", "军需维护" }[group], Mode = item.IsFood ? "原版粮食口径" : ConsumptionGroup(item.StringId) >= 0 ? "待消费观测" : "观察：库存满足后停止采购", ExpectedDaily = daily, Target = ProductDemandRules.Target(daily, group), InTransit = CityIncomingUnits(depot, item.StringId), Available = place.ItemRoster.GetItemNumber(item) + Inventory.Count(depot.Stock, item.StringId) });
            }
        }
        private void CreateQuest(Shipment trip)
        {
            // The origin is the trip's depot town, and the quest issuer is that town's first
            // notable, or the owner clan leader when there is none.
            var origin = Place(State.FindDepot(trip.DepotId).TownId);
            var issuer = Place(State.FindDepot(trip.DepotId).TownId).Notables.FirstOrDefault() ?? Place(State.FindDepot(trip.DepotId).TownId).OwnerClan.Leader;
            // QuestId is derived from the trip id. UpdateQuest checks that it is non-null before
            // looking the quest up by ShipmentId.
            trip.QuestId = "ctn_quest_" + trip.Id;
            var quest = new TradeQuest(trip.QuestId, trip.Id, issuer);
            quest.StartQuest();
            if (trip.CityTask) quest.AddLog(T(TaskContractText(trip)), false);
            // The route text starts and ends at the origin, because trips return home.
            quest.SetProgress(trip, "从 " + origin.Name + " 出发。路线：" + string.Join(" → ", trip.Route.Select(PlaceName).ToArray()) + " → " + origin.Name + "。抵达后在城市菜单一键交货采购，余款由商栈托管。\n" + PlayerStopText(trip));
        }
        /// <summary>
        /// Builds the contract summary shown in the quest log: the reward terms, then the caravan
        /// or escort terms, then the reward status.
        /// </summary>
        internal string TaskContractText(Shipment trip)
        {
            if (trip.CityEscort != null)
                return CityEscortText(trip) + "\n" + TaskPresentation.Reward(trip);
            var text = TaskPresentation.Reward(trip);
            // Per-stop reward percentages appear only for city tasks on reward version 5 or later.
            if (trip.CityTask && trip.RewardVersion >= 5)
                text += "\n站点比例：" + string.Join("；", trip.StopRewards.Select(s => PlaceName(s.TownId) + " " + TaskRewards.Rate(trip, s.TownId) + "%").ToArray());
            if (trip.Charter != null)
            {
                var charter = trip.Charter;
                // Version 2 charters carry no deposit; older ones show the deposit and how losses
                // reduce it.
                text += "\n商队：出发 " + charter.InitialPeople + " 人 · 损失 " + charter.LostPeople + " 人" + (charter.Version == 2 ? "\n本次委托无押金，运营开支由商栈承担。" : "\n旧合同押金 " + charter.Deposit.ToString("N0") + " 第纳尔；按人员损失比例扣除，伤员不扣，补员不抵销已记损失。");
                if (charter.HandedBack) text += "\n押金扣除 " + charter.LossDue + " · 应退 " + charter.RefundDue + " · 已退 " + charter.RefundPaid;
            }
            else if (trip.TaskEscort != null)
            {
                var escort = trip.TaskEscort;
                text += "\n旧借兵合同：押金 " + escort.Deposit + "；每损失1人扣40，伤员归还不扣；借用护卫免玩家工资。";
                // After the escort has returned, the settlement figures are shown; while it is
                // out, active and issued counts are shown instead.
                text += escort.ReturnedToDepot ? "\n押金扣除 " + escort.LossDue + " · 应退 " + escort.RefundDue + " · 已退 " + escort.RefundPaid : "\n借用护卫在队 " + escort.ActiveCount + "/" + escort.Issued;
            }
            // Settled trips show amounts due and paid; unsettled ones show what has been earned so
            // far.
            if (trip.CityTask)
                text += trip.RewardSettled ? "\n任务报酬：应计 " + trip.RewardDue.ToString("N0") + " · 实付 " + trip.RewardPaid.ToString("N0") + " 第纳尔" : "\n已赚待结：" + TaskRewards.Earned(trip).ToString("N0") + " 第纳尔";
            if (trip.CityTask && trip.RewardVersion >= 4 && trip.RewardCarryover > 0L) text += "（含此前已赚 " + trip.RewardCarryover.ToString("N0") + "）";
            return text;
        }
        public void UpdateQuest(Shipment trip, string message)
        {
            // The task marker is refreshed for every player-led trip, even one that has no quest.
            if (trip.PlayerLed) RefreshPlayerTaskMarker(trip);
            if (!trip.PlayerLed || trip.QuestId == null) return;
            // Only an ongoing quest is updated, so messages sent after completion are dropped.
            var quest = Campaign.Current.QuestManager.Quests.OfType<TradeQuest>().FirstOrDefault(q => q.ShipmentId == trip.Id && q.IsOngoing);
            if (quest != null) quest.SetProgress(trip, message);
        }
        private void FinishQuest(Shipment trip, bool success)
        {
            if (!trip.PlayerLed) return;
            // The marker is cleared before the quest lookup, so it is removed even when no ongoing
            // quest is found.
            RefreshPlayerTaskMarker(null);
            var quest = Campaign.Current.QuestManager.Quests.OfType<TradeQuest>().FirstOrDefault(q => q.ShipmentId == trip.Id && q.IsOngoing);
            if (quest == null) return;
            if (success) quest.CompleteQuestWithSuccess(); else quest.CompleteQuestWithFail(T("商队货物遗失，订单结束。"));
        }
        internal double RouteDistance(Settlement from, Settlement to)
        {
            return RouteDistance(from, to, MobileParty.NavigationType.Default);
        }
        /// <summary>
        /// Returns infinity for a missing endpoint and zero for the same settlement. Other results
        /// come from the distance model and are cached per (from, to, navigation).
        /// </summary>
        internal double RouteDistance(Settlement from, Settlement to, MobileParty.NavigationType navigation)
        {
            if (from == null || to == null) return double.PositiveInfinity;
            if (from == to) return 0d;
            var model = Campaign.Current.Models.MapDistanceModel;
            // A new distance model instance invalidates every cached distance.
            if (!ReferenceEquals(_distanceModel, model))
            {
                _routeDistances.Clear();
                _distanceModel = model;
            }
            var key = Tuple.Create(from, to, navigation);
            double cached;
            // The cache lookup uses the current Hour and a window of 24.
            if (_routeDistances.TryGet(key, Hour, 24d, out cached)) return cached;
            using (_performance.Measure("settlement-path"))
            {
                var value = model.GetDistance(from, to, false, false, navigation);
                // NaN, infinite, non-positive or near-float-max results become infinity. Infinity
                // is cached too, so an unreachable pair is not requeried on every call.
                var distance = !(float.IsNaN(value) || float.IsInfinity(value) || value <= 0f || value >= 1.7014118E+38f) ? value : double.PositiveInfinity;
                _routeDistances.Put(key, distance, Hour);
                return distance;
            }
        }
        /// <summary>
        /// Sea depots always use all navigation types, and land depots use only the default type.
        /// Other depots try the default type first and fall back to all types when it finds no
        /// path.
        /// </summary>
        private double DepotDistance(Depot depot, Settlement from, Settlement to)
        {
            if (depot.Transport == "海运") return RouteDistance(from, to, MobileParty.NavigationType.All);
            var direct = RouteDistance(from, to);
            return depot.Transport != "陆路" && double.IsInfinity(direct) ? RouteDistance(from, to, MobileParty.NavigationType.All) : direct;
        }
        /// <summary>
        /// Walks the main town list from the depot town and may insert one village before each
        /// town. A candidate village must make the detour no longer than 1.2 times the direct leg;
        /// among those, the shortest detour wins.
        /// </summary>
        internal List<string> WithVillageVisits(Depot depot, List<string> main)
        {
            var result = new List<string>();
            var current = Place(depot.TownId);
            foreach (var id in main)
            {
                var next = Place(id);
                // Non-towns and the depot's own town are dropped from the route.
                if (next == null || !next.IsTown || id == depot.TownId) continue;
                double direct = DepotDistance(depot, current, next);
                // For example, with a direct leg of 100, legs of 50 and 65 (total 115) qualify,
                // but 70 and 60 (total 130) do not. If the direct leg is infinite, no village is
                // added.
                var best = Settlement.All.Where(v => v.IsVillage && !result.Contains(v.StringId) && IsAllowed(v, null, Place(depot.TownId))).Select(v => new { Place = v, ToVillage = DepotDistance(depot, current, v), ToNext = DepotDistance(depot, v, next) }).Where(v => direct < double.PositiveInfinity && v.ToVillage + v.ToNext <= direct * 1.2 && v.ToVillage > 0 && v.ToNext > 0).OrderBy(v => v.ToVillage + v.ToNext).FirstOrDefault();
                if (best != null) result.Add(best.Place.StringId);
                result.Add(id);
                // The next leg starts from this town, not from the village.
                current = next;
            }
            return result;
        }
        public void OpenModSettings()
        {
            var settings = ModConfiguration.Store.Current;
            // Builds one row per catalog option, with its current value and hint, then adds the
            // status and reset rows.
            var elements = SettingsCatalog.Options.Select(option => Row(option, option.Name + "：" + option.Display(settings), option.Group + " · " + option.Hint)).ToList();
            elements.Add(Row("status", "运行状态与管理工具"));
            elements.Add(Row("defaults", "恢复默认设置", "保留库存、商队、路线和账本"));
            var status = _faulted ? "异常暂停；可调整设置或导出诊断。" : !Config.Enabled ? "已停用；现有订单返城清算。" : "运行中";
            Choose("城市商路 · 模组管理", status + "\n设置适用于本机所有战役。商栈经营规则在各城单独管理。", elements, delegate(object value)
            {
                var option = value as SettingOption;
                // The selection value is either a SettingOption or a string key; the reset
                // confirmation returns to this menu when cancelled.
                if (option != null) EditModSetting(option); else if ((string)value == "status") OpenManagementStatus();
                else if ((string)value == "defaults") InformationManager.ShowInquiry(new InquiryData("恢复默认设置", "将贸易参数恢复为默认值。库存、资金、路线、在途订单和交易账目继续保留。", true, true, "恢复", "取消", delegate { SettingsUiAction(delegate { SaveModSettings(new Settings()); }); }, OpenModSettings), true, false);
            }, null, true);
        }
        /// <summary>
        /// Chooses the editor by option: fixed percent choices, demand tiers, an on/off toggle, or
        /// validated integer text. Each edit saves through SaveModSettings and returns to
        /// OpenModSettings.
        /// </summary>
        private void EditModSetting(SettingOption option)
        {
            var settings = ModConfiguration.Store.Current;
            if (option.Id == "NationalEscortTolerancePercent")
                Choose(option.Name, option.Hint, new[] { 30, 40, 50, 60, 70, 80 }.Select(v => Row(v, v + "%")), delegate(object value) { var next = ModConfiguration.Store.Current; option.Write(next, (int)value); SaveModSettings(next); }, OpenModSettings, true);
            else if (option.Id == "ProsperityDemandPercent")
                Choose(option.Name, "选择全城每日需求档位；在途任务保留原货单。", ProductDemandRules.Tiers.Select(v => Row(v, v + "%")), delegate(object value)
                {
                    var next = ModConfiguration.Store.Current;
                    // Tiers are stored multiplied by 100; for example, choosing 50 writes 5000.
                    option.Write(next, (int)value * 100);
                    SaveModSettings(next);
                    Notice("需求档位已设为" + value + "%；需求刷新与新订单生效。");
                }, OpenModSettings, true);
            else if (option.Toggle)
                Choose(option.Name, option.Hint, new[] { Row(1, "开启"), Row(0, "关闭") }, delegate(object value) { var next = ModConfiguration.Store.Current; option.Write(next, (int)value); SaveModSettings(next); }, OpenModSettings, true);
            else
            {
                Func<string, Tuple<bool, string>> validate = text =>
                {
                    int parsed;
                    // Accepts only invariant-culture integers within the option's Min..Max range,
                    // inclusive.
                    bool ok = int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out parsed) && parsed >= option.Min && parsed <= option.Max;
                    return Tuple.Create(ok, ok ? "" : "请输入 " + option.Min + " 到 " + option.Max + " 之间的整数。");
                };
                InformationManager.ShowTextInquiry(new TextInquiryData(option.Name + "（" + option.Unit + "）", option.Hint, true, true, "保存", "取消", delegate(string text)
                {
                    SettingsUiAction(delegate
                    {
                        // The input is validated again inside the action. On failure the user is
                        // alerted and returned to this editor with nothing saved.
                        if (!validate(text).Item1) { Alert("数值无效", validate(text).Item2, () => EditModSetting(option), "关闭"); return; }
                        var next = ModConfiguration.Store.Current;
                        option.Write(next, int.Parse(text, System.Globalization.CultureInfo.InvariantCulture));
                        SaveModSettings(next);
                    });
                }, OpenModSettings, false, validate, "", option.Read(settings).ToString(System.Globalization.CultureInfo.InvariantCulture)), true, false);
            }
        }
    }
}
