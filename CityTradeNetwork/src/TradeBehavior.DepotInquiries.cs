/*
 * Builds the in-town inquiry menus for running a depot: its route stops, its operating rules,
 * personal cargo transfers, a full stock sell-off and the quarterly ledger. Each menu is a Choose
 * call whose selection callback changes the depot and then reopens the same menu, so the change
 * shows at once; cancelling returns to OpenDepot. Route and rule edits only set depot fields,
 * while cargo moves and the sell-off shift items between the main party, depot stock and the town
 * market and log each move through Record. Ledger access is checked by CanViewQuarterLedger in
 * both OpenQuarters and VisibleLedger.
 */
using System; using System.Collections.Generic; using System.Linq; using TaleWorlds.CampaignSystem; using TaleWorlds.CampaignSystem.Encounters;using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Inventory; using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party; using TaleWorlds.CampaignSystem.Settlements;using TaleWorlds.CampaignSystem.Settlements.Workshops;
using TaleWorlds.Core; using TaleWorlds.Library; using TaleWorlds.Localization;

namespace CityTradeNetwork {
 public sealed partial class TradeBehavior {
  void OpenRoute(Depot depot){
   // Editing needs both management rights and the player standing in the depot's own town;
   // otherwise only the stop rows are listed.
   bool manage=CanManage(depot) && Settlement.CurrentSettlement==Place(depot.TownId);
   // Each stop row's value is the settlement id and its label carries a 1-based position, so the
   // second stop reads "2. name"; choosing it reaches the final else branch, which marks the place
   // on the map.
   var rows=depot.Route.Select((id,i)=>Row(id,(i+1)+". "+PlaceName(id),"点击查看地点；下一趟按此顺序运行",true)).ToList();
   if(manage){rows.Add(Row("add","添加停靠点","",true));rows.Add(Row("remove","删除停靠点","",true));rows.Add(Row("plan","根据当前供需重新规划","",true));}
   // Replanning sets AutomaticRoute, while a manual add or remove clears it. The add list leaves
   // out the home town, stops already on the route and places IsAllowed rejects, sorts by distance
   // from home and keeps the nearest 100. The 8-stop limit is checked only when a stop is picked,
   // so the list still opens on a full route.
   Choose("商路："+PlaceName(depot.TownId),"出发与终点均为本城；自动规划半径 "+Config.AutoRouteRadius+"，附近不足3城时采用实际数量。在途订单保留原路线。",rows,value=>{string id=(string)value;if(id=="plan"){depot.Route=PlanRoute(depot);depot.AutomaticRoute=true;OpenRoute(depot);}else if(id=="add"){Settlement home=Place(depot.TownId);Choose("添加路线站点","依次添加即为行程顺序。",Settlement.All.Where(s=>s.IsTown && s!=home && !depot.Route.Contains(s.StringId) && IsAllowed(s,null,home)).OrderBy(s=>RouteDistance(home,s)).Take(100).Select(s=>Row(s.StringId,s.Name.ToString(),"",true)),stop=>{if(depot.Route.Count>=8){Alert("站点已满","最多 8 个站点。", null,"关闭");return;}depot.Route.Add((string)stop);depot.AutomaticRoute=false;OpenRoute(depot);},null,false);}else if(id=="remove"){Choose("删除站点","仅影响后续发车。",depot.Route.Select(s=>Row(s,PlaceName(s),"",true)),stop=>{depot.Route.Remove((string)stop);depot.AutomaticRoute=false;OpenRoute(depot);},null,false);}else{Settlement place=Place(id);if(place!=null){Campaign.Current.VisualTrackerManager.RegisterObject(place);Notice("地图已标记 "+place.Name);}}},()=>OpenDepot(depot),false);
  }
  void OpenRules(Depot depot){
   // The toggle labels name the action a click would take, so they flip with the current Enabled
   // and AutoDispatch values.
   var rows=new List<InquiryElement>{Row("enabled",depot.Enabled?"暂停本商栈收货与自动发车":"启用本商栈","",true),Row("auto",depot.AutoDispatch?"关闭自动派遣":"启用自动派遣","",true),Row("policy","经营倾向："+depot.Policy,"",true),Row("mode","路线模式："+depot.Mode,"",true),Row("reserve","市场保留量："+depot.Reserve,"",true),Row("target","设置玩家指定采购","",true),Row("remove","删除指定采购","",true),Row("clear","将闲置库存卖回本地市场","",true)};
   Choose("经营规则","原料需求根据工坊生产配方生成；原版工坊生产仍继续运行。",rows,value=>{string id=(string)value;switch(id){
    case "enabled":depot.Enabled=!depot.Enabled;OpenRules(depot);break;case "auto":depot.AutoDispatch=!depot.AutoDispatch;OpenRules(depot);break;
    // The chosen label string itself is stored as the policy value.
    case "policy":Choose("经营倾向","仅影响下一次自动规划与新订单。",new[]{"均衡经营","保供优先","利润优先","安全优先"}.Select(s=>Row(s,s,"",true)),o=>{depot.Policy=(string)o;Notice("经营倾向已设为"+depot.Policy+"；下次规划与新订单生效。");OpenRules(depot);},null,false);break;
    case "mode":Choose("路线模式","临时订单完成一趟；固定路线保留停靠顺序；区域经营在发车时重新规划。",new[]{"固定商路","区域经营","临时订单"}.Select(s=>Row(s,s,"",true)),o=>{depot.Mode=(string)o;OpenRules(depot);},null,false);break;
    case "reserve":Choose("保留量","工坊新产出进入商栈前，市场至少保留此数量。",new[]{0,6,12,24,50}.Select(n=>Row(n,n.ToString(),"",true)),o=>{depot.Reserve=(int)o;OpenRules(depot);},null,false);break;
    // After a good is picked, a second menu sets the target. Every existing need for that item is
    // removed first, whatever its purpose, so the new player target replaces it.
    case "target":{var all=MBObjectManagerItems().Where(i=>i.IsTradeGood || i.IsFood).OrderBy(i=>i.Name.ToString()).Select(i=>Row(i,i.Name.ToString(),"",true));Choose("指定采购品","储备品回城入库，不自动卖入本地市场。",all,picked=>Choose("采购目标","库存达到目标后停止补货。",new[]{10,25,50,100}.Select(n=>Row(n,n.ToString(),"",true)),q=>{var item=(ItemObject)picked;depot.Needs.RemoveAll(n=>n.ItemId==item.StringId);depot.Needs.Add(new Need{ItemId=item.StringId,Target=(int)q,Purpose="玩家储备"});OpenRules(depot);},null,false),null,false);break;}
    // Only player-reserve needs are listed, and the Need object is the row value, so the exact
    // instance is removed.
    case "remove":Choose("取消储备采购","在途订单按原单结算。",depot.Needs.Where(n=>n.Purpose=="玩家储备").Select(n=>Row(n,ItemName(n.ItemId),"",true)),need=>{depot.Needs.Remove((Need)need);OpenRules(depot);},null,false);break;
    case "clear":LiquidateDepot(depot);OpenDepot(depot);break;
   }},()=>OpenDepot(depot),false);
  }
  void OpenCargo(Depot depot){
   Choose("个人货物存取","货物存取按物理数量移动，不计销售收入。",new[]{Row("deposit","从队伍存入商品","",true),Row("withdraw","从商栈提取商品","",true)},value=>{
    bool deposit=(string)value=="deposit";MobileParty party=MobileParty.MainParty;
    // Deposits offer only unmodified trade goods or food from the party roster; withdrawals offer
    // depot stock items that still resolve to an item.
    List<ItemObject> items=deposit?party.ItemRoster.Where(r=>IsTradeItem(r.EquipmentElement.Item) && r.EquipmentElement.ItemModifier==null && (r.EquipmentElement.Item.IsTradeGood||r.EquipmentElement.Item.IsFood)).Select(r=>r.EquipmentElement.Item).Distinct().ToList():depot.Stock.Select(s=>Item(s.ItemId)).Where(i=>i!=null).Distinct().ToList();
    // Deposit holds back units in the cargo of an active non-charter player trip: 30 owned with 25
    // reserved moves 5, never more than 20, costed at base value times count. Withdrawal is capped
    // by 20, personal units and free capacity over item weight (weight floored at 0.1): 15 free
    // capacity at weight 2 allows 7.
    Choose(deposit?"存入商品":"提取商品","每次最多 20 件；正在运输的订单货物不能作为个人库存存入。",items.Select(item=>Row(item,item.Name.ToString(),"",true)),id=>{ItemObject item=(ItemObject)id;if(deposit){int reserved=ActivePlayerTrip()==null || ActivePlayerTrip().Charter!=null ? 0 : Inventory.Count(ActivePlayerTrip().Cargo,item.StringId);int n=Math.Min(20,Math.Max(0,party.ItemRoster.GetItemNumber(item)-reserved));if(n<=0){Alert("无可用货物","该商品属于正在执行的订单。", null,"关闭");return;}party.ItemRoster.AddToCounts(item,-n);Inventory.Put(depot.Stock,new Stock{ItemId=item.StringId,Quantity=n,Basis=(long)item.Value*n,Source="玩家调拨（基础价值计价）",PlayerShare=1});Record(depot,null,Place(depot.TownId),item.StringId,"玩家存货",n,item.Value,0,0,0,"未获得采购凭证，按基础价值记录成本");}else{int n=Math.Min(20,CityModel.PersonalUnits(depot.Stock,item.StringId));n=Math.Min(n,Math.Max(0,(int)((party.InventoryCapacity-CargoWeight(party))/Math.Max(0.1f,item.Weight))));if(n<=0){Alert("运力不足","队伍没有足够运力。", null,"关闭");return;}Stock removed=CityModel.TakePersonal(depot.Stock,item.StringId,n);party.ItemRoster.AddToCounts(item,n);Record(depot,null,Place(depot.TownId),item.StringId,"玩家取货",n,0,0,0,0,"成本 "+removed.Basis+" 转出，不计损益");}OpenDepot(depot);},null,false);
   },null,false);
  }
  /// <summary>
  /// Sells one unit at a time, re-pricing before each unit and stopping that item once town gold
  /// falls below the price. Proceeds are split by the unit's PlayerShare, and profit is price minus
  /// the unit's basis.
  /// </summary>
  void LiquidateDepot(Depot depot){ if(!CanManage(depot)||Settlement.CurrentSettlement!=Place(depot.TownId))throw new InvalidOperationException("需本城经营权限。");Settlement t=Place(depot.TownId);foreach(string id in depot.Stock.Select(s=>s.ItemId).Distinct().ToList()){ItemObject item=Item(id);if(!IsTradeItem(item))continue;int available=Inventory.Count(depot.Stock,id);for(int i=0;i<available;i++){int p=Price(t,item,null,false);if(t.Town.Gold<p)break;Stock stock=Inventory.Take(depot.Stock,id,1);t.ItemRoster.AddToCounts(item,1);t.Town.ChangeGold(-p);CityModel.Receive(ref depot.Cash,ref depot.PlayerFunds,p,stock.PlayerShare);Record(depot,null,t,id,"本地销售",1,p,p,stock.Basis,p-stock.Basis,"玩家主动清仓");}}}
  /// <summary>
  /// Quarters come from ledger entries, saved snapshots and the current Quarter, deduplicated and
  /// newest first, so the current quarter is listed even with no entries.
  /// </summary>
  void OpenQuarters(Depot depot){ if(!CanViewQuarterLedger(depot)){Alert("季度账本未开放","只能查看玩家家族所属城市的季度账本。", null,"关闭");return;}var rows=VisibleLedger(depot).ToList();var quarters=rows.Select(e=>e.Quarter).Concat(State.Snapshots.Where(s=>s.DepotId==depot.Id).Select(s=>s.Quarter)).Concat(new[]{Quarter}).Distinct().OrderByDescending(q=>q);
   // A quarter value is year times 4 plus season: 1085 gives year 271 and index 1, the second
   // season label.
   Choose("季度账本","游戏季节为季度；未使用的采购品和在途货物为资产。",quarters.Select(q=>Row(q,q/4+" 年 · "+(new[]{"春","夏","秋","冬"})[q%4]+"季","已归档至季度 "+State.PrunedThroughQuarter+"，归档 CSV 位于模组日志目录",true)),id=>OpenLedger(depot,(int)id,"全部",0),()=>OpenDepot(depot),false);
  }
  /// <summary>
  /// Returns an empty sequence rather than failing when viewing is not allowed.
  /// </summary>
  IEnumerable<LedgerEntry> VisibleLedger(Depot depot){ return CanViewQuarterLedger(depot)?State.Ledger.Where(e=>e.DepotId==depot.Id):Enumerable.Empty<LedgerEntry>();}
 }
}
