/*
 * Builds the national trading-house pages of the dashboard: each Build method sets the header
 * texts (ContextText, NationalHint, NationalAction) and appends rows through Add, each with up to
 * three labelled actions wrapped by Act. The field _nationalView selects a sub-page, and row
 * actions change it along with _page, _flash and the selection fields, so the next rebuild shows
 * the chosen sub-page. Rows are read from _b and its State lists (NationalOrders, Logistics,
 * NationalMarkets), filtered by _national.KingdomId. Mutations go through _b methods called from
 * the action delegates.
 */
using System;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;

namespace CityTradeNetwork
{
    public sealed partial class TradeDashboardVM : ViewModel
    {
        private void BuildNationalMove()
        {
            ContextText = "选择本国城市设为驻地；免费，即时生效。";
            // With no kingdom for the house the page stays empty; only towns are listed, sorted by
            // name, and moving resets _nationalView to the default sub-page.
            var k = _b.Nation(_national.KingdomId); if (k == null) return;
            foreach (var city in k.Settlements.Where(s => s.IsTown).OrderBy(s => s.Name.ToString()))
                Add(city.StringId, city.Name.ToString(), city.HasPort ? "沿海城市" : "内陆城市", city.StringId == _national.TownId ? "当前驻地" : "", "更改在途队伍后续交接目标；已装走的提货队继续回原城。", "迁往此城", Act(() => { _b.MoveNationalHouse(_national, city.StringId); _nationalView = null; _flash = "国家商行已迁至「" + city.Name + "」；库存和账户保留，运输队按实际路程前往。"; }));
        }
        private void BuildNationalOrders()
        {
            NationalHint = "采购数量 / 最高单价（第纳尔）"; NationalAction = "提交城市需求";
            // When BuildNationalDemandView reports true, the partner, goods and order lists are
            // all skipped, so that view takes priority.
            if (BuildNationalDemandView()) return;
            if (_nationalView == "partners")
            {
                ContextText = "仅列出现有有效贸易协定伙伴；没有伙伴时先在原版外交中签署贸易协定";
                // Choosing a partner clears any earlier item choice and jumps to the goods list at
                // page 0, so the order form always starts from a fresh item selection.
                foreach (var p in _b.NationalDemandPartners(_national)) { var other = p; var country = _b.Nation(p.KingdomId); Add(p.KingdomId, country == null ? p.KingdomId : country.Name.ToString(), "现有贸易协定伙伴", _b.PlaceName(p.TownId), "选择此国作为供货伙伴。", "选择伙伴", Act(() => { _partner = other.KingdomId; _nationalItem = null; _nationalView = "goods"; _page = 0; })); }
                return;
            }
            if (_nationalView == "goods")
            {
                ContextText = "城市 " + _b.PlaceName(_demandTown) + " · 商品仅限当前大陆村庄的实际产物（含马匹）；选择后填写数量和最高单价";
                foreach (var item in _b.NationalRawMaterials().OrderBy(i => i.Name.ToString()))
                { var chosen = item; Add(item.StringId, item.Name.ToString(), "基础价值 " + item.Value, _nationalItem == item.StringId ? "已选择" : "", "填写采购数量与最高单价，提交后等待批准。", "选此商品", Act(() => { _nationalItem = chosen.StringId; NationalInput2 = Math.Max(1, chosen.Value).ToString(); _flash = "已选择 " + chosen.Name + "，请填写数量与最高单价后提交。"; })); }
                return;
            }
            ContextText = "订单进度 · 选择记录查看货量与交付情况";
            // Surfaces cancelled recipient shares of open orders this nation buys whose leftover
            // goods have no disposition yet; without NationalManage the two choice buttons get
            // null actions.
            foreach (var pending in _b.State.NationalOrders.Where(o => !o.Closed && o.BuyerId == _national.KingdomId))
                foreach (var a in pending.Recipients.Where(r => r.Cancelled && r.Disposition == null))
                { var order = pending; var allocation = a; Add("choice:" + pending.Id + ":" + a.TownId, "城市易主余货 · " + _b.PlaceName(a.TownId), "等待处理选择", "商行待处置 " + a.Ready, "未用预留款退还原领主；请选择余货留存商行或流入市场。", "留存商行", NationalManage ? Act(() => _b.SetReceiptDisposition(order, allocation, "留存")) : null, "流入市场", NationalManage ? Act(() => _b.SetReceiptDisposition(order, allocation, "市场")) : null); }
            // Every order where this nation is buyer or seller is listed, newest first.
            foreach (var o in _b.State.NationalOrders.OrderByDescending(o => o.CreatedHour).Where(o => o.BuyerId == _national.KingdomId || o.SellerId == _national.KingdomId))
            {
                // castable holds only for ordinary orders still open, unapproved and unrecalled
                // within the meeting deadline hour; sellerApproval holds only for demand mandates
                // this nation sells and has not approved, given manage rights. Because they differ
                // on DemandMandate, at most one applies, and the second button falls back to
                // leader assignment for open orders this nation sells.
                var order = o; bool castable = !o.DemandMandate && !o.Approved && !o.Closed && !o.Recalled && TradeBehavior.Hour <= o.MeetingDeadline; bool sellerApproval = o.DemandMandate && !o.Approved && !o.Closed && !o.Recalled && !o.SellerApproved && NationalManage && o.SellerId == _national.KingdomId; var deliveries = string.Join("、", o.Recipients.Select(a => _b.PlaceName(a.TownId) + " " + a.Delivered + "/" + a.Quantity + (a.Cancelled ? "（取消；已处置 " + a.Disposed + "；领主待退 " + a.ReservedCash + "）" : ""))); var otherId = o.SellerId == _national.KingdomId ? o.BuyerId : o.SellerId; var n = _b.Nation(otherId); var other = n == null ? "原贸易国家" : n.Name.ToString();
                // The in-transit figure sums cargo units of open, loaded, not returning, not
                // handed over national transport trips of this order.
                Add(o.Id, _b.ItemName(o.ItemId) + " ×" + o.Quantity, (o.SellerId == _national.KingdomId ? "出口至 " : "进口自 ") + other + " · " + o.Status, "已验收 " + o.Accepted, "集货 → 跨国运输 → 国家商行收货 → 城市提货\n已集货 " + o.Collected + " · 跨国在途 " + _b.State.Logistics.Where(t => !t.Closed && !t.HandoverDone && t.Loaded && !t.Returning && t.OrderId == o.Id && t.Task == "国家运输").Sum(t => Inventory.Units(t.Cargo)) + " · 对方验收 " + o.Accepted + "/" + o.Quantity + "\n单价 " + o.UnitPrice + " 第纳尔 · 托管货款 " + Number(o.Escrow) + (o.Recalled ? " · 已退款 " + Number(o.Refunded) : "") + "\n城市入库：" + (deliveries.Length == 0 ? "尚未分配" : deliveries),
                    sellerApproval ? "批准供货" : castable ? "赞成" : "", sellerApproval ? Act(() => { _b.ApproveNationalExport(_national, order); _flash = "已批准本批供货；双方审批和资金条件满足后，城市开始自动集货。"; }) : castable ? Act(() => { _b.CastNationalVote(order, true); _flash = "本批订单的赞成票已记录。"; }) : null, castable ? "反对" : NationalManage && o.SellerId == _national.KingdomId && !o.Closed ? "指派首领" : "", castable ? Act(() => _b.CastNationalVote(order, false)) : NationalManage && o.SellerId == _national.KingdomId && !o.Closed ? Act(() => { _handoff = order.Id; _nationalView = "leaders"; _page = 0; }) : null, NationalManage && !o.Closed && !o.Recalled ? "停止本批" : "", NationalManage && !o.Closed && !o.Recalled ? Act(() => ConfirmCost("停止本批贸易", "停止「" + _b.ItemName(order.ItemId) + "」本批后续供货和跨国运输，相关在途队真实返程，未用货款按实际余额退还；已进口城市份额继续提货。", () => { _b.NationalRecallFromUi(_national, order); _flash = "本批已停止；相关运输队返程，待退款保留记录并自动重试。"; })) : null);
            }
            // This branch runs after the order rows were added, so clearing _allRows replaces them
            // with the leader list; a missing kingdom or order for _handoff leaves the page empty.
            if (_nationalView == "leaders")
            {
                _allRows.Clear(); var k = _b.Nation(_national.KingdomId);
                var order = _b.State.NationalOrders.FirstOrDefault(o => o.Id == _handoff);
                if (k == null || order == null) return;
                // Ruling-clan heroes and companions are merged with Distinct to drop duplicates;
                // dead heroes, children and the player are excluded.
                foreach (var leader in k.RulingClan.Heroes.Concat(k.RulingClan.Companions).Distinct().Where(h => h.IsAlive && !h.IsChild && h != Hero.MainHero))
                    Add(leader.StringId, leader.Name.ToString(), "出发时需在商行驻地空闲，且非总督", "", "一名首领加149名真实护卫。", "指派", Act(() => { _b.AssignNationalLeader(_national, order, leader); _nationalView = null; _flash = "已指派「" + leader.Name + "」；满足驻地、空闲、守军和资金条件后发车。"; }));
            }
        }
        private void BuildNationalCities()
        {
            NationalHint = _b.PlaceName(_weightTown) + " · 权重0–10000"; NationalAction = "保存本城权重";
            // The mixed view clears the input hint and action before delegating, so no weight form
            // shows there.
            if (_nationalView == "mixed") { NationalHint = ""; NationalAction = ""; BuildMixed(); return; }
            var k = _b.Nation(_national.KingdomId); if (k == null) return;
            // Every view except "cities", including the default null, shows allocation rows:
            // "pickup" passes false, everything else passes true for the supply direction.
            if (_nationalView != "cities") { ContextText = _nationalView == "pickup" ? "提货：国家商行 → 城市" : "供货：城市 → 国家商行"; BuildNationalAllocationRows(_nationalView != "pickup"); return; }
            ContextText = "城市供货比例 · 权重越高，新订单分配越多；设为0不参与供货。";
            foreach (var city in k.Settlements.Where(s => s.IsTown).OrderBy(s => s.Name.ToString()))
            {
                // A weight with an empty ItemId is the town-wide weight; when none exists the row
                // reads automatic and editing prefills 100.
                var weight = _national.Weights.FirstOrDefault(w => w.TownId == city.StringId && string.IsNullOrEmpty(w.ItemId));
                // Supply shares come from open orders this nation sells, demand shares from open
                // orders it buys, matched by town.
                var supplyAssignments = _b.State.NationalOrders.Where(o => o.SellerId == k.StringId && !o.Closed).SelectMany(o => o.Supply).Where(a => a.TownId == city.StringId);
                var demandAssignments = _b.State.NationalOrders.Where(o => o.BuyerId == k.StringId && !o.Closed).SelectMany(o => o.Recipients).Where(a => a.TownId == city.StringId);
                Add(city.StringId, city.Name.ToString(), "已集货 " + supplyAssignments.Sum(a => a.Collected) + " · 已入库 " + demandAssignments.Sum(a => a.Delivered), weight == null ? "自动权重" : "权重 " + weight.Weight, "供货目标 " + supplyAssignments.Sum(a => a.Quantity) + "；已到商行 " + supplyAssignments.Sum(a => a.Collected) + "\n提货目标 " + demandAssignments.Sum(a => a.Quantity) + "；商行可提 " + demandAssignments.Sum(a => a.Ready) + "；已派出预留 " + demandAssignments.Sum(a => a.Dispatched) + "；原城入库 " + demandAssignments.Sum(a => a.Delivered) + "\n权重仅作用后续新订单，不改已分配任务。", "编辑权重", NationalManage ? Act(() => { _weightTown = city.StringId; _selectedKey = city.StringId; NationalInput1 = (weight == null ? 100 : weight.Weight).ToString(); _flash = "正在设置「" + city.Name + "」供货权重，输入后点击保存；未保存不会生效。"; }) : null);
            }
        }
        private void BuildNationalParties()
        {
            // A non-empty order id enables filtering by order, origin town and task together, and
            // adds a tool button that clears the filter and returns to page 0.
            bool filtered = !string.IsNullOrEmpty(_logisticsOrderId);
            if (filtered) Tool("显示全部运输队", () => { _logisticsOrderId = null; _selectedKey = null; _page = 0; _flash = "已显示本国全部在途国家运输队与临时商队。"; }, true);
            ContextText = filtered ? "当前批次 · " + _b.PlaceName(_logisticsTownId) + " · " + _logisticsTask : "本国在途运输 · 临时商队负责城市供货与提货；国家运输队负责跨国交接。";
            foreach (var t in _b.State.Logistics.Where(t => !t.Closed && t.KingdomId == _national.KingdomId && (!filtered || (t.OrderId == _logisticsOrderId && t.OriginTownId == _logisticsTownId && t.Task == _logisticsTask))))
            {
                var trip = t;
                // The live party is looked up by StringId; when none is found the headcount column
                // shows a pending-check label.
                MobileParty party = MobileParty.All.FirstOrDefault(m => m.StringId == t.PartyId);
                Add(t.Id, t.Task == "国家运输" ? "国家运输队" : _b.PlaceName(t.OriginTownId) + "临时商队", t.Task + " · " + t.Status, party == null ? "待核对" : party.MemberRoster.TotalManCount + "人", "任务：" + t.Task + " · " + t.Status + "\n" + _b.PlaceName(t.OriginTownId) + " → " + _b.PlaceName(t.TargetTownId) + "\n当前货物 " + Inventory.Units(t.Cargo) + " 件 · " + (t.Returning ? "返城交接" : t.Loaded ? "载货运输" : "前往装货") + "\n" + (t.Task == "国家运输" ? "由国家商行派遣，跨国实际交接。" : "城市独立临时商队；返城入库和人员交接后解散。") + _b.NationalEscortSummary(t),
                    "标记目的地", _b.Place(t.TargetTownId) == null ? null : Act(() => { var place = _b.Place(trip.TargetTownId); if (place == null || trip.Closed) throw new InvalidOperationException("该运输已结束或目的地失效，请刷新列表。"); Campaign.Current.VisualTrackerManager.RegisterObject(place); _flash = "已在大地图标记「" + place.Name + "」，可返回地图查看。"; }),
                    t.Task == "国家运输" ? "护送合同" : "", t.Task == "国家运输" ? Act(() => _b.OpenNationalEscort(trip)) : null);
            }
        }
        private void BuildNationalTreasury()
        {
            NationalHint = "投入金额（从领袖个人钱包实扣）"; NationalAction = "投入国库";
            // The summary row carries no action; the treasury deposit uses the hint and action
            // texts set above.
            Add("treasury", "国家商行资产", "可用 " + Number(_national.Cash), "库存 " + Inventory.Units(_national.Stock), "可用资金用于国家采购及运输。实物纳贡暂未开放。", "", null);
            // Recalled purchase orders with escrow left show refunded against total due, with the
            // remaining escrow as still owed.
            foreach (var o in _b.State.NationalOrders.Where(o => o.BuyerId == _national.KingdomId && o.Recalled && o.Escrow > 0)) Add("refund:" + o.Id, "召回待退款", "已退 " + o.Refunded + " / 应退 " + o.RefundTotal, "待退 " + o.Escrow, "国库余额有空间后自动退款。");
            // Closed escort contracts compare paid with total due; open ones show paid plus cash
            // still reserved.
            foreach (var t in _b.State.Logistics.Where(t => t.KingdomId == _national.KingdomId && t.Escort != null))
            { var c = t.Escort; Add("escort:" + c.Id, "国家护送 · " + _b.PlaceName(t.OriginTownId), c.Status, "已付 " + c.Paid + (c.Closed ? " / 应付 " + c.TotalDue : " · 预留 " + c.ReservedCash), _b.NationalEscortSummary(t)); }
            // Market clearing batches of this nation show units sold, units left in stock, revenue
            // so far and cash not yet collected.
            foreach (var b in _b.State.NationalMarkets.Where(b => b.KingdomId == _national.KingdomId)) Add(b.Id, "市场清算 · " + _b.PlaceName(b.TownId), "已售 " + b.Sold + "；待售 " + Inventory.Units(b.Stock), "累计回款 " + b.Revenue, b.Reason + "；未归集余款 " + b.Cash);
            // Each stock entry becomes its own row keyed by item id, showing quantity and purchase
            // cost.
            foreach (var stock in _national.Stock) Add("asset:" + stock.ItemId, _b.ItemName(stock.ItemId), "国家持有，不能个人取用", "×" + stock.Quantity, "购入成本 " + stock.Basis);
        }
    }
}
