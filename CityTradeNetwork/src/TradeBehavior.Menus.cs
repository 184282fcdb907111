/*
 * Adds the mod's town, village and encounter menu options and builds the popup-based fallback
 * screens for a town depot. RegisterMenus attaches options whose condition lambdas decide
 * visibility from session readiness, the current settlement and the single open player-led
 * shipment, and whose consequences lead into depot, escort and trade flows. Choose, Row, Alert and
 * Confirm wrap the game's inquiry popups, and each sub-screen passes a back action that returns to
 * OpenDepot or the parent screen. Permission checks compare the depot town's owner clan with the
 * player clan and the party's current settlement before showing management, ledger or fund
 * actions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Inventory;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.CampaignSystem.SceneInformationPopupTypes;
using TaleWorlds.ObjectSystem;

namespace CityTradeNetwork
{
    public sealed partial class TradeBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Each option's condition lambda sets the Trade leave-type icon and returns its visibility
        /// test; the final integer is the option's position in the menu.
        /// </summary>
        private void RegisterMenus(CampaignGameStarter starter)
        {
            RegisterCharterDialogs(starter);
            RegisterNationalEscortDialogs(starter);
            starter.AddGameMenuOption("town", "ctn_city_reputation", "城市信誉与护送资格", args => { args.optionLeaveType = GameMenuOption.LeaveType.Trade; return SessionReady; }, args => ShowCityReputation(), false, 2);
            starter.AddGameMenuOption("town", "ctn_national_escort", "国家物流护送合同", args => { args.optionLeaveType = GameMenuOption.LeaveType.Trade; return SessionReady; }, args => OpenCurrentNationalEscort(), false, 6);
            starter.AddGameMenuOption("join_encounter", "ctn_defend_charter", "帮助受托商队参战（护送防卫）", args => { args.optionLeaveType = GameMenuOption.LeaveType.Trade; return CanOfferCharterDefense(); }, args => QueueCharterDefense(), false, 0);
            starter.AddGameMenuOption("town", "ctn_open", "城市客栈（贸易与商栈）", args => { args.optionLeaveType = GameMenuOption.LeaveType.Trade; return true; }, args => OpenFlatTrade(Settlement.CurrentSettlement), false, 3);
            starter.AddGameMenuOption("town", "ctn_settings", "城市商路：模组管理", args => { args.optionLeaveType = GameMenuOption.LeaveType.Trade; return true; }, args => OpenModSettings(), false, 4);
            // The null check on the current settlement comes before GetDepot, so the depot lookup
            // never receives a null town while the menu is being evaluated.
            starter.AddGameMenuOption("town", "ctn_guard_return", "归还已结束任务的商栈护卫 / 结清押金", args => { args.optionLeaveType = GameMenuOption.LeaveType.Trade; return SessionReady && Settlement.CurrentSettlement != null && CanReturnClosedTaskEscort(GetDepot(Settlement.CurrentSettlement, true)); }, args => SettingsUiAction(() => ReturnClosedTaskEscort(GetDepot(Settlement.CurrentSettlement, true))), false, 6);
            starter.AddGameMenuOption("village", "ctn_settings", "城市商路：模组管理", args => { args.optionLeaveType = GameMenuOption.LeaveType.Trade; return true; }, args => OpenModSettings(), false, 4);
            // In villages the option shows whenever any player-led shipment is open, whichever
            // village it is.
            starter.AddGameMenuOption("village", "ctn_trade_order", "执行商栈贸易订单", args => { args.optionLeaveType = GameMenuOption.LeaveType.Trade; return ActivePlayerTrip() != null; }, args => PlayerTrade(), false, 3);
            // In towns the option shows only when this town is the trip's next stop: if NextStop
            // returns "town_A" and the player stands in town_A, it shows; in any other town it
            // stays hidden.
            starter.AddGameMenuOption("town", "ctn_trade_order", "一键完成本站交货采购 / 返城交付", args => { args.optionLeaveType = GameMenuOption.LeaveType.Trade; var s = ActivePlayerTrip(); return s != null && Settlement.CurrentSettlement != null && NextStop(s) == Settlement.CurrentSettlement.StringId; }, args => PlayerTrade(), false, 5);
        }
        /// <summary>
        /// Returns the first open shipment flagged PlayerLed; StartPlayer and the "self" rows use a
        /// non-null result to block a second player trip.
        /// </summary>
        private Shipment ActivePlayerTrip() { return State.Shipments.FirstOrDefault(s => !s.Closed && s.PlayerLed); }
        /// <summary>
        /// With no rows, the title and text are shown in an Alert with "暂无记录" appended, and back
        /// becomes its close action. Otherwise exactly one row must be picked; management picks run
        /// through SettingsUiAction, others through Safe labelled "UI", and cancel calls back when
        /// one was given.
        /// </summary>
        public void Choose(string title, string description, IEnumerable<InquiryElement> elements, Action<object> chosen, Action back = null, bool management = false)
        {
            var rows = elements.ToList();
            if (rows.Count == 0) { Alert(title, description + "\n暂无记录。", back); return; }
            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(title, description, rows, true, 1, 1, "查看 / 确认", "返回", selected =>
            {
                if (selected.Count > 0)
                {
                    if (management) SettingsUiAction(() => chosen(selected[0].Identifier)); else Safe("UI", () => chosen(selected[0].Identifier));
                }
            }, unused => { if (back != null) back(); }, "", true), true);
        }
        /// <summary>
        /// The id object comes back as the row's Identifier, and callers cast it back to the type
        /// they stored: bool, string, MobileParty, Shipment or Hero.
        /// </summary>
        private InquiryElement Row(object id, string title, string hint = "", bool enabled = true) { return new InquiryElement(id, title, null, enabled, hint); }
        public void Alert(string title, string text, Action back = null, string confirmText = "关闭") { InformationManager.ShowInquiry(new InquiryData(title, text, true, false, confirmText, "", back, null), true); }
        /// <summary>
        /// The confirmed action runs inside Safe labelled with the popup title; cancel does
        /// nothing.
        /// </summary>
        private void Confirm(string title, string text, Action action) { InformationManager.ShowInquiry(new InquiryData(title, text, true, true, "确认", "取消", () => Safe(title, action), null), true); }
        public void OpenTown(Settlement town, bool legacy = false) { if (town == null || !town.IsTown) return; OpenDepot(GetDepot(town, true), legacy); }
        /// <summary>
        /// Requires a purchased depot whose town belongs to the player clan and passes IsAllowed
        /// for the main party; it does not require the player to be in that town, which OpenDepot
        /// checks separately.
        /// </summary>
        public bool CanManage(Depot depot) { var town = depot == null ? null : Place(depot.TownId); return depot != null && depot.IsPurchased && town != null && town.OwnerClan == Clan.PlayerClan && IsAllowed(town, MobileParty.MainParty, town); }

        public bool CanViewQuarterLedger(Depot depot)
        {
            var town = depot == null ? null : Place(depot.TownId);
            // 账本属于所有者管理信息；外部玩家的公开订单不能借显示项变相读取财务。
            return town != null && town.IsTown && Clan.PlayerClan != null && town.OwnerClan == Clan.PlayerClan;
        }

        internal void ExportCityLedger(Depot depot, IEnumerable<LedgerEntry> entries, string filename)
        {
            // The owner check runs before any filtering, and only entries whose DepotId matches
            // this depot are written, even if the caller passes every ledger entry.
            if (!CanViewQuarterLedger(depot)) throw new InvalidOperationException("只能导出玩家家族所属城市的季度账本。");
            ExportEntries(entries.Where(e => e.DepotId == depot.Id).ToList(), filename);
        }
        internal bool CanRecoverDepotFunds(Depot depot)
        {
            var town = depot == null ? null : Place(depot.TownId);
            // Recovery needs no fault flag, a purchased depot with positive PlayerFunds, and the
            // main party standing in the depot's own town.
            return !_faulted && depot != null && depot.IsPurchased && depot.PlayerFunds > 0 && town != null && Settlement.CurrentSettlement == town && IsAllowed(town, MobileParty.MainParty, town);
        }
        public void OpenDepot(Depot depot, bool legacy = false)
        {
            // The dashboard screen is tried first unless legacy is set; when it reports that it
            // opened, the popup menus below are skipped.
            if (!legacy && TradeDashboardScreen.Open(this, depot, "商队")) return;
            // An unpurchased, non-unified depot only offers a purchase; the buy row is disabled
            // when CanPurchaseDepot fails. After buying, OpenDepot reopens without legacy, so the
            // dashboard may take over.
            if (!depot.IsPurchased && !depot.Unified)
            {
                Choose("购置私人商栈", "每城一次，购置费 " + Config.PrivateDepotPurchaseCost + " 第纳尔支付给城镇，经营资金另行投入。", new[] { Row("buy", "购买并启用", "需亲自到达本城", CanPurchaseDepot(depot)) }, id => Confirm("确认购置", "支付 " + Config.PrivateDepotPurchaseCost + " 第纳尔？", () => SettingsUiAction(() => { PurchaseDepot(depot); OpenDepot(depot); })), null);
                return;
            }
            // Needs are refreshed before the rows are built. Management rows also require the
            // player to stand in the depot's town, not just to own it.
            RefreshNeeds(depot); var town = Place(depot.TownId); bool manage = CanManage(depot) && Settlement.CurrentSettlement == town;
            var rows = new List<InquiryElement> { Row("stock", "仓库与采购需求"), Row("routes", "商路与运行路线"), Row("trips", "本商栈商队名册") };
            if (CanViewQuarterLedger(depot)) rows.Add(Row("ledger", "季度账本"));
            // Visitors to a public depot can take an order through the same "self" id as owners;
            // StartPlayer decides which contract applies. The row is disabled while a player trip
            // is open.
            if (!manage && depot.IsPublic) rows.Add(Row("self", "承接本城订单，亲自带队", "不需要拥有本城或工坊", ActivePlayerTrip() == null));
            if (manage)
            {
                rows.Add(Row("fund", "存入 / 提取经营资金")); rows.Add(Row("config", "经营规则与采购目标")); rows.Add(Row("cargo", "个人货物存取")); rows.Add(Row("self", "我亲自带队（生成贸易任务）", "货物占用玩家队伍运力", ActivePlayerTrip() == null)); rows.Add(Row("assign", "委派已有商队 / 同伴")); rows.Add(Row("create", "招募商队（同伴或雇用商人）"));
            }
            // Cash and stock cost appear whenever CanManage holds, even away from the town;
            // otherwise the summary is labelled as public data.
            var summary = "库存 " + Inventory.Units(depot.Stock) + " 件 · " + depot.Policy + " / " + depot.Mode + "\n已结算 " + depot.TotalTrips + " 趟" + (CanManage(depot) ? " · 资金 " + depot.Cash + " · 库存成本 " + Inventory.Value(depot.Stock) : " · 外城公开资料") + "\n" + CityReputationLine(town) + "\n" + (_faulted ? "异常暂停，请保留日志。" : "销售收入与利润分别核算；在途货物单独记录。");
            // Each row id routes to its sub-screen; an id with no matching case does nothing.
            Choose(town.Name + " · 城市客栈", summary, rows, value => { switch (value as string) { case "stock": OpenStock(depot); break; case "routes": OpenRoute(depot); break; case "trips": OpenTrips(depot); break; case "ledger": OpenQuarters(depot); break; case "world": OpenWorld(); break; case "fund": OpenFunds(depot); break; case "config": OpenRules(depot); break; case "cargo": OpenCargo(depot); break; case "self": StartPlayer(depot); break; case "assign": AssignExisting(depot); break; case "create": CreateCaravanMenu(depot); break; } });
        }
        private void OpenStock(Depot depot)
        {
            var town = Place(depot.TownId); var manage = CanManage(depot);
            // Only a manager sees individual stock lines, given ids "s" plus their index; visitors
            // see just the purchase needs.
            var rows = manage ? depot.Stock.Select((s, i) => Row("s" + i, ItemName(s.ItemId) + " ×" + s.Quantity + " · 成本 " + s.Basis, "来源：" + s.Source)).ToList() : new List<InquiryElement>();
            // The market count falls back to 0 when the item id cannot be resolved; managers also
            // see the amount already reserved by shipments in transit.
            foreach (var need in depot.Needs) { var item = Item(need.ItemId); int market = item == null ? 0 : town.ItemRoster.GetItemNumber(item); rows.Add(Row("n" + need.ItemId, "采购：" + ItemName(need.ItemId) + " · " + need.Purpose, manage ? "目标 " + need.Target + "；市场 " + market + "；商栈 " + Inventory.Count(depot.Stock, need.ItemId) + "；在途预留 " + Accounting.Outstanding(State.Shipments, depot.Id, need.ItemId) : "公开采购需求")); }
            // Picking any row just reopens this screen, so the list stays read-only.
            Choose("仓库与需求", "在途订单已预留需求，避免多支商队重复采购。", rows, id => OpenStock(depot), () => OpenDepot(depot));
        }
        private void OpenFunds(Depot depot)
        {
            // The row ids are the booleans true for deposit and false for withdrawal, cast back
            // when passed to EditFunds.
            Choose("商栈资金", "玩家金币 " + Hero.MainHero.Gold + "；商栈余额 " + depot.Cash, new[] { Row(true, "自定义投入金额"), Row(false, "自定义取用金额") }, id => EditFunds(depot, (bool)id), () => OpenDepot(depot));
        }
        private void EditFunds(Depot depot, bool deposit)
        {
            // Validation reuses DepotFinance.ParseAmount and shows an InvalidOperationException
            // message as the inline error; other exception types are not caught here.
            Func<string, Tuple<bool, string>> validate = text => { try { DepotFinance.ParseAmount(text); return Tuple.Create(true, ""); } catch (InvalidOperationException error) { return Tuple.Create(false, error.Message); } };
            // The raw text goes to TransferDepotFunds, then the funds screen reopens with updated
            // balances; both confirm and cancel return to it.
            InformationManager.ShowTextInquiry(new TextInquiryData(deposit ? "投入金额" : "取用金额", "请输入整数第纳尔；玩家金币 " + Hero.MainHero.Gold + "，商栈余额 " + depot.Cash, true, true, "确认", "取消", text => SettingsUiAction(() => { TransferDepotFunds(depot, text, deposit); OpenFunds(depot); }), () => OpenFunds(depot), false, validate, "", "1000"), true);
        }
        private void StartPlayer(Depot depot)
        {
            if (ActivePlayerTrip() != null)
            {
                Alert("不能重复接单", "请先完成当前贸易订单。");
                return;
            }
            // Owners skip the contract choice and always start a "保供采购" charter.
            if (CanManage(depot))
            { Confirm("受托统领商队 · 无押金", CharterOfferText(depot), () => OpenTrip(StartCharter(depot, "保供采购"))); return; }
            // Visitors choose a contract kind, and the row's string id is passed unchanged to
            // StartCharter.
            Choose("选择护送合同", CharterOfferText(depot), new[] { Row("保供采购", "保供采购"), Row("盈利贸易", "盈利贸易") }, kind => Confirm("签订无押金护送合同", CharterOfferText(depot), () => OpenTrip(StartCharter(depot, (string)kind))), () => OpenDepot(depot));
        }
        private void AssignExisting(Depot depot)
        {
            var home = Place(depot.TownId);
            // Eligible caravans are active, owned by the main hero, currently in the depot's town,
            // and not already claimed by OwnsParty.
            var eligible = MobileParty.AllCaravanParties.Where(p => p.IsActive && p.Owner == Hero.MainHero && p.CurrentSettlement == home && !OwnsParty(p)).ToList();
            Choose("委派已有商队", "只列出当前在本城、属于玩家且没有订单的商队。", eligible.Select(p => Row(p, p.Name.ToString())), id => DispatchFromUi(depot, (MobileParty)id, false), () => OpenDepot(depot));
        }
        private void CreateCaravanMenu(Depot depot)
        {
            // Only living, free companions travelling in the main party can lead; the "hired" row
            // makes the leader null through the "as Hero" cast.
            var rows = Clan.PlayerClan.Companions.Where(h => h.IsAlive && !h.IsPrisoner && h.PartyBelongedTo == MobileParty.MainParty).Select(h => Row(h, "同伴首领：" + h.Name)).ToList();
            rows.Add(Row("hired", "雇用当地商人首领（原版商队人员）"));
            Choose("招募商队", "15,000 第纳尔：10,000 招募费交给城镇，5,000 进入商队工资与口粮资金。订单货款另从商栈拨付。", rows, value =>
            {
                Confirm("确认招募", "扣除玩家 15,000，使用本城文化的原版商队与护卫。", () =>
                {
                    // Gold is checked when the player confirms, not when the menu opens.
                    if (Hero.MainHero.Gold < 15000) { Alert("资金不足", "需要 15,000 第纳尔。"); return; }
                    var town = Place(depot.TownId);
                    // Only templates without ship hulls are used, and the first such template
                    // builds the party.
                    var landTemplates = town.Culture.CaravanPartyTemplates.Where(t => t.ShipHulls.Count == 0).ToList();
                    if (!landTemplates.Any()) { Alert("无法招募", "本城没有陆上商队模板。"); return; }
                    var leader = value as Hero; string reason;
                    // Dispatch readiness is checked before the party is created or any gold moves,
                    // so a failure changes nothing.
                    if (!CanDispatch(depot, MobileParty.MainParty, out reason)) { Alert("先准备订单", reason); return; }
                    var party = CaravanPartyComponent.CreateCaravanParty(Hero.MainHero, town, landTemplates[0], false, leader, new ItemRoster(), false);
                    // 15,000 is split as 10,000 to the town's gold and 5,000 as the caravan's
                    // trade gold.
                    party.PartyTradeGold = 5000; Hero.MainHero.ChangeHeroGold(-15000); town.Town.ChangeGold(10000);
                    // A companion leader is removed from the main party roster so the hero is not
                    // counted in both parties.
                    if (leader != null && MobileParty.MainParty.MemberRoster.GetTroopCount(leader.CharacterObject) > 0) MobileParty.MainParty.MemberRoster.AddToCounts(leader.CharacterObject, -1);
                    // The new trip is flagged NeedsDispatch and the 10,000 town fee is recorded
                    // against the depot.
                    IndexWorld(); var trip = LoadTrip(depot, party, false, true, false, false); trip.NeedsDispatch = true; Record(depot, trip, town, null, "建队费用", 0, 0, 10000, 10000, -10000, "玩家支付；另有 5000 进入商队自有资金"); OpenTrip(trip);
                });
            }, () => OpenDepot(depot));
        }
        private void PlayerTrade()
        {
            Shipment trip = ActivePlayerTrip();
            Settlement town = Settlement.CurrentSettlement;
            // Without an open player trip or a current settlement, nothing happens.
            if (trip == null || town == null) return;
            // An InvalidOperationException from the station step is shown as an alert; other
            // exceptions are not caught here.
            try { ExecutePlayerStation(trip); }
            catch (InvalidOperationException error) { Alert("本站交易未完成", error.Message); }
        }
        private void OpenTrips(Depot depot)
        {
            // Open shipments are listed first, because false sorts before true, then newest by
            // start hour, capped at 80 rows.
            Choose("商队名册", "点击查看路线、货物和运行进度。", State.Shipments.Where(s => s.DepotId == depot.Id).OrderBy(s => s.Closed).ThenByDescending(s => s.StartHour).Take(80).Select(s => Row(s, s.LeaderName + " · " + s.Status, "下一站：" + PlaceName(NextStop(s)))), id => OpenTrip((Shipment)id), () => OpenDepot(depot));
        }
    }
}
