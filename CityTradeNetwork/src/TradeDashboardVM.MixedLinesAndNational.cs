/*
 * Builds the national trade house view: per-city supply and pickup lines with a selected load for
 * one trip, the caravan fleet rows, the eight-stage navigation, and the national action form.
 * CollectMixedCity turns national orders into line data for one city. BuildMixedLines then reads
 * and updates the shared _mixedChecked selection, which is keyed by line key and kept across
 * rebuilds, and PublishMixed raises the change notifications. RefreshNational picks a single row
 * builder from ActiveTab and _nationalView, then pages _allRows into Rows. SelectNational and the
 * stage and tab buttons reset the same set of view fields (_page, _selectedKey, _weightTown,
 * Search) before the next refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace CityTradeNetwork
{
    public sealed partial class TradeDashboardVM : ViewModel
    {
        /// <summary>
        /// Produces two lists for one city: supply lines from orders passing ActiveSupply, and
        /// pickup lines from trade orders passing ActivePickup. Pending is set when any line still
        /// has a positive remaining or open quantity. Keys are "s:" or "p:" plus the order id and
        /// city id, so supply and pickup lines for the same order keep separate entries in
        /// _mixedChecked.
        /// </summary>
        MixedCityData CollectMixedCity(Settlement city)
        {
            var result = new MixedCityData { Id = city.StringId, Name = city.Name.ToString() };
            // Binds this view model and the city so that its IsOpenForCity and IsOpenAllocation
            // methods can be passed straight to FirstOrDefault as predicates.
            var cityFilter = new CityAllocations { Owner = this, City = city };
            // Only this kingdom's open, unrecalled orders as seller are listed, earliest deadline first. Orders with
            // Deadline <= 0 have no deadline and therefore sort ahead of dated ones.
            foreach (var order in _b.State.NationalOrders.Where(ActiveSupply).OrderBy(OrderDeadline))
            {
                // Only the first matching allocation per order is used, so each order gives at
                // most one supply line for this city.
                var allocation = order.Supply.FirstOrDefault(cityFilter.IsOpenForCity);
                if (allocation == null) continue;
                var item = _b.Item(order.ItemId); if (item == null) continue;
                int remain = MixedLoadRules.SupplyRemaining(allocation);
                int market = city.ItemRoster.GetItemNumber(item);
                int loadable = MixedLoadRules.Loadable(remain, market);
                // A line is dropped only when nothing remains and nothing can be loaded; otherwise
                // it stays listed.
                if (remain <= 0 && loadable <= 0) continue;
                // The state is tested in order: finished when remain <= 0, no market stock,
                // partial, then fully collectable. For example, remain 50 and loadable 30 gives
                // "可集 30 / 缺 20". The colour follows the same order, and the no-stock and partial
                // cases share one colour.
                string state = remain <= 0 ? "已完成" : market <= 0 ? "市场无货" : loadable < remain ? $"可集 {loadable} / 缺 {remain - loadable}" : "可集货";
                string color = remain <= 0 ? "#6B4E2BFF" : market <= 0 || loadable < remain ? "#8A5A18FF" : "#3E5C38FF";
                if (remain > 0) result.Pending = true;
                result.Supply.Add(new MixedLineData { Key = "s:" + order.Id + ":" + city.StringId, OrderId = order.Id, ItemId = order.ItemId, ItemName = _b.ItemName(order.ItemId), Source = MixedSource(order), Ready = loadable, UnitWeight = item.Weight, State = state, StateColor = color });
            }
            foreach (var order in _b.State.NationalOrders.Where(o => o.Kind == "贸易" && ActivePickup(o)).OrderBy(PickupDeadline))
            {
                var allocation = order.Recipients.FirstOrDefault(cityFilter.IsOpenAllocation);
                if (allocation == null) continue;
                var item = _b.Item(order.ItemId); if (item == null) continue;
                // Every recorded outcome is subtracted from the allocated quantity, with a floor
                // of zero. For example, Quantity 100, Delivered 40, Dispatched 20, Lost 5 and
                // Disposed 0 gives open = 35.
                int open = Math.Max(0, allocation.Quantity - allocation.Delivered - allocation.Dispatched - allocation.Lost - allocation.Disposed);
                // Ready is clamped to [0, open], so with open = 35 a Ready of 50 shows as 35 and a
                // negative Ready shows as 0.
                int ready = Math.Max(0, Math.Min(allocation.Ready, open));
                if (open <= 0 && ready <= 0) continue;
                if (open > 0) result.Pending = true;
                result.Pickup.Add(new MixedLineData { Key = "p:" + order.Id + ":" + city.StringId, OrderId = order.Id, ItemId = order.ItemId, ItemName = _b.ItemName(order.ItemId), Source = MixedSource(order), Ready = ready, UnitWeight = item.Weight, State = ready > 0 ? "可提货" : "未到商行", StateColor = ready > 0 ? "#3E5C38FF" : "#6B4E2BFF" });
            }
            return result;
        }
        /// <summary>
        /// The partner is the other side of the order: the buyer when our kingdom sells, otherwise
        /// the seller. A nation that cannot be resolved is labelled "本国".
        /// </summary>
        string MixedSource(NationalOrder order)
        {
            string other = order.SellerId == _national.KingdomId ? order.BuyerId : order.SellerId;
            var nation = _b.Nation(other);
            string partner = nation == null ? "本国" : nation.Name.ToString();
            string deadline;
            if (order.Deadline <= 0) deadline = "无期限";
            else
            {
                // Deadline and TradeBehavior.Hour are compared in hours and the gap is turned into
                // whole days rounded up. For example, 30 hours left is 1.25 days and shows as "2
                // 日后截止"; zero or fewer days shows as expired.
                double days = (order.Deadline - TradeBehavior.Hour) / 24d;
                deadline = days <= 0 ? "已到期" : Math.Ceiling(days) + " 日后截止";
            }
            return partner + " · " + order.Kind + " · " + deadline;
        }
        /// <summary>
        /// Only appends to MixedLines and WritLines and appends to MixedDetailText, so running it
        /// twice without emptying them repeats entries.
        /// </summary>
        void BuildMixedLines(MixedCityData city, List<MixedLineData> lines)
        {
            int units = 0; long weight = 0; int selectedCount = 0;
            foreach (var line in lines)
            {
                // A line with no stored choice starts selected only if something is ready. A line
                // with nothing ready is forced off and stored as off, so it stays unselected after
                // its stock returns.
                if (!_mixedChecked.TryGetValue(line.Key, out bool selectedLine)) selectedLine = line.Ready > 0;
                if (line.Ready <= 0) selectedLine = false;
                _mixedChecked[line.Key] = selectedLine;
                // Selection is all or nothing: a selected line counts its whole Ready quantity.
                // Weight is summed in a long and capped to int.MaxValue further down.
                int selectedUnits = selectedLine ? line.Ready : 0;
                int selectedWeight = MixedLoadRules.Weight(selectedUnits, line.UnitWeight);
                units += selectedUnits; weight += selectedWeight;
                if (selectedLine) selectedCount++;
                var captured = line;
                // The toggle reads a missing key as false, so the first click selects the line. It
                // only flips the stored flag and sets _flash; the totals change on the next
                // rebuild.
                MixedLines.Add(new MixedLineVM(line.OrderId, line.Key, line.ItemName, line.Source, line.Ready.ToString(), selectedUnits.ToString(), line.State, line.StateColor, selectedLine, line.Ready > 0, Act(() => { _mixedChecked.TryGetValue(captured.Key, out bool current); _mixedChecked[captured.Key] = !current; _flash = !current ? "已加入本趟：" + captured.ItemName : "已从本趟移除：" + captured.ItemName; })));
            }
            MixedLinesEmpty = lines.Count == 0 ? "本方向暂无可装货单。" : "";
            IsMixedLinesEmpty = lines.Count == 0;
            // The writ panel closes by itself once nothing is selected.
            if (_mixedWritOpen && selectedCount == 0) _mixedWritOpen = false;
            // Takes the first open logistics trip from this city that is not national transport.
            // Its party counts only when it is active and standing in this city; otherwise
            // capacity and cargo are treated as 0.
            var trip = _b.State.Logistics.FirstOrDefault(t => !t.Closed && t.Task != "国家运输" && t.OriginTownId == city.Id);
            var tripParty = trip == null ? null : MobileParty.All.FirstOrDefault(p => p.StringId == trip.PartyId && p.IsActive);
            if (tripParty != null && tripParty.CurrentSettlement != _b.Place(city.Id)) tripParty = null;
            int capacity = tripParty == null ? 0 : tripParty.InventoryCapacity;
            int cargo = tripParty == null ? 0 : (int)_b.DashboardCargoWeight(tripParty);
            // Free room is capacity minus cargo with a floor of zero. For example, capacity 1000
            // and cargo 800 leaves 200.
            int remainder = Math.Max(0, capacity - cargo);
            int cappedWeight = (int)Math.Min(int.MaxValue, weight);
            // With a party present, the bar is clamped to capacity. Without one, the bar's maximum
            // is the selected weight (at least 1), so a weight of 0 shows 0 of 1.
            MixedLoadCurrent = capacity > 0 ? Math.Min(cappedWeight, capacity) : cappedWeight;
            MixedLoadMax = capacity > 0 ? capacity : Math.Max(1, cappedWeight);
            MixedLoadText = MixedLoadRules.LoadText(cappedWeight, capacity);
            MixedCapacityText = tripParty == null ? (trip == null ? "本城暂无临时队，发车时自动编队" : "本城临时队在途，发车时重新计算") : "余量 " + remainder + " · 已载 " + cargo;
            MixedTotalText = $"已选 {selectedCount} 单 · {units} 件 · 载重 {cappedWeight}";
            MixedWritTotal = $"合计 {selectedCount} 单 · {units} 件 · 载重 {cappedWeight}";
            MixedTeamText = tripParty == null ? (trip == null ? "未编队" : "队伍在途") : tripParty.MemberRoster.TotalManCount + " / 60";
            MixedBudgetText = trip == null ? "未编队" : trip.Cash + " 第纳尔";
            // With no usable party the text depends on whether a trip exists. A full party
            // carrying a selected weight reports a full load; otherwise SplitText gets the
            // selected weight and the free room.
            MixedSplitText = tripParty == null ? (trip == null ? "等待自动编队后计算分趟" : "队伍在途，回城后计算分趟") : remainder <= 0 && cappedWeight > 0 ? "本趟已满载，需另派一队或分趟" : MixedLoadRules.SplitText(cappedWeight, remainder);
            MixedNote = "国家商行按游戏时间自动编队；本页只查看货单、载重和分趟，不需要确认装车。";
            MixedConfirmText = "自动装车";
            MixedConfirmReason = "无需玩家或领袖操作；下一小时按实际订单、库存和运力自动装车。";
            // Party details are added to the detail text only while the writ panel is closed.
            if (!_mixedWritOpen) MixedDetailText += "\n\n" + (tripParty == null ? (trip == null ? "本城暂无临时队，发车时由自动调度编队。" : "本城临时队在途，发车时按回城队伍重新计算。") : "本城临时队：" + tripParty.Name + " · " + tripParty.MemberRoster.TotalManCount + " / 60。");
            // Writ rows are listed only for lines stored as selected, each with its full Ready
            // count and weight.
            if (selectedCount > 0)
                foreach (var line in lines)
                    if (_mixedChecked.TryGetValue(line.Key, out bool selectedLine) && selectedLine)
                        WritLines.Add(new WritLineVM(line.ItemName, line.Source, line.Ready + " 件", MixedLoadRules.Weight(line.Ready, line.UnitWeight) + " 载重"));
        }

        /// <summary>
        /// Computes nothing; it only raises change notifications for the mixed view's bound
        /// properties.
        /// </summary>
        void PublishMixed()
        {
            foreach (var n in new[] {
                "IsMixedVisible","IsNationalListVisible","MixedCityCount","MixedTitle",
                "MixedRoute","MixedDirection",
                "MixedLoadText","MixedCapacityText","MixedLoadCurrent","MixedLoadMax",
                "MixedTotalText","MixedLinesEmpty","IsMixedLinesEmpty",
                "MixedDetailTitle","MixedDetailText",
                "IsMixedWritVisible","IsMixedWritClosed","MixedWritTotal","MixedTeamText",
                "MixedBudgetText","MixedSplitText","MixedNote","MixedConfirmText","MixedConfirmReason","CanMixedOpenWrit","CanMixedSelectAll","CanMixedConfirm" }) OnPropertyChanged(n);
        }

        /// <summary>
        /// Adds one row per active mobile party whose id is in _depot.Caravans, iterating over a
        /// ToList snapshot. The upgrade action exists only when the party is not yet mounted,
        /// Manage holds and MountedUpgradeReason returns null, and it runs behind ConfirmCost. The
        /// hold action sets the opposite of the hold value read when the row was built.
        /// </summary>
        void BuildFleet()
        {
            ContextText = "每队骑乘升级20,000 · 商栈运营金支付 · 先设返城整备，结算后再升级";
            foreach (var party in MobileParty.All.Where(p => p.IsActive && _depot.Caravans.Contains(p.StringId)).ToList())
            {
                var profile = _b.FleetProfile(party);
                // Counts as mounted only when a profile exists and is marked Upgraded.
                bool mounted = profile != null && profile.Upgraded, held = profile?.Hold == true;
                string reason = _b.MountedUpgradeReason(_depot, party);
                var order = _b.State.FindParty(party.StringId);
                string summary = "位置：" + (party.CurrentSettlement == null ? "大地图行进" : party.CurrentSettlement.Name.ToString()) + "\n订单：" + (order == null ? "已结清 / 空闲" : order.Status + "；返城结算后才可整编") + "\n编制：" + party.MemberRoster.TotalManCount + "人，伤员" + party.MemberRoster.TotalWounded + "人" + (mounted && profile != null ? $"；原定编制{profile.Target}人" : "") + "\n骑乘升级：20,000第纳尔，商栈支付；人数和伤员保留。首领需自备坐骑。\n效果：提高陆路速度，仍受地形、伤员和负重影响。\n补员：返城后自动补骑兵，费用由商栈另付。\n整备：" + (profile == null ? "未设置" : profile.Status ?? "无待办") + "\n" + (reason ?? "可以升级；由商栈支付20,000第纳尔。");
                Add("fleet:" + party.StringId, _b.PlaceName(_depot.TownId) + "商队 · " + (mounted ? "骑乘" : "普通"), held ? "返城后留城整备" : order == null ? "空闲待命" : "订单执行中", party.MemberRoster.TotalManCount + "人", summary, mounted ? "已升级" : "骑乘升级 20,000", !mounted && Manage && reason == null ? Act(() => ConfirmCost("骑乘商队升级", "商栈支付20,000第纳尔进行等量骑乘训练。人数、伤员、经验保留；后续骑兵补员另付费。升级后留城整备。", () => { _b.UpgradeMountedCaravan(_depot, party); _flash = "升级成功：商栈已支付20,000第纳尔；" + party.MemberRoster.TotalManCount + "人已留城整备。确认后可点恢复经营。"; })) : null, held ? "恢复经营" : "返城后整备", Manage ? Act(() => { _b.SetFleetHold(_depot, party, !held); _flash = held ? "已恢复经营；下次调度按城市需求发车。" : "已设置返城后整备；当前订单照常完成，结算后留城，不提前取消合同。"; }, true) : null);
            }
        }
        /// <summary>
        /// Opens a house on the trade tab with paging, selection, weight editing, logistics focus,
        /// history, report, flash and search all reset, and marks the view dirty.
        /// </summary>
        public void SelectNational(NationalHouse h)
        {
            _national = h; ActiveTab = "贸易与纳贡"; _nationalView = null;
            _page = 0;
            _selectedKey = null;
            _weightTown = null;
            _logisticsOrderId = null; _nationalHistory = false; _reportOpen = false; _flash = ""; _dirty = true;
            Search = "";
        }
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the trade tab's goods view shows the form
        /// without NationalManage. The treasury main view and the city weight editor need
        /// NationalManage, and the weight editor also needs _weightTown to equal the selected
        /// non-empty key.
        /// </summary>
        [DataSourceProperty]
        public bool IsNationalFormVisible => _national != null && (NationalManage && ((ActiveTab == "国库账本" && _nationalView == null) || (ActiveTab == "城市供货与提货" && _nationalView == "cities" && _weightTown == _selectedKey && !string.IsNullOrEmpty(_weightTown))) || ActiveTab == "贸易与纳贡" && _nationalView == "goods");
        [DataSourceProperty]
        public bool IsNationalContext => _national != null;
        /// <summary>
        /// Submitting a goods demand needs no management rights; every later branch throws unless
        /// NationalManage holds. Exceptions are left for Run to handle.
        /// </summary>
        public void ExecuteNationalAction()
        {
            Run(() =>
            {
                if (ActiveTab == "贸易与纳贡" && _nationalView == "goods")
                {
                    // Both inputs go through DepotFinance.ParseAmount; the demand is submitted
                    // with the kind "贸易".
                    _b.SubmitNationalDemand(_national, _demandTown, _partner, _nationalItem, DepotFinance.ParseAmount(NationalInput1), DepotFinance.ParseAmount(NationalInput2), "贸易");
                    _nationalView = "demands"; _flash = "需求已提交，等待领袖批准；尚未扣款。"; return;
                }
                if (!NationalManage) throw new InvalidOperationException("只有国家领袖拥有商行经营权限。");
                if (ActiveTab == "国库账本") { _b.FundNationalHouse(_national, NationalInput1); _flash = "国库投入已完成，实际金额已从个人钱包扣除。"; return; }
                if (ActiveTab == "城市供货与提货")
                {
                    var r = _allRows.FirstOrDefault(x => x.Key == _selectedKey);
                    // The weight must parse as an integer from 0 to 10000, and the selected row
                    // must be the one opened for weight editing in the cities view.
                    if (_nationalView != "cities" || r == null || r.Key != _weightTown || !int.TryParse(NationalInput1, out int weight) || weight < 0 || weight > 10000) throw new InvalidOperationException("请先点击该城市的编辑权重，再输入0至10000。");
                    // Clearing _weightTown after saving hides the form, because
                    // IsNationalFormVisible needs it to match the selection. A weight of 0 is
                    // reported as stopping new supply allocations.
                    _b.SetNationalSupplyWeight(_national, r.Key, weight); _flash = _b.PlaceName(r.Key) + "供货权重已保存为 " + weight + (weight==0 ? "，新批次不再分配供货。" : "，仅影响后续新批次；现有任务继续。"); _weightTown = null;
                }
            });
        }
        /// <summary>
        /// Works out the active stage key from the tab first and then from _nationalView. The city
        /// tab always resolves to "4" and other trade views resolve to "8", although stages 6 and 8
        /// navigate to the same tab and view as stages 4 and 3.
        /// </summary>
        void BuildNationalStages()
        {
            NationalStages.Clear();
            string active = ActiveTab == "城市供货与提货" ? "4" : ActiveTab == "国家运输队" ? "5" : ActiveTab == "国库账本" ? "7" : _nationalView == "demandcities" ? "1" : _nationalView == "demands" ? "2" : _nationalView == null ? "3" : "8";
            Action<string,string,string,string> addStage = (key,label,tab,view) => NationalStages.Add(new TradeDashboardButtonVM(label,Act(()=>{ActiveTab=tab;_nationalView=view;_page=0;_selectedKey=null;_weightTown=null;_logisticsOrderId=null;Search="";_flash="已定位到阶段 "+key+"："+label;}),true,active==key));
            addStage("1","1 申报","贸易与纳贡","demandcities"); addStage("2","2 审批","贸易与纳贡","demands"); addStage("3","3 签约","贸易与纳贡",null); addStage("4","4 集货","城市供货与提货",null);
            addStage("5","5 跨境","国家运输队",null); addStage("6","6 提货","城市供货与提货",null); addStage("7","7 付款","国库账本",null); addStage("8","8 完成","贸易与纳贡",null);
        }

        /// <summary>
        /// Closes the dashboard when the player clan's kingdom is not the house's kingdom, then
        /// rebuilds the header, tabs, stages, tools, rows, paging and detail, and notifies bindings
        /// last.
        /// </summary>
        void RefreshNational()
        {
            OnPropertyChanged("IsReportVisible");
            var k = _b.Nation(_national.KingdomId);
            if (TaleWorlds.CampaignSystem.Clan.PlayerClan == null || TaleWorlds.CampaignSystem.Clan.PlayerClan.Kingdom != k) { _close(); return; }
            Title = (k == null ? "国家" : k.Name.ToString()) + " · 贸易与物流"; HeaderKicker = "国家商行 · 八阶段账簿";
            ReputationText = _b.CityReputationLine(_b.Place(_national.TownId));
            // The tertiary escrow sums over every order passing NationalOrderBuyer, while Profit
            // below sums only trade orders passing NationalWarehouseBuyer. Both transit counts
            // exclude closed trips and national transport.
            Subtitle = "驻地 " + _b.PlaceName(_national.TownId) + " · " + _national.Status; PrimaryLabel = "国库"; PrimaryValue = Number(_national.Cash); SecondaryText = "商行余货 " + Inventory.Units(_national.Stock) + " 件"; TertiaryText = "在途 "+_b.State.Logistics.Count(x=>!x.Closed && x.Task!="国家运输")+" 队 · 托管货款 "+Number(_b.State.NationalOrders.Where(NationalOrderBuyer).Sum(NationalOrderEscrow));
            Balance = "可用国库 "+Number(_national.Cash); Stock="商行余货 "+Inventory.Units(_national.Stock); Transit="国家/临时队 "+_b.State.Logistics.Count(x=>!x.Closed && x.Task!="国家运输"); Profit="托管货款 "+Number(_b.State.NationalOrders.Where(o=>o.Kind=="贸易"&&NationalWarehouseBuyer(o)).Sum(NationalWarehouseEscrow));
            Feedback=_flash.Length>0?_flash:NationalManage?"选择订单或运输任务查看进度。":"本国订单和物流公开；仅可申报本家族城市需求。";
            AccessText=NationalManage?"国家领袖：可批准批次、配置供货、迁址及派遣。":"本国领主：可查看全国订单和物流；有城市可申报自家城市需求。经营操作由领袖执行。";
            StateText=OperationState(); foreach(var tab in new[]{"贸易与纳贡","城市供货与提货","国家运输队","国库账本"})
            {
                string label=tab=="贸易与纳贡"?"贸易批次":tab;
                Tabs.Add(new TradeDashboardButtonVM(label,Act(()=>{ActiveTab=tab;_nationalView=null;_page=0;_selectedKey=null;_weightTown=null;_logisticsOrderId=null;_nationalHistory=false;Search="";_flash="";if(tab!="贸易与纳贡")_reportOpen=false;}),true,ActiveTab==tab));
            }
            BuildNationalStages();
            if (ActiveTab=="城市供货与提货") BuildNationalLogisticsNavigation();
            if(NationalManage)
            {
                Tool("迁移驻地",()=>{_nationalView="move";ActiveTab="贸易与纳贡";_page=0;Search="";_flash="选择新驻地卡片后确认；取消不会改变经营关系。";},true);
                Tool("新派遣："+(_national.DispatchEnabled?"开":"关"),()=>{_b.SetNationalDispatch(_national,!_national.DispatchEnabled);_flash=_national.DispatchEnabled?"已允许新的派遣；已在途运输不受影响。":"已暂停新派遣；已经出发的合同继续完成。";},true);
                Tool("运输："+_national.Transport,ExecuteRotateTransport,true);
            }
            Tool("导出诊断",ExecuteNationalExport,true);
            Tool("国家护送合同", ExecuteCurrentNationalEscortAction, true, null);
            if (ActiveTab=="贸易与纳贡") {
                Tool("查看执行订单", () => { ActiveTab="贸易与纳贡"; _nationalView=null; _page=0; Search="执行"; }, true);
                Tool("查看城市需求", () => { ActiveTab="贸易与纳贡"; _nationalView="demands"; _page=0; Search="需求"; }, true);
                // The demand tool is enabled only when the player clan holds a town whose map
                // faction is this kingdom.
                bool own = TaleWorlds.CampaignSystem.Clan.PlayerClan != null && TaleWorlds.CampaignSystem.Clan.PlayerClan.Settlements.Any(s => s.IsTown && s.MapFaction == k);
                Tool("申报本家族城市需求", () => { ActiveTab="贸易与纳贡"; _nationalView="demandcities"; _page=0; _demandTown=null; _nationalItem=null; _partner=null; NationalInput1="多数"; NationalInput2=""; Search="城市 需求"; _flash="按 1申报→2审批→3签约；经营结果见 5、6、7。第一步请先选供应城市。"; }, own, "本家族须持有本国城市；无城领主可查看全国订单与物流。");
                Tool("实物纳贡说明", () => _flash="实物纳贡：先申报或批复城市间货物需求，再由该批次的供应城市缴付。\n·普通城：只记供应记录，不驱动商行。\n·国家商行城：领袖批准并协商运输后，商行才收货、支付市场附加并按护送合同继续。\n贸易继续发生在供应和需求城市；本页另述做法。", true);
            }
            NationalHint=""; NationalAction="确认"; ContextText="";
            // Exactly one builder fills _allRows, and the move view takes precedence over the tab.
            if(_nationalView=="move") BuildNationalMove(); else if(ActiveTab=="贸易与纳贡") BuildNationalOrders(); else if(ActiveTab=="城市供货与提货") BuildNationalCities(); else if(ActiveTab=="国家运输队") BuildNationalParties(); else BuildNationalTreasury();
            // The page is clamped to the last page, (count - 1) / PageSize. For example, 25 rows
            // with PageSize 10 gives at most page 2, and 0 rows gives page 0 because -1 / 10 is 0
            // in integer division.
            _page=Math.Max(0,Math.Min(_page,Math.Max(0,(_allRows.Count-1)/PageSize)));
            foreach(var r in _allRows.Skip(_page*PageSize).Take(PageSize)) Rows.Add(r);
            // The total page count rounds up with a minimum of 1, so 25 rows show "1 / 3 页".
            OnPropertyChanged("CanPrevious"); OnPropertyChanged("CanNext"); PageText=(_page+1)+" / "+Math.Max(1,(_allRows.Count+PageSize-1)/PageSize)+" 页 · "+_allRows.Count+" 条";
            {
                var selectedRow=_allRows.FirstOrDefault(r=>r.Key==_selectedKey);
                // With no selected row, the detail falls back to a hint chosen by the tab and the
                // cities view.
                DetailTitle=selectedRow==null?"国家商行":selectedRow.Name; DetailText=selectedRow!=null?selectedRow.Detail:ActiveTab=="城市供货与提货"?(_nationalView=="cities"?"选择城市查看供货与提货汇总。国家领袖可点击编辑权重，保存后只影响新订单。":"选择任务查看进度；点击“查看运输”定位运输队。"):ActiveTab=="国家运输队"?"选择队伍查看货物和目的地，可标记到大地图。":"选择记录查看详情。国家领袖可经营，本国领主可查看进度并申报本家族城市需求。";
                RefreshTaskSummary();
                foreach(var n in new[] {"Title","Subtitle","HeaderKicker","ReputationText","PrimaryLabel","PrimaryValue","SecondaryText","TertiaryText","Balance","Stock","Transit","Profit",
                    "Feedback","AccessText","StateText","EmptyText","IsContextVisible","ContextText","PageText",
                    "DetailTitle","DetailText","IsFinanceVisible","CanTransferFunds","CanWithdrawFunds","IsNationalFormVisible","IsNationalSecondInputVisible","CanNationalAction","NationalHint","NationalAction",
                    "IsMixedVisible","IsNationalListVisible","IsNationalContext","IsMixedWritVisible","IsMixedWritClosed"}) OnPropertyChanged(n);
            }
        }
        /// <summary>
        /// A null value is stored as an empty string, so readers never see null input.
        /// </summary>
        [DataSourceProperty]
        public string NationalInput1 { get { return _nationalInput1; } set { _nationalInput1 = value ?? ""; OnPropertyChanged("NationalInput1"); } }
        [DataSourceProperty]
        public string NationalInput2 { get { return _nationalInput2; } set { _nationalInput2 = value ?? ""; OnPropertyChanged("NationalInput2"); } }
        [DataSourceProperty]
        public string NationalHint { get; private set; }
        [DataSourceProperty]
        public string NationalAction { get; private set; }
        [DataSourceProperty]
        public bool IsNationalSecondInputVisible => _national != null && ActiveTab == "贸易与纳贡" && _nationalView == "goods";
        /// <summary>
        /// The trade tab also needs an item, a demand town and a partner to be chosen. The treasury
        /// tab needs nothing more, and the city tab needs a row matching _weightTown.
        /// </summary>
        [DataSourceProperty]
        public bool CanNationalAction => IsNationalFormVisible && (ActiveTab == "贸易与纳贡" ? !string.IsNullOrEmpty(_nationalItem) && !string.IsNullOrEmpty(_demandTown) && !string.IsNullOrEmpty(_partner) : ActiveTab == "国库账本" || _allRows.Any(r => r.Key == _weightTown));
        /// <summary>
        /// Management rights are false when no house is selected; otherwise CanManageNational
        /// decides.
        /// </summary>
        bool NationalManage => _national != null && _b.CanManageNational(_national);
    }
}
