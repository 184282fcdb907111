/*
 * Builds the dashboard's route, quarterly ledger, world registry, settings and mixed-loading
 * views, and holds the mixed-loading properties bound to the screen. Each Build method sets
 * ContextText, registers toolbar buttons through Tool and adds rows through Add, wrapping row
 * actions in Act. Button handlers change shared fields such as _depot, _catalog, _quarter,
 * _mixedDirection, _mixedCityId and _mixedWritOpen and set _flash. The Execute methods pass their
 * work through Run. BuildMixed resets every mixed property, picks a city and direction, fills the
 * city and line lists, and finishes with PublishMixed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Localization;
using TaleWorlds.Library;

namespace CityTradeNetwork
{
    public sealed partial class TradeDashboardVM : ViewModel
    {
        /// <summary>
        /// True only when a national context exists, the supply-and-pickup tab is active and the
        /// national sub-view is "mixed"; IsNationalListVisible is its exact negation, so one of the
        /// two panels always shows.
        /// </summary>
        [DataSourceProperty] public bool IsMixedVisible { get { return _national != null && ActiveTab == "城市供货与提货" && _nationalView == "mixed"; } }
        [DataSourceProperty] public bool IsNationalListVisible { get { return !IsMixedVisible; } }
        /// <summary>
        /// These getters create their list on first read, so bindings and BuildMixed's Clear calls
        /// never see null.
        /// </summary>
        [DataSourceProperty] public MBBindingList<MixedCityVM> MixedCities { get { if(_mixedCities == null)_mixedCities=new MBBindingList<MixedCityVM>(); return _mixedCities; } }
        [DataSourceProperty] public MBBindingList<MixedLineVM> MixedLines { get { if(_mixedLines == null)_mixedLines=new MBBindingList<MixedLineVM>(); return _mixedLines; } }
        [DataSourceProperty] public MBBindingList<WritLineVM> WritLines { get { if(_writLines==null)_writLines=new MBBindingList<WritLineVM>(); return _writLines; } }
        [DataSourceProperty] public string MixedCityCount { get; private set; } [DataSourceProperty] public string MixedTitle { get; private set; }
        [DataSourceProperty] public string MixedRoute { get; private set; } [DataSourceProperty] public string MixedDirection { get { return _mixedDirection; } }
        [DataSourceProperty] public string MixedLoadText { get; private set; } [DataSourceProperty] public string MixedCapacityText { get; private set; }
        [DataSourceProperty] public int MixedLoadCurrent { get; private set; } [DataSourceProperty] public int MixedLoadMax { get; private set; }
        [DataSourceProperty] public string MixedTotalText { get; private set; } [DataSourceProperty] public string MixedLinesEmpty { get; private set; }
        [DataSourceProperty] public bool IsMixedLinesEmpty { get; private set; }
        [DataSourceProperty] public string MixedDetailTitle { get; private set; } [DataSourceProperty] public string MixedDetailText { get; private set; }
        [DataSourceProperty] public bool IsMixedWritVisible { get { return IsMixedVisible && _mixedWritOpen; } }
        [DataSourceProperty] public bool IsMixedWritClosed { get { return IsMixedVisible && !_mixedWritOpen; } }
        [DataSourceProperty] public string MixedWritTotal { get; private set; } [DataSourceProperty] public string MixedTeamText { get; private set; }
        [DataSourceProperty] public string MixedBudgetText { get; private set; } [DataSourceProperty] public string MixedSplitText { get; private set; }
        [DataSourceProperty] public string MixedNote { get; private set; } [DataSourceProperty] public string MixedConfirmText { get; private set; }
        [DataSourceProperty] public string MixedConfirmReason { get; private set; }
        /// <summary>
        /// Enabled when at least one line is both checked and toggleable; ExecuteMixedOpenWrit
        /// repeats this test.
        /// </summary>
        [DataSourceProperty] public bool CanMixedOpenWrit { get { return MixedLines.Any(l=>l.Checked&&l.CanToggle); } }
        /// <summary>
        /// Enabled while some toggleable line is still unchecked, so it turns off once every such
        /// line is checked.
        /// </summary>
        [DataSourceProperty] public bool CanMixedSelectAll { get { return MixedLines.Any(l=>l.CanToggle&&!l.Checked); } }
        [DataSourceProperty] public bool CanMixedConfirm { get { return false; } }

        /// <summary>
        /// Any direction value other than the supply label flips to supply. The open load sheet is
        /// closed because its contents belong to the old direction.
        /// </summary>
        public void ExecuteMixedDirection() { Run(delegate { _mixedDirection=_mixedDirection=="供货"?"提货":"供货"; _mixedWritOpen=false; _flash="已切换到「"+_mixedDirection+"」视图。"; }); }
        public void ExecuteMixedBack() { Run(delegate { _nationalView="supply"; _mixedWritOpen=false; _selectedKey=null; _page=0; _flash="已返回供货任务。"; }); }
        /// <summary>
        /// The check is repeated here so a call made while nothing qualifies throws with the
        /// message instead of opening an empty load sheet.
        /// </summary>
        public void ExecuteMixedOpenWrit() { Run(delegate { if(!MixedLines.Any(l=>l.Checked&&l.CanToggle))throw new InvalidOperationException("请先勾选至少一张可装货单。"); _mixedWritOpen=true; _flash="已打开本趟装车单；国家商行按游戏时间自动编队，本页只查看明细。"; }); }
        public void ExecuteMixedCloseWrit() { Run(delegate { _mixedWritOpen=false; _flash="已收起装车单，未执行任何调度。"; }); }
        /// <summary>
        /// Writes into _mixedChecked by line key and skips lines that cannot toggle; the on-screen
        /// lines pick this up when they are rebuilt.
        /// </summary>
        public void ExecuteMixedSelectAll() { Run(delegate { foreach(MixedLineVM l in MixedLines)if(l.CanToggle)_mixedChecked[l.Key]=true; _flash="已勾选本方向全部可装货单。"; }); }
        public void ExecuteMixedSplit() { Run(delegate { _flash=MixedSplitText+"；"+MixedNote; }); }
        public void ExecuteMixedConfirm() { Run(delegate { _flash="自动装车已启用：国家商行按小时编队，本页只查看详情。"; }); }
        /// <summary>
        /// Has two modes. With _catalog set it lists reachable towns that can be appended.
        /// Otherwise it lists the current stops with move-up, move-down and delete. Every edit
        /// needs Manage, and each manual edit clears AutomaticRoute.
        /// </summary>
        private void BuildRoute()
        {
            ContextText = _catalog ? "可添加地点 · 按实际路程选择城市主站；新路线仅影响后续发车"
                : "当前路线：" + _b.PlaceName(_depot.TownId) + " → " + RouteText(_depot.Route) + " → 返城";
            Tool("查看本城商队", delegate{_tripView="orders";_catalog=false;_page=0;}, true);
            Tool(_catalog ? "查看当前站点" : "添加站点", delegate { _catalog = !_catalog; _page = 0; }, true);
            // Replanning replaces the route and sets AutomaticRoute back to true; the message
            // warns when fewer than three towns came back.
            Tool("按供需重规划", delegate { if(Manage){_depot.Route=_b.DashboardPlan(_depot);_depot.AutomaticRoute=true;_flash="已规划 "+_depot.Route.Count+" 座目的城市"+(_depot.Route.Count<3?"（附近可通行城市不足3座）":"")+"；下次发车生效。";} }, Manage);
            Tool("自动派遣："+(_depot.AutoDispatch?"开启":"关闭"), delegate { if(Manage){_depot.AutoDispatch=!_depot.AutoDispatch;_flash="自动派遣已"+(_depot.AutoDispatch?"开启。":"关闭。");} }, Manage);
            Tool(_depot.Mode, delegate { if(Manage){_depot.Mode=Cycle(new[]{"固定商路","区域经营","临时订单"},_depot.Mode);_flash="经营模式已设为："+_depot.Mode+"。";} }, Manage);
            Tool("倾向："+_depot.Policy, delegate { if(Manage){_depot.Policy=Cycle(new[]{"均衡经营","保供优先","利润优先","安全优先"},_depot.Policy);_flash="经营倾向已设为"+_depot.Policy+"；下次规划与新订单生效。";} }, Manage);

            if(_catalog)
            {
                Settlement home=_b.Place(_depot.TownId);
                Settlement origin=_depot.Route.Count==0?home:_b.Place(_depot.Route.Last());
                // A candidate must be a town other than home, not already on the route, allowed by
                // IsAllowed, and at finite distance from the origin. The origin is the last stop,
                // or home when the route is empty. Candidates are shown nearest first.
                foreach(Settlement s in Settlement.All.Where(s=>s.IsTown && s!=home && !_depot.Route.Contains(s.StringId) && _b.IsAllowed(s,null,home) && _b.RouteDistance(origin,s)<double.PositiveInfinity).OrderBy(s=>_b.RouteDistance(origin,s)))
                {
                    // Per-iteration copies keep each button's closure bound to its own town.
                    Settlement captured=s; string id=s.StringId;
                    // The button is only offered below eight stops. The action checks the count
                    // and for duplicates again, because the route may have changed after the row
                    // was built.
                    Add(id, s.Name.ToString(), "距 "+origin.Name+" "+_b.RouteDistance(origin,s).ToString("F1"), "可通行", "添加后排在路线末尾；最多 8 个站点。",
                        "添加", Manage && _depot.Route.Count<8 ? Act(delegate { if(_depot.Route.Count<8 && !_depot.Route.Contains(captured.StringId)) _depot.Route.Add(captured.StringId); _depot.AutomaticRoute=false; _flash="已添加「"+captured.Name+"」；当前 "+_depot.Route.Count+" 座目的城市，下次发车生效。"; },true):null);
                }
                // Catalog mode stops here so the stop list below is not added as well.
                return;
            }

            for(int n=0;n<_depot.Route.Count;n++)
            {
                // The loop variable is copied because a C# for variable is shared across
                // iterations; without the copy every move delegate would see the final index.
                int i=n; string id=_depot.Route[i];
                // Moving up removes the stop at i and reinserts it at i-1. Moving down reinserts
                // it at i+1. Delete removes by id, which drops the first matching stop.
                Add(id, (i+1)+". "+_b.PlaceName(id), "到站交易后继续；末站完成自动返城", "第 "+(i+1)+" 站",
                    "在途订单保留原路线；完成返城结算后使用当前路线创建下一单。",
                    "上移", Manage&&i>0?Act(delegate { string value=_depot.Route[i]; _depot.Route.RemoveAt(i); _depot.Route.Insert(i-1,value); _depot.AutomaticRoute=false; _flash="已上移「"+_b.PlaceName(id)+"」；下次发车生效。"; },true):null,
                    "下移", Manage&&i+1<_depot.Route.Count?Act(delegate { string value=_depot.Route[i]; _depot.Route.RemoveAt(i); _depot.Route.Insert(i+1,value); _depot.AutomaticRoute=false; _flash="已下移「"+_b.PlaceName(id)+"」；下次发车生效。"; },true):null,
                    "删除", Manage?Act(delegate { _depot.Route.Remove(id); _depot.AutomaticRoute=false; _flash="已从后续路线移除「"+_b.PlaceName(id)+"」；在途订单保留原路线。"; },true):null);
            }
        }
        /// <summary>
        /// Returns the value after the given one, wrapping around. For {"A","B","C"} and "C", the
        /// index is (2+1)%3=0, giving "A". An unknown value has IndexOf -1, which gives the first
        /// entry.
        /// </summary>
        private static string Cycle(string[] values,string value) { return values[(Array.IndexOf(values,value)+1)%values.Length]; }
        /// <summary>
        /// Returns nothing without ledger rights. Otherwise it keeps the selected quarter's entries
        /// whose combined item, kind, leader, place and shipment text passes Matches, newest
        /// Sequence first.
        /// </summary>
        private IEnumerable<LedgerEntry> FilteredLedger()
        {
            if(!CanReadLedger) return Enumerable.Empty<LedgerEntry>();
            return _b.DashboardLedger(_depot).Where(e=>e.Quarter==_quarter && Matches(_b.ItemName(e.ItemId)+" "+e.Kind+" "+e.Leader+" "+_b.PlaceName(e.LocationId)+" "+e.ShipmentId)).OrderByDescending(e=>e.Sequence);
        }
        private void BuildLedger()
        {
            // Without rights the report flag is reset so it does not reopen later, and no buttons
            // or rows are built.
            if(!CanReadLedger)
            {
                _reportOpen=false;
                ContextText="只能查看玩家家族所属城市的季度账本。";
                return;
            }
            Tool("阅读季度报告",()=>{_reportOpen=!_reportOpen;},true);
            if(_reportOpen) BuildQuarterReport();
            List<LedgerEntry> all=FilteredLedger().ToList();
            ContextText=QuarterName(_quarter)+" · 已实现损益 "+Number(Accounting.Realized(all))+" 第纳尔 · 采购后未售出的货物仍计库存";
            // The quarter stays between 1 and TradeBehavior.Quarter. The next button is disabled
            // at the current quarter, and the clamp covers a stale click.
            Tool("上一季度",()=>{_quarter=Math.Max(1,_quarter-1);},true);
            Tool("下一季度",()=>{_quarter=Math.Min(TradeBehavior.Quarter,_quarter+1);},_quarter<TradeBehavior.Quarter);
            Tool("当前季度",()=>{_quarter=TradeBehavior.Quarter;},true);
            Tool("导出筛选 CSV",ExecuteExport,true);
            // Entries that pass QuarterReportEntry are merged by kind, item, location and whole
            // day, where Hour 53 falls in day 2. GroupBy keeps the descending order within each
            // group, so g.First() is the newest entry and gives the row its id.
            foreach(var g in all.Where(QuarterReportEntry).GroupBy(e=>new{e.Kind,e.ItemId,e.LocationId,Day=(int)(e.Hour/24)})){
                var first=g.First(); long sold=g.Sum(LedgerQuantity), amount=g.Sum(LedgerAmount), cost=g.Sum(LedgerCost), pnl=g.Sum(LedgerProfit);
                // Entries without an item show only their kind, and the item-filter button is left
                // out for them.
                string name=first.Kind+(string.IsNullOrEmpty(first.ItemId)?"":" · "+_b.ItemName(first.ItemId)+" ×"+sold);
                Add("entry:"+first.Sequence,name,"第 "+g.Key.Day+" 日 · "+_b.PlaceName(first.LocationId),Number(amount)+" 第纳尔",
                    name+"\n金额 "+Number(amount)+" 第纳尔 · 成本 "+Number(cost)+" · 损益 "+Number(pnl)+"\n同日同城同类交易已合并。",
                    "筛此商品",string.IsNullOrEmpty(first.ItemId)?null:Act(new LedgerSearch{Entry=first,Owner=this}.SearchItem,false),
                    "筛此城市",Act(new LedgerSearch{Entry=first,Owner=this}.SearchPlace,false));
            }
        }
        /// <summary>
        /// Lists public depots sorted by town name, each with a count of its unclosed shipments.
        /// The ledger button appears only when CanViewQuarterLedger allows it.
        /// </summary>
        private void BuildWorld()
        {
            ContextText="公开登记：城市、商队数量、贸易路线和最近消息；私人资金与货单按权限显示。";
            Tool("我的本城商栈", delegate { SelectDepot(_b.GetDepot(_b.Place(_depot.TownId), false), "商队"); }, true);
            Tool("本城公共商栈", delegate { SelectDepot(_b.GetDepot(_b.Place(_depot.TownId), true), "商队"); }, true);
            foreach(Depot d in _b.State.Depots.Where(d=>d.IsPublic).OrderBy(d=>_b.PlaceName(d.TownId)))
            {
                Depot captured=d;
                List<Shipment> list=_b.State.Shipments.Where(s=>s.DepotId==d.Id&&!s.Closed).ToList();
                Add(d.Id,_b.PlaceName(d.TownId),RouteText(d.Route),list.Count+" 支在途","登记商路："+_b.PlaceName(d.TownId)+" → "+RouteText(d.Route)+" → 返城\n"+string.Join("\n",list.Select(s=>s.LeaderName+" · "+s.Status).ToArray()),
                    "查看商队",Act(delegate { SelectDepot(captured,"商队"); },false),"查看商路",Act(delegate { SelectDepot(captured,"商路"); },false),
                    "查看账本",_b.CanViewQuarterLedger(captured)?Act(delegate { SelectDepot(captured,"季度账本"); },false):null);
            }
        }
        private void BuildSettings()
        {
            ContextText="全局设置即时保存；商栈规则仅影响本城。在途订单保留原采购单。";
            Tool("导出运行诊断", delegate { _b.DashboardExport(); }, true);
            Tool("本商栈："+(_depot.Enabled?"启用":"暂停"), delegate { if(Manage)_depot.Enabled=!_depot.Enabled; }, Manage);
            Tool("自动派遣："+(_depot.AutoDispatch?"开启":"关闭"), delegate { if(Manage){_depot.AutoDispatch=!_depot.AutoDispatch;_flash="自动派遣已"+(_depot.AutoDispatch?"开启。":"关闭。");} }, Manage);
            // The reserve steps by 12 modulo 60, so 0, 12, 24, 36, 48 returns to 0; a value of 50
            // would become 2.
            Tool("市场保留："+_depot.Reserve, delegate { if(Manage)_depot.Reserve=(_depot.Reserve+12)%60; }, Manage);
            // Adds one row per catalog option. Toggle options get a single switch button with an
            // empty second slot. The default button writes the value read from a fresh Settings.
            foreach(SettingOption option in SettingsCatalog.Options)
            {
                SettingOption o=option;
                string id="setting:"+o.Id;
                Add(id, o.Name, o.Group+" · "+o.Hint, o.Display(_b.Config), o.Hint+"\n范围 "+o.Min+"～"+o.Max+o.Unit+"\n每次调整即时保存；系统设置可在异地修改。",
                    o.Toggle?"切换":"减少", Act(delegate { ChangeSetting(o,o.Toggle?1:-1); },false),
                    o.Toggle?"":"增加", o.Toggle?null:Act(delegate { ChangeSetting(o,1); },false),
                    "默认值", Act(delegate { SaveSetting(o,o.Read(new Settings())); },false));
            }
        }
        /// <summary>
        /// Toggles flip between 0 and 1 through 1-value. Numeric options step by a size set by Max:
        /// above 10000 it is 1000, above 1000 it is 100, above 100 it is 10, otherwise 1. For
        /// example, Max 5000, value 300 and direction -1 save 200. No clamping happens here.
        /// </summary>
        private void ChangeSetting(SettingOption option,int direction)
        {
            if(option.Id=="ProsperityDemandPercent")
            {
                // This option moves through ProductDemandRules.Step, and the result is multiplied
                // by 100 before it is saved.
                SaveSetting(option,ProductDemandRules.Step(_b.Config.ProsperityDemandPercent,direction)*100);
                return;
            }

            int value=option.Read(_b.Config);
            int step=option.Max>10000?1000:option.Max>1000?100:option.Max>100?10:1;
            SaveSetting(option,option.Toggle?1-value:value+direction*step);
        }

        /// <summary>
        /// Writes into the store's current Settings object and then tries to persist it. A failed
        /// save throws with the store's error text before anything is applied. After success, the
        /// store's settings are pushed to the behavior and the pending-apply flag is cleared.
        /// </summary>
        private void SaveSetting(SettingOption option,int value)
        {
            Settings settings=ModConfiguration.Store.Current;
            option.Write(settings,value);
            if(!ModConfiguration.Store.TrySave(settings,out string error)) throw new InvalidOperationException(error);
            _b.ApplyConfiguration(ModConfiguration.Store.Current);
            ModConfiguration.PendingApply=false;
            _flash="已保存："+option.Name;
        }

        /// <summary>
        /// Every mixed property is reset to its empty default first, so an early return still
        /// publishes a consistent empty view.
        /// </summary>
        private void BuildMixed()
        {
            MixedCities.Clear(); MixedLines.Clear(); WritLines.Clear();
            Kingdom kingdom=_b.Nation(_national.KingdomId);
            MixedCityCount="0 座"; MixedTitle="同城混装"; MixedRoute="";
            MixedLoadText="本趟载重 0 / 无临时队"; MixedCapacityText="尚无货单";
            MixedLoadCurrent=0; MixedLoadMax=1;
            MixedTotalText="已选 0 单 · 0 件 · 载重 0"; MixedLinesEmpty="本国暂无城市。"; IsMixedLinesEmpty=true;
            MixedDetailTitle="同城混装"; MixedDetailText="加入王国并拥有城市后，可在此预览同城混装。";
            MixedWritTotal="合计 0 单 · 0 件 · 载重 0"; MixedTeamText="未编队"; MixedBudgetText="未编队";
            MixedSplitText="尚未选择货单"; MixedNote="国家商行按游戏时间自动编队；本页只查看货单、载重和分趟。";
            MixedConfirmText="自动装车"; MixedConfirmReason="无需玩家或领袖操作；下一小时按实际订单、库存和运力自动装车。";
            if(kingdom==null) { PublishMixed(); return; }

            List<MixedCityData> cities=new List<MixedCityData>();
            foreach(Settlement s in kingdom.Settlements.Where(s=>s.IsTown).OrderBy(s=>s.Name.ToString())) cities.Add(CollectMixedCity(s));
            // Cities with no supply entries and no pickup entries are dropped. Cities with entries
            // but zero units stay and show as pending or empty.
            cities.RemoveAll(c=>c.Supply.Count==0&&c.Pickup.Count==0);
            if(cities.Count==0)
            {
                MixedCityCount="0 座"; MixedLinesEmpty="本国暂无待调度城市。"; IsMixedLinesEmpty=true;
                MixedDetailText="本国当前没有可预览的供货或提货任务。";
                PublishMixed();
                return;
            }

            // The remembered city wins if it is still listed. Otherwise the first city with any
            // units is used, then the first city. Direction is picked automatically only in those
            // fallback cases.
            MixedCityData selected=cities.FirstOrDefault(c=>c.Id==_mixedCityId);
            bool autoDirection=string.IsNullOrEmpty(_mixedCityId)||selected==null;
            if(selected==null) selected=cities.FirstOrDefault(c=>c.SupplyUnits+c.PickupUnits>0);
            if(selected==null) selected=cities.FirstOrDefault();
            if(selected==null) { PublishMixed(); return; }
            // When the city has units on only one side, the direction switches to that side; with
            // both or neither, the current direction stays.
            if(autoDirection&&selected.SupplyUnits==0&&selected.PickupUnits>0) _mixedDirection="提货";
            else if(autoDirection&&selected.PickupUnits==0&&selected.SupplyUnits>0) _mixedDirection="供货";
            _mixedCityId=selected.Id;

            foreach(MixedCityData city in cities)
            {
                MixedCityData captured=city;
                // Status is loadable when units exist; otherwise it is waiting when Pending is
                // set, else nothing to ship.
                string status=city.SupplyUnits+city.PickupUnits>0?"可混装":city.Pending?"待货":"无待运";
                // Clicking a city applies the same one-sided direction rule unconditionally,
                // closes the load sheet and returns to the first page.
                MixedCities.Add(new MixedCityVM(city.Name,status,"供 "+city.SupplyUnits+" · 提 "+city.PickupUnits,city.Id==_mixedCityId,Act(delegate {
                    _mixedCityId=captured.Id;
                    if(captured.SupplyUnits==0&&captured.PickupUnits>0) _mixedDirection="提货";
                    else if(captured.PickupUnits==0&&captured.SupplyUnits>0) _mixedDirection="供货";
                    _mixedWritOpen=false; _page=0;
                    _flash="已选择「"+captured.Name+"」；"+(captured.SupplyUnits+captured.PickupUnits==0?"本城暂无待运货物。":"选择货单后点击装车。");
                },false)));
            }
            MixedCityCount=cities.Count+" 座";
            MixedTitle=selected.Name;
            string hub=_b.PlaceName(_national.TownId);
            // Supply runs from the city to the national hub town; pickup runs the other way.
            MixedRoute=_mixedDirection=="供货"?selected.Name+" → "+hub:hub+" → "+selected.Name;
            MixedDetailTitle=selected.Name+" · "+_mixedDirection;
            MixedDetailText="本城供货可集 "+selected.SupplyUnits+" 件，提货可提 "+selected.PickupUnits+" 件。\n国家商行按游戏时间自动编队，无需玩家或领袖确认；本页点“查看装车单”只查看明细。\n数字按当前订单余额、城市市场和商行可提量计算，实际装车以系统校验为准。";
            // Only the entries for the current direction are turned into lines.
            BuildMixedLines(selected,_mixedDirection=="供货"?selected.Supply:selected.Pickup);
            PublishMixed();
        }
    }
}
