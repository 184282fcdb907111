/*
 * Builds the city-depot view of the trade dashboard: header texts, tab buttons, tool buttons and a
 * paged, searchable row list for one depot, while domain work is delegated to the behavior held in
 * _b. Refresh is the central pass. It re-indexes the world, clears every bound list, runs the
 * builder for the active tab (and trips sub-view), pages the collected rows into Rows, fills the
 * detail pane for the selected key and raises change notifications. Builders add rows through Add,
 * which applies the search filter and attaches a select action. The Execute handlers mostly change
 * shared fields such as _page, _selectedKey, _tripView and _flash and set _dirty, so their effect
 * appears when RefreshAfterAction next runs Refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Library;

namespace CityTradeNetwork
{
    /// <summary>City depot dashboard. Domain changes remain in TradeBehavior, and this type owns UI state, page rendering and input dispatch.</summary>
    public sealed partial class TradeDashboardVM : ViewModel
    {
        /// <summary>
        /// _flash is a feedback message shown in place of the default Feedback text. Refresh does
        /// not clear it; tab switches, SelectDepot and actions overwrite it. _tripView picks the
        /// sub-view of the trips tab ("orders", "recruit", "assign", "native", "fleet", "handoff",
        /// "route"). Both amounts stay as raw text and are handed to TransferDepotFunds unparsed.
        /// </summary>
        private string _query = "", _flash = "", _tripView = "orders", _depositAmount = "1000", _withdrawAmount = "1000";
        /// <summary>
        /// Every row that passed the search filter for the current tab; Rows only ever receives one
        /// page slice of it, and paging and selection lookups both read from here.
        /// </summary>
        private readonly List<TradeDashboardRowVM> _allRows = new List<TradeDashboardRowVM>();
        private string _mixedDirection = "供货";
        private readonly Dictionary<string, bool> _mixedChecked = new Dictionary<string, bool>();
        private string _nationalInput1 = "80", _nationalInput2 = "100";

        [DataSourceProperty]
        public bool IsFinanceVisible { get { return _national == null && ActiveTab == "库存与订单" && _depot.IsPurchased; } }
        [DataSourceProperty]
        public bool CanTransferFunds { get { return Manage; } }
        [DataSourceProperty]
        public bool CanWithdrawFunds { get { return Manage || _b.CanRecoverDepotFunds(_depot); } }
        /// <summary>
        /// Management needs three things at once: the dashboard is not faulted, the behavior grants
        /// management, and the player's current settlement is the same object as the depot's town
        /// settlement.
        /// </summary>
        private bool Manage { get { return !_b.DashboardFaulted && _b.CanManage(_depot) && Settlement.CurrentSettlement == _b.Place(_depot.TownId); } }
        /// <summary>
        /// Private figures (player funds, stock units) are revealed purely on purchase state,
        /// independent of being in town.
        /// </summary>
        private bool ReadPrivate { get { return _depot.IsPurchased; } }
        private bool CanReadLedger { get { return _b.CanViewQuarterLedger(_depot); } }

        public TradeDashboardVM(TradeBehavior behavior, Depot depot, string tab, Action close)
        {
            // The quarter is captured once here; the ledger summary in Refresh reads
            // TradeBehavior.Quarter live instead.
            _b = behavior; _depot = depot; _close = close; _quarter = TradeBehavior.Quarter;
            ActiveTab = NormalizeTab(tab);
            // All bound lists must exist before the first Refresh, since Refresh clears each of
            // them unconditionally.
            Cities = new MBBindingList<TradeDashboardButtonVM>(); Tabs = new MBBindingList<TradeDashboardButtonVM>(); NationalStages = new MBBindingList<TradeDashboardButtonVM>(); Tools = new MBBindingList<TradeDashboardButtonVM>(); Rows = new MBBindingList<TradeDashboardRowVM>(); DetailTools = new MBBindingList<TradeDashboardButtonVM>();
            Refresh();
        }
        /// <summary>Switches the existing screen to another depot without creating a UI stack.</summary>
        public void SelectDepot(Depot depot, string tab) { _national = null; _depot = depot; ActiveTab = NormalizeTab(tab); _selectedKey = null; _page = 0; _catalog = false; _tripView = "orders"; _showTaskDetails = false; _handoff = null; _purchaseConfirm = false; Search = ""; _flash = ""; _dirty = true; DepositAmount = "1000"; WithdrawAmount = "1000"; }
        
        /// <summary>Applies a refresh requested while a UI interaction retained the observable list.</summary>
        public void RefreshAfterAction()
        {
            // Skips work when no action flagged a change; the flag is cleared before Refresh so a
            // change raised during the rebuild is not lost.
            if (!_dirty) { return; }
            _dirty = false;
            Refresh();
        }
        private bool Matches(string text)
        {
            // Empty or whitespace search matches everything; otherwise a trimmed, culture-aware,
            // case-insensitive substring test, with null text treated as empty. Search "  iron "
            // matches "Iron tools".
            return string.IsNullOrWhiteSpace(Search) ||
                   (text ?? "").IndexOf(Search.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0;
        }
        /// <summary>
        /// Each place id is turned into a display name before joining, so ids of ["a","b"] become
        /// "NameA → NameB".
        /// </summary>
        private string RouteText(IEnumerable<string> route) { return string.Join(" → ", route.Select(_b.PlaceName).ToArray()); }
        private static string Number(long n) { return n.ToString("N0"); }
        /// <summary>
        /// Quarter index to label: q = 9 gives year 9/4 = 2 and season index 9%4 = 1, i.e. "2 年
        /// 夏季".
        /// </summary>
        private string QuarterName(int q) { return (q / 4) + " 年 " + new[] { "春", "夏", "秋", "冬" }[q % 4] + "季"; }
        private void Add(string key, string name, string summary, string value, string detail, string primaryLabel = "", Action first = null, string secondaryLabel = "", Action second = null, string thirdLabel = "", Action third = null)
        {
            // Only name, summary and detail are searched; the value column is not, so a match on a
            // price alone hides the row.
            if (!Matches(name + " " + summary + " " + detail)) { return; }
            // Clicking the row only records the key and a message; the detail pane follows on the
            // next Refresh. The selected flag reflects _selectedKey at build time.
            _allRows.Add(new TradeDashboardRowVM(key, name, summary, value, detail, Act(() => { _selectedKey = key; _showTaskDetails = false; _flash = "已选择：" + name + "；详情在列表下方。"; }), primaryLabel, first, secondaryLabel, second, thirdLabel, third, _selectedKey == key));
        }
        public void Refresh()
        {
            // World indexing runs before anything is read, and every list is emptied so builders
            // start from nothing.
            _b.IndexWorld(); Cities.Clear(); Tabs.Clear(); Tools.Clear(); DetailTools.Clear(); Rows.Clear(); _allRows.Clear();
            // National mode renders through its own path and skips all city header work below.
            if (_national != null) { RefreshNational(); return; } OnPropertyChanged("IsReportVisible"); OnPropertyChanged("IsNationalFormVisible");
            Settlement place = _b.Place(_depot.TownId);
            // A stale ledger tab (for example after switching to a city the player's clan does not
            // hold) falls back to the overview and closes the report.
            if (ActiveTab == "季度账本" && !CanReadLedger) { ActiveTab = "总览"; _reportOpen = false; _flash = "季度账本仅向玩家家族所属城市开放。"; }
            // The workshop list is computed here but only used in the detail pane when no row is
            // selected.
            Title = "城市客栈"; HeaderKicker = "本地商栈 · 城市经营"; ReputationText = place == null ? "" : _b.CityReputationLine(place); string workshops = place == null ? "" : string.Join("、", place.Town.Workshops.Where(w => w.WorkshopType != null).Select(w => w.Name.ToString()).ToArray()); Subtitle = _b.PlaceName(_depot.TownId) + (_b.CanManage(_depot) ? " · 城市商栈（玩家经营）" : " · 城市商栈（城市经营）");
            PrimaryLabel = "经营资金"; PrimaryValue = Number(_depot.Cash); SecondaryText = "建议周转 " + Number(_b.WorkingCapitalTarget(_depot)) + " · 可取用 " + (ReadPrivate ? Number(_depot.PlayerFunds) : "—"); TertiaryText = ReadPrivate ? "库存 " + Number(Inventory.Units(_depot.Stock)) + " 件" : "库存未公开";
            Balance = "经营资金  " + Number(_depot.Cash) + " · 建议周转 " + Number(_b.WorkingCapitalTarget(_depot)) + " · 可取用 " + (ReadPrivate ? Number(_depot.PlayerFunds) : "—"); Stock = ReadPrivate ? "库存  " + Number(Inventory.Units(_depot.Stock)) + " 件" : "库存  未公开";
            var sh = _b.State.Shipments.Where(s => s.DepotId == _depot.Id && !s.Closed).ToList(); Transit = "在途商队  " + sh.Count + " 支  /  已结算 " + _depot.TotalTrips + " 趟";
            // Realized profit counts only ledger entries of the live current quarter.
            var quarterEntries = _b.DashboardLedger(_depot).Where(e => e.Quarter == TradeBehavior.Quarter).ToList(); Profit = CanReadLedger ? "本季已实现损益  " + Number(Accounting.Realized(quarterEntries)) : "季度账本  需家族持有本城";
            // Priority: pending message first, then fault notice, then a default that depends on
            // management rights.
            Feedback = _flash.Length > 0 ? _flash : _b.DashboardFaulted ? "系统异常暂停，请在设置页导出诊断。" : (Manage ? "本城可管理 · 选择条目查看详情。" : "城市经营中 · 可接受交易任务。");
            StateText = OperationState();
            AccessText = !_depot.IsPurchased ? (_b.PurchaseDepotReason(_depot) ?? "本城属于玩家家族，可以购买经营权；请从左侧确认购置。") : (Manage ? "经营权限：已取得，可在本城管理。" : "需家族持有本城并亲自到达才能管理。旧个人资金可到城取回；可以接受城市交易任务。");
            CityPageText = "本城";
            var tabId = new[]{"总览", "商路与商队", "库存与订单", "季度账本"};
            foreach (var tabItem in tabId)
                if (tabItem != "季度账本" || CanReadLedger) {
                // The tab name is copied into a local so each closure captures its own value;
                // switching resets page, selection, sub-views and search.
                var selected = tabItem; Tabs.Add(new TradeDashboardButtonVM(tabItem, Act(() => { ActiveTab = selected; _page = 0; _selectedKey = null; _showTaskDetails = false; _catalog = false; _tripView = "orders"; Search = ""; _flash = "已切换至「" + selected + "」。"; }), true, ActiveTab == tabItem));}
            ContextText = "";
            if (ActiveTab == "总览") BuildOverview();
            else if (ActiveTab == "商路与商队") {
                // The route view replaces the trips list; every other _tripView value goes through
                // BuildTrips.
                if (_tripView == "route") BuildRoute(); else BuildTrips();
            }
            else if (ActiveTab == "库存与订单") BuildStock();
            else BuildLedger();
            // Clamps the page to existing data: 25 rows with PageSize 10 gives a last page of
            // 24/10 = 2; with 0 rows, (0-1)/10 truncates to 0, so page 0.
            _page = Math.Max(0, Math.Min(_page, Math.Max(0, (_allRows.Count - 1) / PageSize)));
            foreach (var r in _allRows.Skip(_page * PageSize).Take(PageSize)) Rows.Add(r);
            // Page count is a ceiling division; zero rows still show "1 / 1".
            OnPropertyChanged("CanPrevious"); OnPropertyChanged("CanNext"); PageText = (_page + 1) + " / " + Math.Max(1, (_allRows.Count + PageSize - 1) / PageSize) + " 页 · " + _allRows.Count + " 条";
            // The selection is searched across all rows, not just the visible page, so a selected
            // row on another page keeps its details; a key filtered out by search falls back to
            // the default text.
            var sel = _allRows.FirstOrDefault(r => r.Key == _selectedKey); DetailTitle = sel == null ? (_allRows.Count == 0 ? "暂无记录" : "选择一条记录") : sel.Name; DetailText = sel == null ? "关联工坊：" + (workshops.Length == 0 ? "暂无" : workshops) + "\n查看本城商队、需求与账目。" : sel.Detail;
            if (sel != null && ActiveTab == "商路与商队") TripDetails(sel.Key);
            if (sel != null && ActiveTab == "库存与订单") StockDetails(sel.Key);
            if (sel != null && ActiveTab == "总览" && (sel.Key == "active-task" || sel.Key == "task-receipt")) TaskDetailTools(sel.Key);
            // Notifications are raised only after every text is set, so the view reads one
            // consistent state.
            RefreshTaskSummary(); foreach (var n in new[]{"Title","Subtitle","HeaderKicker","ReputationText","PrimaryLabel","PrimaryValue","SecondaryText","TertiaryText","Balance","Stock","Transit","Profit","Feedback","AccessText","StateText","EmptyText","IsContextVisible","ContextText","PageText","CityPageText","DetailTitle","DetailText","IsFinanceVisible","CanTransferFunds","CanWithdrawFunds"}) OnPropertyChanged(n);
        }
        private static string NormalizeTab(string tab)
        {
            // Older tab names are mapped to current ones; anything unknown, including null,
            // becomes the overview.
            if (tab == "库存采购") { return "库存与订单"; }
            if (tab == "商队" || tab == "商路" || tab == "城市情报") { return "商路与商队"; }
            return tab == "总览" || tab == "商路与商队" || tab == "库存与订单" || tab == "季度账本" ? tab : "总览";
        }

        private void BuildOverview()
        {
            ContextText = "本城经营概览";
            // An unbought depot shows the purchase tool and row before the regular overview rows.
            if (!_depot.IsPurchased) { BuildPurchase(); }
            BuildCityTask();
            // The auto-dispatch and daily-operation toggles check Manage again inside the action,
            // because rights can change between rendering and the click.
            Add("consumption:summary", "本城生活消费与补货", "每日需求与实际消耗", "查看补货缺口", _b.ConsumptionSummary(_depot), "查看消费", Act(() => { ActiveTab = "库存与订单"; _consumptionView = true; _page = 0; _selectedKey = null; })); Tool("本城模组管理", () => _b.OpenModSettings()); Tool("国家护送合同", () => _b.OpenCurrentNationalEscort()); if (Clan.PlayerClan != null && Clan.PlayerClan.Kingdom != null) Tool("本国国家商行", () => _b.OpenNationalTrade()); Tool("导出诊断", () => _b.DashboardExport()); Tool("自动经营：" + (_depot.AutoDispatch ? "开启" : "关闭"), () => { if (Manage) { _depot.AutoDispatch = !_depot.AutoDispatch; _flash = "自动派遣已" + (_depot.AutoDispatch ? "开启；满足货款、需求和队伍条件时发车。" : "关闭；已出发商队继续完成当前订单。"); } }, Manage); Tool("日常经营：" + (_depot.Enabled ? "运行" : "暂停"), () => { if (Manage) { _depot.Enabled = !_depot.Enabled; _flash = "本城日常经营已" + (_depot.Enabled ? "恢复。" : "暂停；在途订单保留，继续交易与返城清算。"); } }, Manage);
            Add("overview", "本城资金与库存", "商栈资金 " + Number(_depot.Cash) + (Manage ? " · 个人资金 " + Number(_depot.PlayerFunds) : ""), "库存 " + Inventory.Units(_depot.Stock) + " 件", "当前商路：" + RouteText(_depot.Route) + "\n在途商队按已接订单完成返城交接。");
        }

        private void BuildPurchase()
        {
            ContextText = "购置经营权后，可管理本城商路并投入经营资金。";
            // Two-step purchase: the first click only arms _purchaseConfirm and quotes the cost;
            // the second calls PurchaseDepot. The cancel tool exists only while armed, and
            // SelectDepot also disarms it.
            Tool(_purchaseConfirm ? "确认支付购置费" : "购置城市商栈经营权", () => { if (!_purchaseConfirm) { _purchaseConfirm = true; _flash = "购置费 " + Number(_b.Config.PrivateDepotPurchaseCost) + " 第纳尔，支付给城镇；请再次点击确认。"; return; } _b.PurchaseDepot(_depot); _purchaseConfirm = false; _flash = "已取得本城经营权，城市原有经营与在途订单继续；可在库存与订单页投入个人资金。"; }, _b.CanPurchaseDepot(_depot), _b.PurchaseDepotReason(_depot)); if (_purchaseConfirm) Tool("取消购买", () => { _purchaseConfirm = false; _flash = "已取消购买，未扣款。"; });
            Add("purchase", "城市商栈经营权", "一次购买，同城工坊共用；经营资金另行投入", Number(_b.Config.PrivateDepotPurchaseCost) + " 第纳尔", "购买条件：本城属于玩家家族，玩家亲自到达且钱包足够。\n当前：" + (_b.PurchaseDepotReason(_depot) ?? "可以购买") + "\n购置费不含经营资金；购买后需另行投入。城市原有资产不能直接取走。");
        }

        public void ExecuteDeposit()
        {
            // The input text goes to TransferDepotFunds as typed; the boolean marks the direction
            // (true deposits, false withdraws).
            Run(() => _b.TransferDepotFunds(_depot, DepositAmount, true), true, "资金已存入商栈。");
        }

        public void ExecuteWithdraw()
        {
            Run(() => _b.TransferDepotFunds(_depot, WithdrawAmount, false), false, "资金已取回玩家钱包。");
        }

        public void ExecuteClose() { _close(); }
        public void ExecuteRefresh() { Run(() => { if (!_b.DashboardFaulted) _b.RefreshNeeds(_depot); }, false, "已刷新"); }
        public void ExecuteSearch() { _page = 0; _flash = string.IsNullOrWhiteSpace(Search) ? "已显示本页全部记录。" : "已筛选：" + Search.Trim() + "；匹配数量见列表下方。"; _dirty = true; }
        public void ExecuteClearSearch() { Search = ""; _page = 0; _flash = "已清除搜索条件。"; _dirty = true; }
        public void ExecutePrevious() { _page = Math.Max(0, _page - 1); _dirty = true; }
        /// <summary>
        /// Uses the row count from the last Refresh; the page does not advance past the last full
        /// slice.
        /// </summary>
        public void ExecuteNext() { if ((_page + 1) * PageSize < _allRows.Count) _page++; _dirty = true; }
        public void ExecutePreviousCity() { _cityPage = Math.Max(0, _cityPage - 1); _dirty = true; }
        /// <summary>
        /// No upper bound here; the city list builder is left to cope with a page beyond the end.
        /// </summary>
        public void ExecuteNextCity() { _cityPage++; _dirty = true; }
        public void ExecuteLegacy() { if (TradeDashboardScreen.Current != null) TradeDashboardScreen.Current.RequestLegacy(); }
        /// <summary>
        /// Both switches keep the same town and tab and differ only in the flag passed to GetDepot.
        /// </summary>
        public void ExecutePrivate() { Run(() => SelectDepot(_b.GetDepot(_b.Place(_depot.TownId), false), ActiveTab)); }
        public void ExecutePublic() { Run(() => SelectDepot(_b.GetDepot(_b.Place(_depot.TownId), true), ActiveTab)); }

        private void BuildTrips()
        {
            ContextText = "本城商队 · 选择一队查看路线与进度";
            // Each sub-view tool toggles between its own view and "orders", so the same button
            // serves as a back button.
            Tool(_tripView == "recruit" ? "返回订单" : "招募商队", () => { _tripView = _tripView == "recruit" ? "orders" : "recruit"; }, Manage && _b.Config.Enabled);
            Tool(_tripView == "assign" ? "返回订单" : "委派已有商队", () => { _tripView = _tripView == "assign" ? "orders" : "assign"; }, Manage && _b.Config.Enabled);
            Tool(_tripView == "fleet" ? "返回订单" : "商队整备与骑乘升级", () => { _tripView = _tripView == "fleet" ? "orders" : "fleet"; }, Manage);
            BuildCityTask();
            Tool(Manage ? "编辑城市商路" : "查看城市商路", () => _tripView = "route");
            // With _filter at 0 only open entries are listed; any other value lists closed entries
            // only.
            Tool(_filter == 0 ? "显示：在途" : "显示：全部", () => _filter = _filter == 0 ? 3 : 0);
            // Sub-views return early, so the shipment and logistics lists appear only in the
            // orders view.
            if (_tripView == "recruit") { BuildRecruit(); return; }
            if (_tripView == "fleet") { BuildFleet(); return; }
            if (_tripView == "handoff") { BuildHandoff(); return; }
            if (_tripView == "assign" || _tripView == "native") { BuildAvailableParties(); return; }
            // Only player-owned shipments of this depot, open ones before closed ones, most
            // recently reported first.
            foreach (Shipment s in _b.State.Shipments.Where(s => s.DepotId == _depot.Id && s.PlayerOwned && (_filter == 0 ? !s.Closed : s.Closed)).OrderBy(s => s.Closed).ThenByDescending(s => s.LastSeen))
            {
                bool active = s.PlayerOwned && !s.Closed && !_b.DashboardFaulted;
                var commands = new TripCommands { Trip = s, Owner = this };
                // For city tasks with RewardVersion 3 or higher, processed stops are derived from
                // route towns that were served or are the home town; otherwise the raw Visited
                // list is used. Hours since last report are floored at 0.
                string detail = "状态：" + s.Status + "\n路线：" + _b.PlaceName(_depot.TownId) + " → " + RouteText(s.Route) + " → " + _b.PlaceName(_depot.TownId) + "\n已处理站点：" + RouteText(s.CityTask && s.RewardVersion >= 3 ? s.Route.Where(place => _b.Place(place)?.Town != null && (commands.Served(place) || place == _b.Place(_depot.TownId)?.StringId)).ToList() : s.Visited) + "\n最近消息：" + _b.PlaceName(s.LastSeenAt) + "（" + Math.Max(0, (int)((TradeBehavior.Hour - s.LastSeen))) + " 小时前）";
                if (s.PlayerOwned) detail += "\n随队货物 " + s.Cargo.Where(c => c != null && c.Quantity > 0).Sum(c => c.Quantity) + " 件";
                if (s.CityTask || s.Charter != null)
                    if (s.PlayerOwned) detail += "\n" + _b.CurrentPlayerStopText(s) + "\n" + _b.TaskContractText(s);
                // Trade and recall buttons are live only for open shipments while the dashboard is
                // not faulted; tracking is offered for any open shipment and selects it first.
                Add(s.Id, _b.PlaceName(_depot.TownId) + "商队 · " + s.Status, s.Closed ? "订单已关闭" : "已完成 " + (s.CityTask && s.RewardVersion >= 3 ? TaskRewards.ServedCount(s) : s.Visited.Count) + "/" + s.Route.Count + " 站 · 下一站 " + _b.PlaceName(_b.NextStop(s)), s.PlayerOwned ? Number(s.Cash) + " 第纳尔" : "公开信息", detail, s.PlayerLed ? "执行交易" : (s.Paused ? "继续" : "暂停"), active ? Act(commands.ToggleTrade) : null, "召回", active ? Act(commands.Recall) : null, s.Charter != null ? "标记商队与下一站" : "标记下一站", !s.Closed ? Act(() => { _selectedKey = s.Id; _showTaskDetails = false; RunTracked(commands.Track, "已标记商队与下一站 · 贸易屏幕已关闭，请到地图上前往该据点完成后续操作。"); }) : null);
            }
            // Logistics trips are listed from the whole state, not filtered by this depot.
            foreach (LogisticsTrip t in _b.State.Logistics.Where(t => _filter == 0 ? !t.Closed : t.Closed).OrderBy(t => t.Closed).ThenByDescending(t => t.LastProgress))
            {
                NationalOrder o = _b.State.NationalOrders.FirstOrDefault(x => x.Id == t.OrderId); NationalHouse h = _b.House(t.KingdomId); MobileParty party = MobileParty.All.FirstOrDefault(p => p.StringId == t.PartyId); string head = _b.PlaceName(_depot.TownId) + "临时商队"; string detail = "任务：" + t.Task + "；" + t.Status + "\n路线：" + _b.PlaceName(t.OriginTownId) + " → " + _b.PlaceName(h == null ? null : h.TownId) + " → " + _b.PlaceName(t.OriginTownId) + "\n当前目标：" + _b.PlaceName(t.TargetTownId) + "；实际货物 " + Inventory.Units(t.Cargo) + " 件。\n本队独立供货或提货，返城结算后解散，不改变日常商路。";
                if (o != null) detail += "\n商品：" + _b.ItemName(o.ItemId);
                // The value column shows the party's head count when the party is found, else
                // whether the trip is finished or still unverified.
                Add(t.Id, head + " · " + t.Task, t.Status, party == null ? (t.Closed ? "已结束" : "待核对") : party.MemberRoster.TotalManCount + "人", detail, "标记目的地", !t.Closed && _b.Place(t.TargetTownId) != null ? Act(() => { new LogisticsCommands { Trip = t, Owner = this }.MarkTarget(); _flash = "已更新目的地；下一站签收请返回对应城镇的「商路与商队」。"; }) : null);
            }
        }

        private void ConfirmCost(string title, string description, Action action)
        {
            // The message is set first so the pending state is visible even before the inquiry is
            // answered.
            _flash = "等待确认：" + title + "；确认后才会执行。";
            InformationManager.ShowInquiry(new InquiryData(title, description, true, true, "确认", "取消", Act(action), Act(() => { _flash = "已取消「" + title + "」，未执行操作。"; })), true);
        }
        private void BuildRecruit()
        {
            ContextText = "选择首领 · 招募费用 15,000：10,000 付给城镇，5,000 留作商队运营金；订单货款另拨。";
            // The null entry stands for hiring a local merchant and is always offered first, ahead
            // of eligible companions in the main party.
            var leaders = new List<Hero> { null };
            leaders.AddRange(Clan.PlayerClan.Companions.Where(h => h.IsAlive && !h.IsPrisoner && h.PartyBelongedTo == MobileParty.MainParty));
            foreach (Hero leader in leaders)
            {
                string name = leader == null ? "雇用当地商人" : leader.Name.ToString();
                // Management rights are checked before the wallet; a blocked leader still gets a
                // row whose action only reports the reason.
                string recruitBlock = !Manage ? "需到达本城并取得商栈经营权。" : (Hero.MainHero.Gold < 15000 ? "需要 15,000 第纳尔；当前钱包不足。" : null);
                // Rights are checked again after confirmation and an exception is thrown without
                // them. On success the new shipment is selected and the view returns to orders.
                Action recruitAction = recruitBlock == null ? Act(() => ConfirmCost("招募商队", "由" + name + "带队，支付 15,000 第纳尔。", () => { if (!Manage) throw new InvalidOperationException("需到达本城。"); Shipment opened = _b.DashboardRecruit(_depot, leader); _selectedKey = opened.Id; _tripView = "orders"; })) : Act(() => _flash = "无法招募：" + recruitBlock);
                // Keys are prefixed "leader:" with "hired" for the local merchant, so they never
                // collide with shipment ids.
                Add("leader:" + (leader == null ? "hired" : leader.StringId), name, leader == null ? "本城文化的商人与护卫" : "玩家同伴担任首领", "15,000 第纳尔", "招募费与商队运营金分别入账；周转货款由本城商栈拨付。" + (recruitBlock == null ? "" : "\n当前不可招募：" + recruitBlock), "确认招募", recruitAction);
            }
        }
    }
}
