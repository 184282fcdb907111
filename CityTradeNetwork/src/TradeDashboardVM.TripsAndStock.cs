/*
 * Builds the trip and stock pages of the trade dashboard. Each page adds rows through Add, keyed
 * by a prefix ("party:", "handoff:", "clearance:", "custody:", "item:"), and the button actions
 * are wrapped by Act. Those actions change the shared view fields _tripView, _selectedKey, _page,
 * _filter and _handoff, and report back through _flash. The handoff flow has an order: TripDetails
 * stores the trip id in _handoff and switches _tripView to "handoff", and BuildHandoff later reads
 * that id. On the stock page, the reserve and cargo buttons call ChangeNeed and MoveCargo, which
 * edit _depot.Needs and _depot.Stock.
 */
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.CampaignSystem.Settlements.Locations;
using TaleWorlds.CampaignSystem.CharacterCreationContent;
using TaleWorlds.CampaignSystem.Election;
using TaleWorlds.CampaignSystem.PlayerServices;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Buildings;
using TaleWorlds.Core;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.SaveSystem;
using TaleWorlds.ScreenSystem;

namespace CityTradeNetwork
{
    /// <summary>玩家集中式主控面板的界面状态。</summary>
    public sealed partial class TradeDashboardVM : ViewModel
    {
        /// <summary>
        /// Has two modes. In the "assign" view it lists only active caravans that are in the
        /// depot's town, belong to the main hero and are not already owned by _b. Otherwise it also
        /// lists caravans whose home is this town. Rows with no shipment get no button outside
        /// assign mode.
        /// </summary>
        private void BuildAvailableParties()
        {
            Settlement home = _b.Place(_depot.TownId); bool assign = _tripView == "assign";
            ContextText = assign ? "选择停靠本城、属于玩家且没有订单的商队。" : "本城所属或当前停靠本城的商队。";
            foreach (MobileParty p in MobileParty.AllCaravanParties.Where(p => p.IsActive && (p.CurrentSettlement == home || (!assign && p.HomeSettlement == home)) && (!assign || (p.Owner == Hero.MainHero && !_b.OwnsParty(p)))).ToList())
            {
                // A caravan that is not inside any settlement is labelled as travelling on the
                // map.
                Shipment order=_b.State.FindParty(p.StringId); string place=p.CurrentSettlement==null?"大地图行进":p.CurrentSettlement.Name.ToString();
                // Assigning dispatches the caravan and switches to the orders view with the new
                // shipment selected, but only when Manage is set. Viewing jumps to the order's own
                // depot with _filter set to 1.
                Add("party:"+p.StringId,p.Name.ToString(),place,order==null?"无模组订单":order.Status,"出发城市："+(p.HomeSettlement==null?"未知":p.HomeSettlement.Name.ToString())+"\n当前地点："+place,assign?"委派此商队":"查看本城订单",assign&&Manage?Act(()=>{Shipment s=_b.DashboardDispatch(_depot,p);_selectedKey=s.Id;_tripView="orders";},true,null):order==null?null:Act(()=>{SelectDepot(_b.State.FindDepot(order.DepotId),"商队");_filter=1;_selectedKey=order.Id;},false,null),"",null,"",null); }
        }
        /// <summary>
        /// Does nothing, not even a flash message, when the trip has no resolvable next stop.
        /// </summary>
        private void Track(Shipment trip)
        {
            Settlement d = _b.Place(_b.NextStop(trip));
            if (d != null)
            {
                if(trip.PlayerLed)
                {
                    // Task-specific destination stays on the party and travel map.
                    _b.RefreshPlayerTaskMarker(trip);
                }
                else
                {
                    // Non-player-led trips only get the next stop settlement registered with the
                    // map's visual tracker.
                    Campaign.Current.VisualTrackerManager.RegisterObject(d);
                }
                _flash=trip.Charter!=null?"已标记受托商队及下一站 "+d.Name+"，返回地图可查看。":"已标记 "+d.Name+"，返回地图可查看。";
            }
        }

        private void TaskDetailTools(string key)
        {
            // Resolves the key. "active-task" finds the first open player-led shipment.
            // "task-receipt" finds the most recent closed player-led shipment of this depot by
            // StartHour. Any other key is a shipment id.
            Shipment trip=key=="active-task"?_b.State.Shipments.FirstOrDefault(s=>s.PlayerLed&&!s.Closed):key=="task-receipt"?_b.State.Shipments.Where(s=>s.DepotId==_depot.Id&&s.PlayerLed&&s.Closed).OrderByDescending(s=>s.StartHour).FirstOrDefault():_b.State.Shipments.FirstOrDefault(s=>s.Id==key);
            // No task tools are added for trips the player does not own, or while _national is
            // set.
            if(trip==null||!trip.PlayerOwned||_national!=null)return;
            // The toggle only flips _showTaskDetails; the expanded text appears the next time
            // details are built.
            DetailTools.Add(new TradeDashboardButtonVM(_showTaskDetails?"收起清单与回执":"展开清单与回执",Act(()=>{_showTaskDetails=!_showTaskDetails;_flash=_showTaskDetails?"已展开清单与最近回执。":"已收起明细。";},false,null),true,false,null));
            if(_showTaskDetails)
            {
                // Stop rewards are listed only for city tasks with RewardVersion from 1 to 3. Each
                // purchase target shows units in cargo over the target, e.g. 12 carried of a
                // target of 50 reads "12/50". Non-trade items are filtered out of both purchases
                // and cargo.
                DetailText+="\n\n各站任务清单\n"+_b.PlayerStopText(trip)+(trip.CityTask&&trip.RewardVersion>0&&trip.RewardVersion<4?"\n约定站点报酬："+string.Join("；",trip.StopRewards.Select(s=>_b.PlaceName(s.TownId)+" "+s.Amount+" 第纳尔").ToArray()):"")+"\n采购目标："+string.Join("、",trip.Purchases.Where(n=>_b.IsTradeItemId(n.ItemId)).Select(n=>_b.ItemName(n.ItemId)+" "+Inventory.Count(trip.Cargo,n.ItemId)+"/"+n.Target).ToArray())+"\n\n随队货物\n"+string.Join("、",trip.Cargo.Where(c=>_b.IsTradeItemId(c.ItemId)).Select(c=>_b.ItemName(c.ItemId)+" ×"+c.Quantity).ToArray())+"\n\n最近交易回执\n"+_b.LastPlayerStopReceipt(trip);
            }
        }

        private void TripDetails(string key)
        {
            // Runs first, so the task toggle and its appended text come before the handoff button.
            TaskDetailTools(key);
            // Handoff is offered only for open, player-owned, unchartered trips while the
            // dashboard is not faulted. City tasks also need a manageable depot.
            Shipment trip=_b.State.Shipments.FirstOrDefault(s=>s.Id==key);if(trip==null||!trip.PlayerOwned||trip.Charter!=null||trip.Closed||_b.DashboardFaulted||(trip.CityTask&&!_b.CanManage(_depot)))return;
            // Clears Search and _page so the handoff list starts unfiltered on its first page.
            DetailTools.Add(new TradeDashboardButtonVM("同城交接首领",Act(()=>{_handoff=trip.Id;_tripView="handoff";_page=0;Search="";},false,null),true,false,null)); }

        private void BuildHandoff()
        {
            // If the stored trip has closed, changed owner or gained a charter, it falls back to
            // the orders view.
            Shipment trip=_b.State.Shipments.FirstOrDefault(s=>s.Id==_handoff&&!s.Closed&&s.PlayerOwned);if(trip==null||trip.Charter!=null){_tripView="orders";return;}
            ContextText="首领交接："+trip.LeaderName+" · 玩家和商队需在同一城镇，货物与订单资金一并移交。";Tools.Clear();Tool("返回订单",()=>{_tripView="orders";_selectedKey=_handoff;_page=0;},true,null);
            // Rows are still listed when the transfer is unavailable, but without an action. The
            // player must be in a settlement, with the caravan in the same one and not in a map
            // event.
            Settlement at=Settlement.CurrentSettlement;MobileParty party=_b.Party(trip);bool available=!_b.DashboardFaulted&&at!=null&&party!=null&&party.CurrentSettlement==at&&party.Party.MapEvent==null;
            if(trip.PlayerLed)
            {
                // Ordinary takeover must not let the player walk away while its
                // cargo/funds remain with an idle caravan in the same town.
                foreach(MobileParty mp in MobileParty.AllCaravanParties.Where(p=>p.Owner==Hero.MainHero&&p.CurrentSettlement==at&&!_b.OwnsParty(p))){MobileParty target=mp;Add("handoff:"+target.StringId,target.Name.ToString(),"由本城空闲商队接手玩家订单","同城交接","货物和采购任务随订单移交，原本商队的自有资金独立保留。","移交订单",available?Act(()=>{_b.DashboardTransfer(trip,target,null);_tripView="orders";_selectedKey=trip.Id;},false,null):null,"",null,"",null);}
                // A player-led trip stops here, so it is never offered back to the player or to a
                // companion leader.
                return;
            }
            // A newly generated player task has no caravan to transfer, and two
            // active player tasks cannot interleave in one wallet/cargo hold.
            if(!_b.State.Shipments.Any(s=>!s.Closed&&s.PlayerLed))Add("handoff:player","由我亲自接手","生成玩家跑商任务","同城交接","订单货物移入玩家队伍；玩家亲自移动并确认交易。","接手订单",available?Act(()=>{_b.DashboardTransfer(trip,MobileParty.MainParty,null);_tripView="orders";_selectedKey=trip.Id;},false,null):null,"",null,"",null);
            // Only living, free companions travelling in the main party can replace the leader.
            // The transfer passes no party, only the hero.
            foreach(Hero leader in Clan.PlayerClan.Companions.Where(h=>h.IsAlive&&!h.IsPrisoner&&h.PartyBelongedTo==MobileParty.MainParty)){Hero target=leader;Add("handoff:"+target.StringId,target.Name.ToString(),"替换商队首领，货物留在原商队","同城交接","原首领回到玩家队伍，同伴进入商队。","任命首领",available?Act(()=>{_b.DashboardTransfer(trip,null,target);_tripView="orders";_selectedKey=trip.Id;},false,null):null,"",null,"",null);} }

        private void BuildStock()
        {
            // Switching between consumption and stock views clears the selection and page, because
            // row keys differ between the two lists.
            Tool(_consumptionView ? "查看：生活消费" : "查看：库存与需求", () => { _consumptionView = !_consumptionView; _selectedKey = null; _page = 0; }, true, null);
            if (_consumptionView)
            {
                BuildConsumptionRows(); return;
            }
            // Lists this town's national market batches that still hold stock or uncollected cash;
            // these rows have no buttons.
            foreach (NationalMarketBatch batch in _b.State.NationalMarkets.Where(b => b.TownId == _depot.TownId && (b.Stock.Any() || b.Cash > 0)))
            {
                string batchId=batch.Id;
                Add("clearance:" + batchId, "国家商行市场清算", "待售 " + Inventory.Units(batch.Stock) + "；已售 " + batch.Sold, "待归集 " + batch.Cash, batch.Reason + "；累计回款 " + batch.Revenue + "。市场资金不足时继续待售。", "", null, "", null, "", null);
            }
            // A defeated national/title house is frozen in place for its
            // original lord, rather than reclaimed by the occupying state.
            foreach (NationalHouse nh in _b.State.Houses.Where(h => h.Liquidating))
                foreach (TransportAsset ta in nh.Assets.Where(a => a.TownId == _depot.TownId && a.Count > 0))
                    Add("custody:" + nh.KingdomId + ":" + ta.CharacterId, "灭国运输人员留存", "人员 " + ta.Count + "；伤员 " + ta.Wounded, "原地保管", "来源国家 " + nh.KingdomId + "；兵种 " + ta.CharacterId + "；不自动补充新领主驻军。", "", null, "", null, "", null);
            ContextText = "商品库存与采购目标 · 选择商品调整储备";
            // The catalog toggle only resets the page, keeping the selected item.
            Tool(_catalog ? "只看库存与需求" : "显示全部商品", () => { _catalog = !_catalog; _page = 0; }, true, null);
            // Include town stock plus the current game's known market goods.
            IEnumerable<string> ids = _catalog ? _b.DashboardItems().Select(i => i.StringId)
                : (ReadPrivate ? _depot.Stock.Select(s => s.ItemId) : Enumerable.Empty<string>()).Concat(_depot.Needs.Where(n => _b.IsTradeItemId(n.ItemId)).Select(n => n.ItemId));
            // In catalog mode the ids are every dashboard item. Otherwise they are depot stock ids
            // (only with ReadPrivate) plus trade-item needs. Distinct drops an item that is both
            // stocked and needed, and the list is sorted by display name.
            foreach (string id in ids.Distinct().OrderBy(_b.ItemName)) {
                // Unknown ids are skipped, and needs are looked up only for trade items.
                ItemObject item=_b.Item(id); if (item == null) continue;Need need=_b.IsTradeItem(item)?_depot.Needs.FirstOrDefault(n=>n.ItemId==id):null;
                // For a player reserve, the town market stock is passed to Gap as 0, so goods
                // already on sale in the town don't reduce the reserve gap.
                int stocked=Inventory.Count(_depot.Stock,id), incoming=_b.CityIncomingUnits(_depot,id), marketStock=_b.Place(_depot.TownId).ItemRoster.GetItemNumber(item), gap=need==null?0:TradeActivityRules.Gap(need.Target,need.Purpose=="玩家储备"?0:marketStock,stocked,incoming);
                // Without ReadPrivate, market, depot and incoming counts are hidden and only the
                // public purpose is shown.
                string status=ReadPrivate?"市场 "+marketStock+" · 商栈 "+stocked+" · 在途 "+incoming:"公开需求 · "+(need==null?"暂无":need.Purpose);
                string detail=_b.ItemName(id)+"\n用途："+(need==null?"暂无采购":need.Purpose)+"\n"+status+"\n采购目标："+(need==null?0:need.Target)+"\n指定储备采购回城后留在商栈；工坊原料和保供采购回城后按需求供应本地市场。";
                // Raising the reserve and depositing need Manage and a trade item. Withdrawing
                // needs Manage and some depot stock.
                Add("item:"+id,_b.ItemName(id),status,"待补 "+gap,detail,"储备 +25",Manage&&_b.IsTradeItem(item)?Act(()=>ChangeNeed(id,25),true,null):null,"存入 20",Manage&&_b.IsTradeItem(item)?Act(()=>MoveCargo(id,true),true,null):null,"取出 20",Manage&&stocked>0?Act(()=>MoveCargo(id,false),true,null):null); } }
        private void StockDetails(string key)
        {
            // Only item rows get reserve tools.
            if(!Manage||!key.StartsWith("item:"))return;
            // Strips the five-character "item:" prefix.
            string id=key.Substring(5);
            if(!_b.IsTradeItemId(id))return;
            DetailTools.Add(new TradeDashboardButtonVM("储备目标 -25",Act(()=>ChangeNeed(id,-25),true,null),true,false,null));
            // Removes only the player-reserve need for the item, leaving other purposes in place.
            DetailTools.Add(new TradeDashboardButtonVM("取消指定储备",Act(delegate(){_depot.Needs.RemoveAll(n=>n.ItemId==id&&n.Purpose=="玩家储备");_b.RefreshNeeds(_depot);_flash="已取消指定储备。";},true,null),true,false,null));
        }

        private void ChangeNeed(string id, int delta)
        {
            // Non-trade ids throw rather than silently creating a need.
            if(!_b.IsTradeItemId(id))throw new InvalidOperationException("此物品不可用于贸易采购。");
            Need n=_depot.Needs.FirstOrDefault(x=>x.ItemId==id&&x.Purpose=="玩家储备");
            // The target is clamped to 0–1000. For example, 990 + 25 gives 1000. Lowering a
            // reserve that doesn't exist returns without any change.
            int value=Math.Max(0,Math.Min(1000,(n==null?0:n.Target)+delta));if(n==null&&delta<0)return;
            // Removes every need for the item, whatever its purpose. Before RefreshNeeds runs, the
            // item holds at most the one new player reserve.
            _depot.Needs.RemoveAll(x=>x.ItemId==id);
            if(value>0)_depot.Needs.Add(new Need{ItemId=id,Target=value,Purpose="玩家储备"});
            _b.RefreshNeeds(_depot);
            _flash=_b.ItemName(id)+"：储备目标已设为 "+value+" 件。";
        }
        private void MoveCargo(string id, bool deposit)
        {
            // Manage is checked again because the button may outlive a change of permission.
            if(!Manage)return;
            ItemObject item=_b.Item(id);MobileParty party=MobileParty.MainParty;if(item==null)return;
            int amount;long basis=0;
            if(deposit)
            {
                if(!_b.IsTradeItem(item))throw new InvalidOperationException("此物品不可用于贸易存货。");
                // Cargo carried by the main party for open, unchartered player-led shipments is
                // held back from deposits.
                int reservedForOrders=_b.State.Shipments
                    .Where(s=>!s.Closed&&s.PlayerLed&&s.Charter==null&&s.PartyId==party.StringId)
                    .Sum(s=>Inventory.Count(s.Cargo,id));
                int playerCap=20,available=0;
                // Only unmodified copies of the item count.
                foreach(ItemRosterElement row in party.ItemRoster.Where(r=>r.EquipmentElement.Item==item&&r.EquipmentElement.ItemModifier==null))available+=row.Amount;
                // For example, 30 in the roster with 15 reserved gives 15 to deposit; 50 with none
                // reserved is capped at 20.
                available=Math.Max(0,available-reservedForOrders);
                amount=Math.Min(playerCap,available);
                if(amount==0){_flash="队伍没有可调拨商品，订单货物已被保留。";return;}
                // Deposited goods are costed at the item's base value and marked wholly
                // player-owned.
                basis=(long)item.Value*amount;party.ItemRoster.AddToCounts(item,-amount);Inventory.Put(_depot.Stock,new Stock{ItemId=id,Quantity=amount,Basis=basis,Source="玩家调拨（基础价值计价）",PlayerShare=1});
            }
            else
            {
                // Only the player's personal share of depot stock can be withdrawn, at most 20.
                amount=Math.Min(20,CityModel.PersonalUnits(_depot.Stock,id));
                // Withdrawal must stop at carrying capacity instead of silently
                // producing a party that is immediately encumbered.
                amount=Math.Min(amount,Math.Max(0,(int)((party.InventoryCapacity-_b.DashboardCargoWeight(party))/Math.Max(0.1f,item.Weight))));
                if(amount==0){_flash="可取用个人库存或队伍运力不足，公共货物不能直接取走。";return;}
                // The cost recorded is the basis of the stock actually taken.
                basis=CityModel.TakePersonal(_depot.Stock,id,amount).Basis;party.ItemRoster.AddToCounts(item,amount);
            }
            // Both directions are logged against the depot; the item's value is passed as a price
            // only for deposits.
            _b.Record(_depot,null,_b.Place(_depot.TownId),id,deposit?"玩家存货":"玩家取货",amount,deposit?item.Value:0,0,0,0,"贸易面板库存调拨；成本 "+basis);
            _flash=(deposit?"已存入 ":"已取出 ")+_b.ItemName(id)+" ×"+amount+"。";
        }
    }
}
