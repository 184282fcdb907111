/*
 * Builds the national-trade screens of the dashboard: the demand lists, the supply and pickup
 * allocation rows with their tabs, and the quarterly ledger report text. It also holds the small
 * predicates and toggle commands that other dashboard code uses. Every builder reads and writes
 * the same view state: _nationalView, _page, _selectedKey, Search and _flash. Rows are added
 * through Add, and their button callbacks are wrapped by Act. BuildNationalDemandView returns
 * false when the current view is not one of its own, so the caller can render something else. The
 * report is written into ReportTitle and ReportBody, and IsReportVisible decides whether it is
 * shown.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;

namespace CityTradeNetwork
{
    public sealed partial class TradeDashboardVM : ViewModel
    {
        /// <summary>
        /// Handles the three views "tribute", "demandcities" and "demands" and returns true for
        /// each of them. For any other value it returns false and leaves ContextText and the rows
        /// untouched.
        /// </summary>
        private bool BuildNationalDemandView()
        {
            // The tribute view is a single informational row with no action button.
            if (_nationalView == "tribute")
            {
                ContextText = "实物纳贡暂未开放";
                Add("tribute:info", "实物纳贡", "当前只读说明", "未启用实物扣款",
                    "当前可以通过贸易协定申报原材料需求。", "");
                return true;
            }
            if (_nationalView == "demandcities")
            {
                ContextText = "仅申报本家族所属的本国城市；提交不扣款，批准后的货物最终由临时队送回此城";
                // Only towns that the player clan owns and whose map faction is the player clan's
                // kingdom are listed, sorted by display name. Choosing one stores its id in
                // _demandTown and moves on to the "partners" view with the page and search reset.
                var cities = TaleWorlds.CampaignSystem.Clan.PlayerClan.Settlements
                    .Where(s => s.IsTown && s.MapFaction == TaleWorlds.CampaignSystem.Clan.PlayerClan.Kingdom)
                    .OrderBy(s => s.Name.ToString());
                foreach (var city in cities)
                    Add(city.StringId, city.Name.ToString(), "本家族城市", "可申报",
                        "货物将送回此城商栈。", "选择城市",
                        Act(() => { _demandTown = city.StringId; _nationalView = "partners"; _page = 0; Search = ""; }));
                return true;
            }
            if (_nationalView != "demands") return false;
            ContextText = "城市采购需求 · 提交后等待国家领袖批准";
            // Shows only demands for the kingdom being managed, newest first by CreatedHour.
            foreach (var demand in _b.State.NationalDemands.Where(d => d.KingdomId == _national.KingdomId)
                         .OrderByDescending(d => d.CreatedHour))
            {
                // All three buttons require a pending demand. Approve and reject also require
                // NationalManage. Withdraw requires that the demand's ClanId matches the player
                // clan, and the null check keeps this false when there is no player clan.
                bool pending = NationalDemandRules.Pending(demand);
                bool own = TaleWorlds.CampaignSystem.Clan.PlayerClan != null &&
                           demand.ClanId == TaleWorlds.CampaignSystem.Clan.PlayerClan.StringId;
                // If Nation cannot resolve PartnerId, the raw id is shown instead of a kingdom
                // name.
                Add("demand:" + demand.Id,
                    _b.PlaceName(demand.TownId) + " · " + _b.ItemName(demand.ItemId),
                    demand.Status,
                    "×" + demand.Quantity + " · 最高单价 " + demand.MaxUnitPrice,
                    "类型 " + demand.Kind + "；来源国家 " + (_b.Nation(demand.PartnerId) == null ? demand.PartnerId : _b.Nation(demand.PartnerId).Name.ToString()) +
                    "。\n数量 " + demand.Quantity + "；最高单价 " + demand.MaxUnitPrice + " 第纳尔。\n" +
                    (demand.OrderId == null ? demand.Status : "订单已生成，进度见供货与提货。"),
                    pending && NationalManage ? "批准采购" : "",
                    pending && NationalManage ? Act(() =>
                    {
                        // Each lambda captures the demand variable of its own foreach iteration,
                        // so every row's buttons act on their own demand.
                        _b.ApproveNationalDemand(_national, demand);
                        _flash = "「" + _b.PlaceName(demand.TownId) + "」的" + _b.ItemName(demand.ItemId) + "需求已批准；等待国家商行汇总为贸易订单。";
                    }) : null,
                    pending && own ? "撤回需求" : "", pending && own ? Act(() =>
                    {
                        _b.WithdrawNationalDemand(_national, demand);
                        _flash = "需求已撤回；未批准的申报不扣款。";
                    }) : null,
                    pending && NationalManage ? "驳回需求" : "",
                    pending && NationalManage ? Act(() =>
                    {
                        _b.RejectNationalDemand(_national, demand);
                        _flash = "需求已驳回；未生成运输订单。";
                    }) : null);
            }
            return true;
        }

        /// <summary>
        /// Switches the logistics sub-view and clears the selection, the town being weight-edited,
        /// the page and the search. Any view other than "cities" or "pickup" gets the supply hint.
        /// </summary>
        private void NationalLogisticsView(string view)
        {
            _nationalView = view;
            _selectedKey = null;
            _weightTown = null;
            _page = 0;
            Search = "";
            _flash = view == "cities" ? "城市配置：点击城市的编辑权重，输入并保存后生效。"
                : view == "pickup" ? "提货任务：临时队自动到国家商行取货，再返回原城入库。"
                : "供货任务：临时队自动将城市货物送到国家商行。";
        }

        private void BuildNationalLogisticsNavigation()
        {
            // Each pair holds a tab label and the view key that NationalLogisticsView receives.
            var tabs = new[] { new[] { "供货任务", "supply" }, new[] { "提货任务", "pickup" }, new[] { "城市配置", "cities" } };
            foreach (var tab in tabs)
            {
                string view = tab[1];
                // Because && binds tighter than ||, the supply tab is also marked active when
                // _nationalView is null, so null is treated as the default supply view.
                bool active = _nationalView == view || view == "supply" && _nationalView == null;
                Tools.Add(new TradeDashboardButtonVM(tab[0], Act(() => NationalLogisticsView(view)), true, active));
            }
            // Opening the mixed-loading view also clears the chosen city, the checked entries and
            // the open writ panel, so no earlier selection carries over.
            Tools.Add(new TradeDashboardButtonVM("同城混装台", Act(() =>
            {
                _nationalView = "mixed";
                _mixedCityId = null;
                _mixedChecked.Clear();
                _mixedWritOpen = false;
                _selectedKey = null;
                _page = 0;
                Search = "";
                _flash = "同城混装预览：选择城市与货单，点击装车查看装车单；执行接口待接入。";
            }), true, _nationalView == "mixed"));
            // The history toggle is hidden in city configuration. Flipping it resets the selection
            // and the page because the list contents change.
            if (_nationalView != "cities")
                Tool(_nationalHistory ? "记录：含已结束" : "记录：进行中",
                     () => { _nationalHistory = !_nationalHistory; _selectedKey = null; _page = 0; _flash = _nationalHistory ? "已显示当前与历史任务，未结任务排在前面。" : "只显示未结任务与仍在返城的队伍。"; });
        }

        /// <summary>
        /// When supply is true, lists orders where this kingdom is the seller and walks their
        /// Supply allocations. Otherwise it lists orders where the kingdom is the buyer and walks
        /// Recipients. Open orders come first because false sorts before true, and newer orders
        /// come first within each group.
        /// </summary>
        private void BuildNationalAllocationRows(bool supply)
        {
            int count = 0;
            foreach (var order in _b.State.NationalOrders
                         .Where(o => (supply ? o.SellerId : o.BuyerId) == _national.KingdomId)
                         .OrderBy(o => o.Closed).ThenByDescending(o => o.CreatedHour))
                foreach (var alloc in supply ? order.Supply : order.Recipients)
                {
                    string task = supply ? "供货" : "提货";
                    // A trip belongs to a row only if it is open, belongs to this order, starts
                    // from the allocation's town and carries the matching task label.
                    var trips = _b.State.Logistics.Where(t => !t.Closed && t.OrderId == order.Id &&
                        t.OriginTownId == alloc.TownId && t.Task == task).ToList();
                    int settled = supply ? alloc.Collected : alloc.Delivered;
                    // An allocation counts as cleared once settled plus lost units, plus disposed
                    // units for pickups only, reach its quantity. For example, with Quantity 100,
                    // Delivered 70, Lost 20 and Disposed 10, a pickup row is cleared, while a
                    // supply row with the same figures is not.
                    bool cleared = settled + alloc.Lost + (supply ? 0 : alloc.Disposed) >= alloc.Quantity;
                    bool finished = alloc.Cancelled || order.Closed || cleared || supply && order.Recalled;
                    // Finished rows are hidden unless history is shown, but a row that still has
                    // open trips is always listed.
                    if (!_nationalHistory && finished && trips.Count == 0) continue;
                    count++;
                    int loaded = trips.Where(t => t.Loaded && !t.HandoverDone).Sum(t => Inventory.Units(t.Cargo));
                    // Returning cargo is always counted for supply. For pickups it is counted only
                    // when the allocation was cancelled.
                    int returned = trips.Where(t => t.Returning && !t.HandoverDone && (supply || alloc.Cancelled)).Sum(t => Inventory.Units(t.Cargo));
                    // Staged stock applies only to pickups and is summed from trips whose
                    // reservation has not been released.
                    int staged = supply ? 0 : trips.Where(t => !t.ReservationReleased)
                        .Sum(t => NationalRules.PickupStockAtHouse(t));
                    // Clamped at zero. For example, Quantity 100 with 40 settled, 30 dispatched
                    // and 10 lost leaves 20 still to supply.
                    int remaining = Math.Max(0, alloc.Quantity - settled - alloc.Dispatched - alloc.Lost);
                    // The order of the checks sets priority. A cancelled allocation shows as
                    // cancelled even if it is fully settled. The recall check reads (supply &&
                    // Recalled) || returned > 0.
                    string state = alloc.Cancelled ? "已取消" : settled >= alloc.Quantity ? (trips.Count > 0 ? "交付完成，队伍返城" : "已完成")
                        : order.Closed ? "已结束" : cleared ? "已清算" : supply && order.Recalled || returned > 0 ? "召回返城"
                        : !order.Approved ? "待批准" : loaded > 0 ? (supply ? "运往商行" : "运回城市")
                        : staged > 0 ? "前往提货" : trips.Count > 0 ? "执行中" : "等待自动派队";
                    // Supply runs from the town to the national trading house, and pickup runs the
                    // other way.
                    string title = supply ? _b.PlaceName(alloc.TownId) + " → " + _b.PlaceName(_national.TownId) : _b.PlaceName(_national.TownId) + " → " + _b.PlaceName(alloc.TownId);
                    // In the "current" line, open trips take precedence: their distinct non-empty
                    // statuses are joined with semicolons. The other explanations are used only
                    // when no trip is open.
                    string detail = title + "\n" + (supply ? "已到商行 " : "已入本城 ") + settled + " / " + alloc.Quantity + " · 未履约清算 " + alloc.Lost +
                        (supply ? "\n运往商行 " + Math.Max(0, loaded - returned) + " · 余货返程 " + returned + " · 尚待供货 " + remaining
                                : "\n商行可提 " + alloc.Ready + " · 已派队待提 " + staged + " · 载货返程 " + loaded + " · 已另行处置 " + alloc.Disposed)
                        + (alloc.Lost > 0 ? "\n未履约清算包含战损或召回退货，不等同于实物全部丢失。" : "") + "\n当前：" +
                        (alloc.Cancelled ? "城市份额已取消；余货与退款按订单清算规则处理。" : !order.Approved ? "等待订单批准，批准前不组队。"
                        : trips.Count > 0 ? string.Join("；", trips.Select(t => t.Status).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToArray())
                        : settled >= alloc.Quantity ? (supply ? "全部货物已交国家商行。" : "全部货物已入原城市商栈。")
                        : cleared ? "本城份额已清算，不再等待新派队；未实际交付部分见清算记录。"
                        : order.Closed || supply && order.Recalled ? order.Status
                        : !_national.DispatchEnabled ? "新派遣已关闭；开启后重新检查派队条件。"
                        : (!supply && alloc.Ready == 0) ? "等待国家商行收到本城份额；到货后自动安排提货。" : order.Status);
                    // The key combines the order id and the town id, which keeps rows for the same
                    // order but different towns distinct. The view-transport button exists only
                    // while trips are open. It switches to the transport tab and filters it to
                    // this order, town and task.
                    Add("allocation:" + order.Id + ":" + alloc.TownId, _b.PlaceName(alloc.TownId) + " · " + _b.ItemName(order.ItemId), state + " · " + (supply ? "在途 " + loaded : "可提 " + alloc.Ready + " · 在途 " + loaded), settled + " / " + alloc.Quantity, detail, trips.Count > 0 ? "查看运输" : "", trips.Count > 0 ? Act(() =>
                    {
                        ActiveTab = "国家运输队";
                        _nationalView = null;
                        _logisticsOrderId = order.Id; _logisticsTownId = alloc.TownId; _logisticsTask = task;
                        _selectedKey = null; _page = 0; Search = "";
                        _flash = "已显示「" + _b.PlaceName(alloc.TownId) + "」这批" + task + "运输；返城后自动结算。";
                    }) : null);
                }
            // The count is appended to whatever ContextText already holds.
            ContextText += " · " + count + "项";
            // A placeholder row is added only when no allocation row was shown.
            if (count == 0) Add("logistics:empty", supply ? "暂无供货任务" : "暂无提货任务", "自动调度 · 无需手动组队", "等待新订单",
                supply ? "订单批准并分配城市份额后，供货任务会出现在这里。城市有可供货物、运营金、守军和通路时自动发车。" : "国家商行收到进口货物并分配城市份额后，自动安排临时队取货。货物返回原城市商栈后才计完成。");
        }

        /// <summary>
        /// The report is visible only outside national mode, with ledger access, on the quarterly
        /// ledger tab, and after ExecuteReport has set _reportOpen.
        /// </summary>
        [DataSourceProperty] public bool IsReportVisible { get { return _national == null && CanReadLedger && ActiveTab == "季度账本" && _reportOpen; } }
        [DataSourceProperty] public string ReportTitle { get; private set; }
        [DataSourceProperty] public string ReportBody { get; private set; }
        public void ExecuteCloseReport() { _reportOpen = false; _dirty = true; }

        /// <summary>
        /// Without ledger access, the report is closed and replaced by an explanation, and the
        /// method stops before any totals are computed.
        /// </summary>
        private void BuildQuarterReport()
        {
            if (!CanReadLedger)
            {
                _reportOpen = false;
                ReportTitle = "季度账本未开放";
                ReportBody = "只能查看玩家家族所属城市的季度账本。";
                return;
            }
            IEnumerable<LedgerEntry> entries = FilteredLedger();
            // Entries are put in ArrivalOrder before any sums or grouping are done.
            List<LedgerEntry> list = entries.OrderBy(ArrivalOrder).ToList();
            ReportTitle = _b.PlaceName(_depot.TownId) + " · " + QuarterName(_quarter) + "贸易报告";
            StringBuilder r = new StringBuilder();
            r.AppendLine("本季摘要");
            // Income (sales and local supply) and purchases (with workshop intake) are summed from
            // Amount while operating costs are summed from Cost.
            r.AppendLine("销售收入  " + Number(list.Where(IncomeLine).Sum(IncomeAmount)) + " 第纳尔");
            r.AppendLine("采购支出  " + Number(list.Where(PurchaseLine).Sum(PurchaseAmount)) + " 第纳尔");
            r.AppendLine("运营支出  " + Number(list.Where(CurrentLoss).Sum(CurrentLossCost)) + " 第纳尔");
            // The loss line is written only when the stored loss is positive.
            long loss = list.Where(StoredLoss).Sum(StoredLossCost);
            if (loss > 0) r.AppendLine("资金与货物损失  " + Number(loss) + " 第纳尔");
            r.AppendLine("已实现损益  " + Number(Accounting.Realized(list)) + " 第纳尔");
            r.AppendLine("未售货物仍为资产；采购支出不会立即全部计作亏损。");
            // Uses the last snapshot that matches CurrentSnapshot. If there is none and the
            // current quarter is being viewed, live depot cash and stock value are shown instead.
            // A past quarter without a snapshot gets no asset line.
            QuarterSnapshot closing = _b.State.Snapshots.LastOrDefault(CurrentSnapshot);
            if (closing != null)
                r.AppendLine("季末资产：资金 " + Number(closing.Cash) + "；库存成本 " + Number(closing.Stock) + "；在途货物 " + Number(closing.TransitStock) + "；在途资金 " + Number(closing.TransitCash) + "。");
            else if (_quarter == TradeBehavior.Quarter)
                r.AppendLine("当前资产（尚非季末）：资金 " + Number(_depot.Cash) + "；库存成本 " + Number(Inventory.Value(_depot.Stock)) + "。");
            r.AppendLine();
            r.AppendLine("交易汇总");
            // Groups by kind and item. When ItemId is empty, the item name and quantity are
            // omitted and only the amount and profit are printed.
            foreach (var g in list.Where(QuarterReportEntry).GroupBy(KindItem))
                r.AppendLine(g.Key.Kind + (string.IsNullOrEmpty(g.Key.ItemId) ? "" : " · " + _b.ItemName(g.Key.ItemId) + " ×" + g.Sum(Quantity)) + "：" + Number(g.Sum(Amount)) + " 第纳尔；损益 " + Number(g.Sum(ProfitValue)));
            r.AppendLine();
            r.AppendLine("内部调拨和托管不列入交易清单；完整原始记录可导出 CSV。");
            // An archive note is added when pruning has reached or passed the viewed quarter.
            if (_b.State.PrunedThroughQuarter >= _quarter) r.AppendLine("此季度可能包含已归档记录，请同时查看日志目录中的季度归档CSV。");
            ReportBody = r.ToString();
            // Title, body and visibility are all announced so the bound view refreshes.
            OnPropertyChanged("ReportTitle"); OnPropertyChanged("ReportBody"); OnPropertyChanged("IsReportVisible");
        }
        /// <summary>
        /// Besides the listed trade kinds, any entry with a nonzero profit is included in the
        /// transaction summary.
        /// </summary>
        private static bool QuarterReportEntry(LedgerEntry entry)
        {
            return entry.Kind == "销售" || entry.Kind == "本地供货" || entry.Kind == "本地销售" || entry.Kind == "采购" ||
                entry.Kind == "工坊收货" || entry.Profit != 0;
        }

        private static bool OpenPlayerLedShip(Shipment shipment) { return shipment.PlayerLed && !shipment.Closed; }
        private bool SettledRewardShip(Shipment shipment) { return shipment.DepotId == _depot.Id && shipment.RewardSettled; }
        private static double RewardShipDate(Shipment shipment) { return shipment.StartHour; }
        private static long StopRewardAmount(TaskStopReward reward) { return reward.Amount; }
        /// <summary>
        /// These trip toggles switch between their own view and "orders" on a second click.
        /// </summary>
        private void ExecuteTripRecruit() { _tripView = _tripView == "recruit" ? "orders" : "recruit"; _page = 0; }
        private void ExecuteTripAssign() { _tripView = _tripView == "assign" ? "orders" : "assign"; _page = 0; }
        private void ExecuteTripFleet() { _tripView = _tripView == "fleet" ? "orders" : "fleet"; _page = 0; _selectedKey = null; }
        private void ExecuteTripRoute() { _tripView = "route"; _catalog = false; _page = 0; }
        private void ExecuteToggleOrderHistory() { _filter = _filter == 0 ? 1 : 0; _tripView = "orders"; _page = 0; }
        /// <summary>
        /// A _filter of 0 hides closed shipments, and any other value shows all of them for this
        /// depot.
        /// </summary>
        private bool ShipInSelectedHistory(Shipment shipment) { return shipment.DepotId == _depot.Id && (_filter != 0 || !shipment.Closed); }
        private static bool ClosedShip(Shipment shipment) { return shipment.Closed; }
        private static double ShipDate(Shipment shipment) { return shipment.StartHour; }
        private bool TradeGood(Stock cargo) { return _b.IsTradeItemId(cargo.ItemId); }
        private static long CargoQuantity(Stock cargo) { return cargo.Quantity; }
        /// <summary>
        /// Excludes national transport trips and keeps only trips that start from this depot's
        /// town. The _filter rule is the same as for shipments.
        /// </summary>
        private bool TrackedLocal(LogisticsTrip trip) { return trip.Task != "国家运输" && trip.OriginTownId == _depot.TownId && (_filter != 0 || !trip.Closed); }
        private static bool ClosedTrip(LogisticsTrip trip) { return trip.Closed; }
        private static double TripDate(LogisticsTrip trip) { return trip.StartedHour; }

        private void ExecuteReport() { _reportOpen = true; BuildQuarterReport(); }
        /// <summary>
        /// The quarter moves within the range from 0 to TradeBehavior.Quarter, and the page resets
        /// on every change.
        /// </summary>
        private void ExecutePreviousQuarter() { _quarter = Math.Max(0, _quarter - 1); _page = 0; }
        private void ExecuteNextQuarter() { _quarter = Math.Min(TradeBehavior.Quarter, _quarter + 1); _page = 0; }
        private void ExecuteCurrentQuarter() { _quarter = TradeBehavior.Quarter; _page = 0; }
        /// <summary>
        /// Exports the same filtered entries the report uses, to a file named after the town and
        /// the quarter.
        /// </summary>
        private void ExecuteExport() { _b.ExportCityLedger(_depot, FilteredLedger().ToList(), "ledger-" + _depot.TownId + "-" + _quarter + ".csv"); _flash = "CSV 已保存至模组日志目录。"; }
        private static long LedgerQuantity(LedgerEntry x) { return x.Quantity; }
        private static long LedgerAmount(LedgerEntry x) { return x.Amount; }
        private static long LedgerCost(LedgerEntry x) { return x.Cost; }
        private static long LedgerProfit(LedgerEntry x) { return x.Profit; }
        /// <summary>
        /// Active supply excludes recalled orders, while ActivePickup only checks Closed.
        /// </summary>
        private bool ActiveSupply(NationalOrder o) { return !o.Closed && !o.Recalled && o.SellerId == _national.KingdomId; }
        private static double OrderDeadline(NationalOrder o) { return o.Deadline; }
        private bool ActivePickup(NationalOrder o) { return !o.Closed && o.BuyerId == _national.KingdomId; }
        private static double PickupDeadline(NationalOrder o) { return o.Deadline; }

        private bool ActiveNationalLogistics(LogisticsTrip t) { return !t.Closed && t.KingdomId == _national.KingdomId; }
        private bool NationalOrderBuyer(NationalOrder o) { return o.BuyerId == _national.KingdomId; }
        private static long NationalOrderEscrow(NationalOrder o) { return o.Escrow; }
        private bool ActiveNationalTransport(LogisticsTrip t) { return !t.Closed && t.KingdomId == _national.KingdomId; }
        private bool NationalWarehouseBuyer(NationalOrder o) { return o.BuyerId == _national.KingdomId; }
        private static long NationalWarehouseEscrow(NationalOrder o) { return o.Escrow; }

        /// <summary>
        /// Toggles between the "move" view and null, which the tabs treat as the supply view.
        /// </summary>
        private void ExecuteToggleReassignmentView() { _nationalView = _nationalView == "move" ? null : "move"; _weightTown = null; _page = 0; }
        /// <summary>
        /// The message is chosen by reading DispatchEnabled after SetNationalDispatch has been
        /// called.
        /// </summary>
        private void ExecuteToggleDispatch() { _b.SetNationalDispatch(_national, !_national.DispatchEnabled); _flash = _national.DispatchEnabled ? "已开启自动派遣。" : "已关闭新派遣；已出发队伍继续交接和返程。"; }
        /// <summary>
        /// Rotates the transport mode 自动 → 陆路 → 海运 → 自动. Any other stored value goes back to 自动.
        /// </summary>
        private void ExecuteRotateTransport() { _b.SetNationalTransport(_national, _national.Transport == "自动" ? "陆路" : _national.Transport == "陆路" ? "海运" : "自动"); _flash = "后续新运输任务使用「" + _national.Transport + "」；在途队伍保留原方式。"; }
        private void ExecuteNationalExport() { _b.DashboardExport(); }
        private void ExecuteCurrentNationalEscortAction() { _b.OpenCurrentNationalEscort(); }
        private void ExecuteBackToNationalDashboard() { _nationalView = null; _selectedKey = null; _page = 0; }
        private void ExecuteDemandView() { _nationalView = "demands"; _selectedKey = null; _page = 0; }
    }
}
