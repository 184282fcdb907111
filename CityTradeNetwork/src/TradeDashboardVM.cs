/*
 * Builds the bound content of a trade dashboard screen: rows, tool buttons and text properties for
 * the consumption view and the city-task view, plus their paging. Button handlers are wrapped by
 * Act into Run. Run checks national access and, for write actions, manage rights before running
 * the handler. It turns any exception into a _flash message and sets _dirty on every path, so a
 * later refresh can redraw. Display strings are built from the current depot, or the national
 * house when one is set, and the player's open shipment.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Workshops;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace CityTradeNetwork
{
    public sealed partial class TradeDashboardVM : ViewModel
    {
        /// <summary>
        /// Rows shown per page; with 9 rows, pages 0, 1 and 2 exist, because CanNext is true at
        /// page 1 ((1+1)*4=8&lt;9) and false at page 2 (12&lt;9 fails).
        /// </summary>
        private const int PageSize = 4;
        /// <summary>
        /// _dirty is set by Run after every action, including denied and failed ones; _flash is
        /// replaced with per-action feedback text.
        /// </summary>
        private readonly TradeBehavior _b; private readonly Action _close; private Depot _depot; private int _page; private int _cityPage, _quarter, _filter; private string _selectedKey; private bool _catalog, _dirty, _consumptionView, _showTaskDetails;
        private string _handoff;
        private bool _purchaseConfirm;
        string _mixedCityId; bool _mixedWritOpen;
        MBBindingList<MixedCityVM> _mixedCities; MBBindingList<MixedLineVM> _mixedLines; MBBindingList<WritLineVM> _writLines;
        NationalHouse _national; string _nationalView, _partner, _nationalItem, _demandTown, _weightTown; bool _nationalHistory;
        string _logisticsOrderId, _logisticsTownId, _logisticsTask;
        bool _reportOpen;
        /// <summary>
        /// Sets ContextText to the depot's summary and adds one row per consumption entry, keyed
        /// "consumption:" plus the item id so keys stay distinct from other row kinds.
        /// </summary>
        private void BuildConsumptionRows()
        {
            ContextText = _b.ConsumptionSummary(_depot);
            foreach (CityConsumptionRow row in _b.ConsumptionRows(_depot))
            {
                // Shortfall counts goods already in transit and never goes negative: target 50,
                // available 20, in transit 15 gives 15; with 40 in transit it clamps to 0.
                int gap = Math.Max(0, row.Target - row.Available - row.InTransit);
                Add("consumption:" + row.ItemId, _b.ItemName(row.ItemId) + " · " + row.Group,
                    "日均需求参考 " + row.ExpectedDaily.ToString("0.##") + " · 实际消耗 " + row.ObservedDaily.ToString("0.##"),
                    "待补 " + gap,
                    "每日需求参考 " + row.ExpectedDaily.ToString("0.##") + " · 近7日日均消耗 " + row.ObservedDaily.ToString("0.##") +
                    "\n现有 " + row.Available + " · 在途 " + row.InTransit + " · 补货目标 " + row.Target +
                    "\n待补 " + gap + " 件；" + row.Mode + "。");
            }
        }
        /// <summary>
        /// Order matters: national access is checked first, then the write permission, and only
        /// then the action, so a denied write never reaches the handler.
        /// </summary>
        private void Run(Action action, bool write = false, string message = null)
        {
            try
            {
                // Thrown rather than returned so the catch below logs it and shows the message
                // like any other failure.
                if (_national != null && !_b.CanViewNational(_national))
                    throw new InvalidOperationException("国家归属已变化，请关闭后重新进入本国商行。");
                // A denied write returns without running the action, but still marks the view
                // dirty so the message is shown.
                if (write && !Manage) { _flash = "此操作需要管理权，并且玩家亲自到达本城。"; _dirty = true; return; }
                // Saving the old _flash shows whether the action wrote its own feedback; an
                // explicit message always wins, and the generic text is used only when _flash is
                // unchanged.
                string before = _flash; action(); if (message != null) _flash = "已完成：" + message; else if (_flash == before) _flash = "操作已完成。"; _dirty = true;
            }
            catch (Exception e) { Log.Write("DASHBOARD ACTION: " + e); _flash = "操作未完成：" + e.Message; _dirty = true; }
        }

        /// <summary>
        /// Returns a deferred delegate; nothing runs until a button invokes it, and then it goes
        /// through Run with the same write flag and message.
        /// </summary>
        private Action Act(Action action, bool write = false, string message = null) { return delegate { Run(action, write, message); }; }
        /// <summary>
        /// Runs a map-marking action inside Run; once it succeeds the dashboard closes and the
        /// message shows on the map, where the marker is.
        /// </summary>
        private void RunTracked(Action action, string message) { action(); _b.Notice(message); _close(); }
        /// <summary>
        /// Summarizes the national house when one is set; otherwise it reads _depot, which must
        /// then be non-null.
        /// </summary>
        private string OperationState()
        {
            if (_national != null)
                return "国家新派遣：" + (_national.DispatchEnabled ? "开启" : "关闭") + "；运输：" + _national.Transport + "。";
            return "日常经营：" + (_depot.Enabled ? "运行" : "暂停") + "；自动派遣：" + (_depot.AutoDispatch ? "开启" : "关闭") + "；模式：" + _depot.Mode + "。";
        }
        /// <summary>
        /// Uses the text before the first full-width colon as the default feedback name, so "调整：X"
        /// reports "调整". Tool actions run through Run with write=false; a disabled button takes the
        /// given reason or DisabledReason().
        /// </summary>
        private void Tool(string label, Action action, bool enabled = true, string reason = null)
        { Tools.Add(new TradeDashboardButtonVM(label, Act(delegate { string before = _flash; action(); if (_flash == before) _flash = "已执行「" + label.Split(new[] { '：' })[0] + "」。"; }), enabled, false, enabled ? null : (reason ?? DisabledReason()))); }
        /// <summary>
        /// Checks run in priority order and the first match wins: a fault, then mod disabled, then
        /// national rights, then depot ownership, then physical presence.
        /// </summary>
        private string DisabledReason()
        {
            if (_b.DashboardFaulted) return "系统异常暂停，请导出诊断。";
            if (!_b.Config.Enabled) return "模组已停用，可在模组管理中启用。";
            if (_national != null && !NationalManage) return "此操作需要国家领袖权限。";
            if (_national != null) return "当前业务条件不足，请查看订单详情。";
            if (_national == null && !_b.CanManage(_depot)) return "需要玩家家族持有本城，且已购置经营权。";
            if (!Manage) return "请亲自到达本城后操作。";
            return "当前业务条件不足，请查看条目详情。";
        }
        [DataSourceProperty]
        public string TaskSummary { get; private set; }
        /// <summary>
        /// In national mode the text is fixed. Otherwise the open player-led shipment is taken from
        /// all shipments, not only this depot's, while the latest closed one is filtered to this
        /// depot and newest by StartHour.
        /// </summary>
        private void RefreshTaskSummary()
        {
            if (_national != null) { TaskSummary = "供货：城市 → 商行\n提货：商行 → 城市\n到货入库后计完成"; OnPropertyChanged("TaskSummary"); return; }
            Shipment current = _b.State.Shipments.FirstOrDefault(s => s.PlayerLed && !s.Closed);
            Shipment latest = _b.State.Shipments.Where(s => s.DepotId == _depot.Id && s.PlayerLed && s.Closed).OrderByDescending(s => s.StartHour).FirstOrDefault();
            string text;
            // Reward text depends on RewardVersion. 0 keeps the original pay. Below 4 it shows
            // base plus cargo percent, with earnings only from 2 on. 4 shows the flat 2% wording.
            // 5 and above show the per-stop rate. Version 3 therefore shows "基础 … + 货值…%" and an
            // earned line.
            if (current != null)
                text = current.CityEscort != null
                    ? (current.CityEscort.Accident ? "事故待交接" : current.CityEscort.Type) + "\n保障费 " + current.CityEscort.BaseFee + " · 提成" + current.CityEscort.CommissionPercent + "%\n下一站：" + _b.PlaceName(_b.NextStop(current))
                    : (current.CityTask ? (current.RewardVersion == 0 ? "旧合同保留原报酬\n下一站：" + _b.PlaceName(_b.NextStop(current))
                        : (current.RewardVersion < 4 ? "基础 " + Number(current.StopRewards.Sum(r => r.Amount)) + " + 货值" + current.CargoRewardPercent + "%\n" + (current.RewardVersion >= 2 ? "已赚 " + Number(TaskRewards.Earned(current)) + "；返城统一结算" : "旧合同完整跑完后返城结算")
                        : (current.RewardVersion >= 5 ? "本站销售额" + TaskRewards.Rate(current, _b.NextStop(current)) + "%" : "旧合同：每站交易额2%") + "\n当前应计 " + Number(TaskRewards.Earned(current)) + "\n返城交接统一结算")) : "自营带队订单\n下一站：" + _b.PlaceName(_b.NextStop(current)));
            else if (!_b.CanManage(_depot))
                text = latest != null
                    ? "上次应计 " + Number(latest.RewardDue) + "\n实付 " + Number(latest.RewardPaid) + " 第纳尔\n完整明细见商队详情"
                    : "无押金护送\n保障费＋销售提成3%–5%\n返城交接统一领取";
            else
                text = "本城自营商队\n收益归商栈\n无公共委托报酬";
            // Set then announced by name, because the setter is private and raises no change event
            // itself.
            TaskSummary = text;
            OnPropertyChanged("TaskSummary");
        }
        /// <summary>
        /// With an open player-led shipment it adds that trip's controls and row and returns early;
        /// otherwise it offers dispatch or charter for the selected depot.
        /// </summary>
        private void BuildCityTask()
        {
            Shipment current=_b.State.Shipments.FirstOrDefault(s=>s.PlayerLed && !s.Closed);
            // canTrade gates the main button unless the dashboard is faulted, and why becomes its
            // disabled reason.
            if(current!=null){Depot depot=_b.State.FindDepot(current.DepotId); string why; bool canTrade=_b.CanTradePlayerStop(current, out why);
                Tool(_b.IsCityAccident(current) ? "报告事故并交接" : current.Returning ? "一键交接并结算" : "一键完成本站交货与采购", delegate{_b.DashboardTripAction(current,"trade"); _flash="任务当前状态：" + current.Status + "；下一站：" + _b.PlaceName(_b.NextStop(current)) + "。";}, _b.DashboardFaulted ? false : canTrade, why);
                // Offered only while stops remain and the trip is not returning; it goes through
                // ConfirmCost before abandoning the remaining cargo.
                if(canTrade && current.PlayerStops.Count>0 && !current.Returning) Tool("按实际成交离站 / 跳过缺货", delegate{ConfirmCost("调整本站清单","放弃本站剩余货量并前往下一站。\n"+TaskPresentation.Reward(current),()=>_b.ExecutePlayerAdjustment(current));});
                // Charter commands are hidden during an accident; the escort command also asks any
                // open dashboard screen to close.
                if(current.Charter!=null && !_b.IsCityAccident(current)){Tool(current.Charter.Command=="escort"?"继续自动护送":"重新护送商队 / 开始护送",delegate{_b.CharterCommand(current,"escort"); if(TradeDashboardScreen.Current!=null) TradeDashboardScreen.Current.RequestClose(); _flash="已开启自动护送；关闭面板后出城，商队领路，到站暂停等待交易。";});Tool("商队跟随我",delegate{_b.CharterCommand(current,"follow");_flash="已下令商队跟随玩家，独立速度和位置保持。";});Tool("商队前往下一站",delegate{_b.CharterCommand(current,"next");_flash="已下令商队前往"+_b.PlaceName(_b.NextStop(current))+"，到站等待本人交易。";});Tool("商队在城内等待",delegate{_b.CharterCommand(current,"wait");_flash="商队已留城等待；恢复跟随或前往下一站继续。";});}
                if(!_b.IsCityAccident(current))
                    Tool("返城交接 / 提前返城",delegate{
                        ConfirmCost("返城交接",_b.TaskContractText(current)+"\n\n确认后放弃后续站点；本人和商队实际返城交接。",
                            () => { _b.DashboardTripAction(current, "recall"); _flash = "已下令返城，请实际与商队交接。"; });});
                // City tasks with RewardVersion 3 or above count stops through
                // TaskRewards.ServedCount; other trips count Visited entries.
                Add("active-task","我的当前交易任务","来自 "+_b.PlaceName(depot.TownId)+" · "+current.Status,"已处理 "+(current.CityTask && current.RewardVersion>=3?TaskRewards.ServedCount(current):current.Visited.Count)+"/"+current.Route.Count+" 站",_b.CurrentPlayerStopText(current)+"\n路线："+RouteText(current.Route)+" → "+_b.PlaceName(depot.TownId)+"\n"+_b.TaskContractText(current),"标记商队与下一站",Act(()=>Track(current)));
                // Returning here keeps a new dispatch from being offered while a trip is still
                // open.
                return;
            }
            if(_b.CanReturnClosedTaskEscort(_depot))Tool("归还已结束任务护卫 / 结清押金",delegate{_b.ReturnClosedTaskEscort(_depot);_flash="已归还残留借用护卫并结算押金。";});
            string reason;
            bool canTake=_b.DashboardCanDispatch(_depot, MobileParty.MainParty, out reason);
            // A fault overrides whatever reason DashboardCanDispatch gave.
            if(_b.DashboardFaulted){canTake=false;reason="系统异常暂停，请导出诊断。";}
            string terms = _b.CharterOfferText(_depot);
            // After dispatch it selects the new shipment and switches to the orders view of the
            // route tab, so the player sees the manifest.
            Tool(_b.CanManage(_depot)?"统领本城商队":"接受保供采购护送", delegate{ConfirmCost("受托统领商队 · 无押金",terms,() => {Shipment shipment=_b.DashboardDispatch(_depot,MobileParty.MainParty);_selectedKey=shipment.Id;ActiveTab="商路与商队";_tripView="orders";_flash="已接单；下一站："+_b.PlaceName(_b.NextStop(shipment))+"。货单见任务详情。";});}, canTake, reason);
            // The profit charter is offered only when the player cannot manage this depot.
            if(!_b.CanManage(_depot))
                Tool("接受盈利贸易护送", delegate{ConfirmCost("盈利贸易 · 无押金",terms+"\n签约前检查现货利润与完整报酬预算。",() => {Shipment shipment=_b.StartCharter(_depot,"盈利贸易");_selectedKey=shipment.Id;ActiveTab="商路与商队";_tripView="orders";_flash="已签约："+_b.CityEscortText(shipment);});}, canTake, reason);
            Add("city-task",_b.CanManage(_depot)?"本城自营受托商队":"本城交易委托",canTake?"可尝试签约 · 最终以资金及货单核验为准":"暂不可接受："+reason,_b.CanManage(_depot)?"按商栈账本结算":"保障费＋销售提成3%–5%",terms+(reason==null?"":"\n暂不可接受原因："+reason));
            // The most recent closed player-led trip of this depot is chosen by StartHour.
            Shipment recent=_b.State.Shipments.Where(s=>s.DepotId==_depot.Id && s.PlayerLed && s.Closed).OrderByDescending(s=>s.StartHour).FirstOrDefault(); if(recent!=null)Add("task-receipt","最近一次返城交接",recent.Status,recent.CityEscort!=null?"保障费与提成":"旧合同结算",_b.TaskContractText(recent));
        }
        /// <summary>
        /// Not bound; assigned in code, as BuildCityTask does after a dispatch.
        /// </summary>
        public string ActiveTab { get; private set; }
        /// <summary>
        /// Resolved on each read from the depot's town id.
        /// </summary>
        internal Settlement SelectedTown { get { return _b.Place(_depot.TownId); } }
        [DataSourceProperty]
        public MBBindingList<TradeDashboardButtonVM> Cities { get; private set; }
        [DataSourceProperty]
        public MBBindingList<TradeDashboardButtonVM> Tabs { get; private set; }
        [DataSourceProperty]
        public MBBindingList<TradeDashboardButtonVM> NationalStages { get; private set; }
        [DataSourceProperty]
        public MBBindingList<TradeDashboardButtonVM> Tools { get; private set; }
        [DataSourceProperty]
        public MBBindingList<TradeDashboardButtonVM> DetailTools { get; private set; }
        [DataSourceProperty]
        public MBBindingList<TradeDashboardRowVM> Rows { get; private set; }
        [DataSourceProperty]
        public string Title { get; private set; }
        [DataSourceProperty]
        public string Subtitle { get; private set; }
        [DataSourceProperty]
        public string HeaderKicker { get; private set; }
        [DataSourceProperty]
        public string ReputationText { get; private set; }
        [DataSourceProperty]
        public string PrimaryLabel { get; private set; }
        [DataSourceProperty]
        public string PrimaryValue { get; private set; }
        [DataSourceProperty]
        public string SecondaryText { get; private set; }
        [DataSourceProperty]
        public string TertiaryText { get; private set; }
        [DataSourceProperty]
        public string Balance { get; private set; }
        [DataSourceProperty]
        public string Stock { get; private set; }
        [DataSourceProperty]
        public string Transit { get; private set; }
        [DataSourceProperty]
        public string Profit { get; private set; }
        [DataSourceProperty]
        public string PageText { get; private set; }
        [DataSourceProperty]
        public bool CanPrevious { get { return _page > 0; } }
        /// <summary>
        /// True while another full or partial page follows the current one.
        /// </summary>
        [DataSourceProperty]
        public bool CanNext { get { return (_page + 1) * PageSize < _allRows.Count; } }
        [DataSourceProperty]
        public string CityPageText { get; private set; }
        [DataSourceProperty]
        public string ContextText { get; private set; }
        [DataSourceProperty]
        public string DetailTitle { get; private set; }
        [DataSourceProperty]
        public string DetailText { get; private set; }
        [DataSourceProperty]
        public string Feedback { get; private set; }
        [DataSourceProperty]
        public string AccessText { get; private set; }
        [DataSourceProperty]
        public string StateText { get; private set; }
        /// <summary>
        /// Reads Rows, the current page, not _allRows, so it shows text whenever the visible page
        /// is empty.
        /// </summary>
        [DataSourceProperty]
        public string EmptyText { get { return Rows.Count == 0 ? "本页暂无记录。可清除搜索，或从左侧选择操作。" : ""; } }
        /// <summary>
        /// The context panel shows only when none of the finance, national form or mixed panels is
        /// visible.
        /// </summary>
        [DataSourceProperty]
        public bool IsContextVisible { get { return !IsFinanceVisible && !IsNationalFormVisible && !IsMixedVisible; } }
        /// <summary>
        /// Returns early when nothing changed, to avoid extra notifications; null is stored as an
        /// empty string.
        /// </summary>
        [DataSourceProperty]
        public string Search { get { return _query; } set { if (_query == value) return; _query = value ?? ""; OnPropertyChangedWithValue(_query, "Search"); } }
        /// <summary>
        /// Unlike Search it has no equality check, so every assignment raises a change
        /// notification.
        /// </summary>
        [DataSourceProperty]
        public string DepositAmount { get { return _depositAmount; } set { _depositAmount = value ?? ""; OnPropertyChangedWithValue(_depositAmount, "DepositAmount"); } }
        [DataSourceProperty]
        public string WithdrawAmount { get { return _withdrawAmount; } set { _withdrawAmount = value ?? ""; OnPropertyChangedWithValue(_withdrawAmount, "WithdrawAmount"); } }
    }
}
