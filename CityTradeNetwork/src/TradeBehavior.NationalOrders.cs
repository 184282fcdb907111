/*
 * Runs agreements between the trade houses of two kingdoms. It approves, closes or activates
 * pending orders. It also files automatic demand proposals for houses whose kingdom leader is not
 * the player, groups approved orders into shipment batches, buys pack animals so a party can carry
 * a manifest, and hands a mixed manifest over on arrival. Failures mostly set an order's or trip's
 * Status and leave it to be retried, rather than throwing. Money moves only through
 * NationalRules.Activate, NationalRules.Accept and pack-animal purchases.
 */
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System; using System.Collections.Generic; using System.Linq; using System.Text; using TaleWorlds.Core; using TaleWorlds.Engine; using TaleWorlds.Library; using TaleWorlds.Localization; using TaleWorlds.CampaignSystem; using TaleWorlds.CampaignSystem.Actions; using TaleWorlds.CampaignSystem.Encounters; using TaleWorlds.CampaignSystem.MapEvents; using TaleWorlds.CampaignSystem.Party; using TaleWorlds.CampaignSystem.Roster; using TaleWorlds.CampaignSystem.Settlements;
namespace CityTradeNetwork;
public sealed partial class TradeBehavior : CampaignBehaviorBase
{
 private void ProcessNationalMeetings(){
  ProcessNationalDemandRequests();
  // The loop runs over a list copy, so changes to State.NationalOrders during the loop do not
  // break the enumeration.
  foreach(var o in State.NationalOrders.Where(o=>!o.Approved&&!o.Closed&&!o.Recalled).ToList()){
   if(!TreatyValid(o.SellerId,o.BuyerId)){o.Closed=true;o.Status="协定无效，未扣款";continue;}
   if(o.DemandMandate){
    // A disabled system leaves the order open rather than closing it, so it is retried at a later
    // meeting.
    if(!Config.Enabled){o.Status="系统停用，暂停批准新批次；未扣款";continue;}
    var demands=State.NationalDemands.Where(d=>d.OrderId==o.Id).ToList();
    // Closes the order if its deadline has passed or any linked demand's town is gone, unowned, or
    // now held by a clan other than the one that filed the demand.
    if(Hour>o.Deadline||demands.Any(d=>{var t=Place(d.TownId);return t==null||t.OwnerClan==null||t.OwnerClan.StringId!=d.ClanId;})){o.Closed=true;o.Status="需求过期或城市易主，未扣款";continue;}
    // Seller approval is automatic unless the player leads the selling kingdom, in which case the
    // order waits for the player to confirm.
    if(!o.SellerApproved && Nation(o.SellerId).Leader!=Hero.MainHero)o.SellerApproved=true;
    if(!o.SellerApproved){o.Status="等待供货国领袖确认；尚未扣款";continue;}
    // An InvalidOperationException from either call keeps the order open with the exception
    // message as its status. Other exception types are not caught here.
    try{PrepareSupplyAllocation(o);ActivateDemandOrder(o);}catch(InvalidOperationException e){o.Status="等待："+e.Message;}
    continue;
   }
   if(Hour<o.MeetingDeadline)continue;
   // Both votes are re-tallied on every pass once the meeting deadline is reached.
   o.SellerApproved=NationalRules.Passed(o.SellerVotes);o.BuyerApproved=NationalRules.Passed(o.Votes);
   var buyer=House(o.BuyerId);var seller=House(o.SellerId);
   if(!o.SellerApproved||!o.BuyerApproved){o.Closed=true;o.Status="表决未通过，未扣款";continue;}
   if(o.Recipients.Any(a=>Place(a.TownId)==null||Place(a.TownId).MapFaction!=Nation(o.BuyerId))||o.Supply.Any(a=>Place(a.TownId)==null||Place(a.TownId).MapFaction!=Nation(o.SellerId))){o.Closed=true;o.Status="参与城市归属已变化，请重新议事；未扣款";continue;}
   long gross=(long)o.Quantity*o.UnitPrice;
   // Both houses must each hold the full gross. For example, 500 units at 40 needs 20000 in each
   // house. The order stays open until they do.
   if(buyer.Cash<gross||seller.Cash<gross){o.Status="表决通过，等待双方真实预算";continue;}
   // Each recipient depot must cover its share from cash not counted as player funds. For example,
   // 100 units at 40 needs Cash minus PlayerFunds of at least 4000.
   if(o.Recipients.Any(a=>{var depot=GetDepot(Place(a.TownId),true);return (long)a.Quantity*o.UnitPrice>depot.Cash-depot.PlayerFunds;})){o.Status="等待受益城市公共资金";continue;}
   // ApprovedAt is the anchor for the 90-day batching window in NationalBatchOrders.
   NationalRules.Activate(o,buyer,seller,State.Depots);o.ApprovedAt=Hour;
  }
 }
 private void AutoNationalProposals(){
  foreach(var h in State.Houses.Where(h=>h.AutoOrders&&h.TownId!=null)){
   var k=Nation(h.KingdomId);
   // The 168-hour gap allows at most one proposal round per house per week.
   if(!HouseAlive(h)||k.Leader==Hero.MainHero||Hour-h.LastOrderHour<168||h.Cash<10000)continue;
   // The timer is stamped before the search, so a round that finds no partner still waits a full
   // week.
   h.LastOrderHour=Hour;
   // Needs across the kingdom's cities are merged per item, and the item with the largest total
   // target comes first.
   var needs=NationalCities(h.KingdomId).SelectMany(d=>d.Needs).GroupBy(n=>n.ItemId).OrderByDescending(g=>g.Sum(n=>n.Target)).ToList();
   foreach(var need in needs){
    // Takes the first foreign house, in list order, that has a valid treaty and a city with
    // positive supply weight for the item.
    var s=State.Houses.FirstOrDefault(s=>s.KingdomId!=h.KingdomId&&s.TownId!=null&&TreatyValid(s.KingdomId,h.KingdomId)&&NationalCities(s.KingdomId).Any(d=>SupplyWeight(s,d,need.Key)>0));
    if(s==null)continue;var item=Item(need.Key);if(item==null||!NationalRawMaterials().Any(i=>i==item))continue;
    // The quantity is capped at 2000 and at what cash buys at item value. For example, cash 30000
    // at value 20 gives 1500. Cash is not reduced here, so each item starts from the same cap.
    int unitPrice=Math.Max(1,item.Value),qty=Math.Min(2000,h.Cash/unitPrice);
    // Ordinal town order makes the split among cities repeatable. Each city takes the smaller of
    // the remaining quantity and its own need.
    foreach(var dep in NationalCities(h.KingdomId).OrderBy(d=>d.TownId,StringComparer.Ordinal)){
     if(qty<=0)break;var t=Place(dep.TownId);int amount=Math.Min(qty,NeedForNational(dep,need.Key));
     if(t?.OwnerClan!=null&&amount>0&&!NationalDemandRules.Duplicate(State.NationalDemands,h.KingdomId,dep.TownId,need.Key)){
      State.NationalDemands.Add(new NationalDemand{Id="ctn_demand_"+Guid.NewGuid().ToString("N"),KingdomId=h.KingdomId,ClanId=t.OwnerClan.StringId,TownId=dep.TownId,PartnerId=s.KingdomId,ItemId=need.Key,Quantity=amount,MaxUnitPrice=unitPrice,Kind="贸易",Status="已批准",CreatedHour=Hour});qty-=amount;
     }
    }
   }
   // A failed consolidation is ignored; the demands already added stay recorded.
   try{ConsolidateApprovedDemands(h);}catch(InvalidOperationException){}
  }
 }
 internal bool TripHasOrder(LogisticsTrip t,string id)=>t.OrderId==id || (t.Manifest!=null&&t.Manifest.Any(m=>m.OrderId==id));
 private List<NationalOrder> NationalBatchOrders(NationalOrder order){
  if(!order.BatchRequired)return new List<NationalOrder>{order};
  // Gathers open, batchable orders with the same seller, buyer and item whose approval hours are
  // within ±2160 hours (90 days) of this order's.
  var orders=State.NationalOrders.Where(o=>o.SellerId==order.SellerId&&o.BuyerId==order.BuyerId&&o.ItemId==order.ItemId&&o.BatchRequired&&o.Status!="执行中"&&!o.Closed&&!o.Recalled&&o.ApprovedAt>=order.ApprovedAt-90*24&&o.ApprovedAt<=order.ApprovedAt+90*24).OrderBy(o=>o.ApprovedAt).ThenBy(o=>o.Id).ToList();
  if(string.IsNullOrEmpty(order.BatchId)){
   long total=orders.Sum(o=>(long)o.Quantity);
   // An unbatched group below the minimum returns an empty list, so nothing ships, and each
   // order's status shows the running total.
   if(total<NationalEscortRules.MinimumInternationalUnits){foreach(var o in orders)o.Status=$"国内集货；实际备货 {total}/2000 件";return new List<NationalOrder>();}
   // All gathered orders share one new batch id, which fixes the group for later calls.
   var id="nb_"+Guid.NewGuid().ToString("N");foreach(var o in orders)o.BatchId=id;
  }
  // An order that already has a batch ships only with the orders of that batch.
  else orders=orders.Where(o=>o.BatchId==order.BatchId).ToList();
  return orders;
 }
 private bool EnsureNationalBatchCapacity(NationalHouse house,MobileParty party,Settlement? at,List<NationalCargoAllocation> manifest){
  // Capacity is only topped up while the party is inside an unsieged town.
  if(at==null||!at.IsTown||at.IsUnderSiege||party.CurrentSettlement!=at)return false;
  if(manifest.Any(m=>Item(m.ItemId)==null))return false;
  // Item weight is floored at 0.1, so weightless goods still count toward the load.
  double needWeight=manifest.Sum(m=>m.Quantity*Math.Max(0.1,Item(m.ItemId).Weight));
  if(party.InventoryCapacity-CargoWeight(party)>=needWeight)return true;
  foreach(var r in at.ItemRoster.Where(r=>r.EquipmentElement.Item!=null&&r.EquipmentElement.Item.HasHorseComponent&&r.EquipmentElement.Item.HorseComponent.IsPackAnimal&&IsTradeItem(r.EquipmentElement.Item)).ToList()){
   var horse=r.EquipmentElement.Item;int unitPrice=Math.Max(1,at.Town.GetItemPrice(horse,null,false));
   // Purchases are bounded by stock, 500, the house's cash and the town's gold headroom below
   // int.MaxValue. For example, at price 200 with cash 15000 the bound is 75.
   int purchases=Math.Min(r.Amount,Math.Min(500,Math.Min(house.Cash/unitPrice,(int.MaxValue-at.Town.Gold)/unitPrice)));
   // Animals are bought one at a time, stopping as soon as free capacity covers the load.
   for(int i=0;i<purchases&&party.InventoryCapacity-CargoWeight(party)<needWeight;i++){
    house.Cash-=unitPrice;at.Town.ChangeGold(unitPrice);at.ItemRoster.AddToCounts(horse,-1);party.ItemRoster.AddToCounts(horse,1);
   }
   if(party.InventoryCapacity-CargoWeight(party)>=needWeight)return true;
  }
  return false;
 }
 private bool DeliverNationalManifest(LogisticsTrip trip,MobileParty party,NationalHouse seller){
  // Returns false only for an empty manifest. Every other path returns true, including deferred
  // handovers.
  var allocations=trip.Manifest??new List<NationalCargoAllocation>();if(allocations.Count==0)return false;
  var entries=new List<Tuple<NationalCargoAllocation,NationalOrder,int>>();
  var available=trip.Cargo.GroupBy(s=>s.ItemId).ToDictionary(g=>g.Key,g=>g.Sum(s=>s.Quantity));long totalValue=0;
  foreach(var allocation in allocations) {
   var order=State.NationalOrders.First(o=>o.Id==allocation.OrderId);
   if(order.Recalled||!TreatyValid(order.SellerId,order.BuyerId)){
    // One recalled order or broken treaty recalls every order on the manifest and turns the trip
    // back.
    foreach(var r in allocations.Select(m=>State.NationalOrders.First(o=>o.Id==m.OrderId)).Distinct().ToList())RecallNationalOrder(r);
    trip.Returning=true;trip.Recalled=true;return true;
   }
   // Cargo on hand is shared among allocations of the same item. For example, with 300 on hand, an
   // allocation of 200 and 150 left on the order, 150 is delivered and 150 stays available.
   available.TryGetValue(allocation.ItemId,out int onHand);int amount=Math.Min(onHand,Math.Min(allocation.Quantity,order.Quantity-order.Accepted));
   available[allocation.ItemId]=onHand-amount;
   // This check runs before any transfer, because goods and money move only in the second loop.
   if(order.Escrow<(long)amount*order.UnitPrice){trip.Status="交接预留不足，保留货物";return true;}
   totalValue+=(long)amount*order.UnitPrice;entries.Add(Tuple.Create(allocation,order,amount));
  }
  if(!entries.Any(x=>x.Item3>0)) {
   foreach(var o in entries.Select(x=>x.Item2).Distinct().ToList())RecallNationalOrder(o);
   trip.Returning=true;trip.Recalled=true;trip.Phase="货物损失返程";trip.Status="无货可交，关联订单召回退款，运输队真实返程";return true;
  }
  // Defers settlement when paying the seller would push its int cash past int.MaxValue.
  if(totalValue>int.MaxValue-seller.Cash){trip.Status="供货商行余额上限，等待结算";return true;}
  foreach(var entry in entries.Where(x=>x.Item3>0)) {
   NationalRules.Accept(entry.Item2,seller,entry.Item3);
   var delivered=Inventory.Take(trip.Cargo,entry.Item1.ItemId,entry.Item3);
   // The delivered stock leaves both the trip cargo and the party roster, then goes into the
   // order's imported inventory.
   party.ItemRoster.AddToCounts(Item(entry.Item1.ItemId),-entry.Item3);Inventory.Put(entry.Item2.Imported,delivered);NationalRules.AllocateReceipt(entry.Item2,entry.Item3);
  }
  trip.HandoverDone=true;trip.Returning=true;trip.Phase="返程";trip.Status="混合货单已交接，返城结算";return true;
 }
 public void OpenNationalTrade(){
  if(!SessionReady) { NationalEntryUnavailable("战役贸易数据尚未就绪，请稍后重试。"); return; }
  var k=Clan.PlayerClan?.Kingdom;
  if(k==null){ NationalEntryUnavailable("加入或建立王国后，才能查看本国国家商行。"); return; }
  IndexWorld();var h=House(k.StringId);var t=h==null?null:Place(h.TownId);
  // Houses are rebuilt once if the kingdom's house or its town is missing, not a town, or no
  // longer held by the kingdom.
  if(h==null||t==null||!t.IsTown||t.MapFaction!=k){
   RefreshHouses();
   h=House(k.StringId);t=h==null?null:Place(h.TownId);
  }
  if(h==null||t==null||!t.IsTown||t.MapFaction!=k){ NationalEntryUnavailable("本国暂无合法城市作为商行驻地。"); return; }
  if(!TradeDashboardScreen.Open(this,GetDepot(t,true),"总览")){ NationalEntryUnavailable("国家商行面板未能打开，请查看运行日志。"); return; }
  TradeDashboardScreen.Current.Model.SelectNational(h);
  Log.Write($"NATIONAL TRADE queued kingdom={k.StringId} town={t.StringId} manager={CanManageNational(h)}");
 }
 private void NationalEntryUnavailable(string reason){ Log.Write("NATIONAL TRADE unavailable: "+reason);InformationManager.DisplayMessage(new InformationMessage(reason));}
 public void AssignNationalLeader(NationalHouse h,NationalOrder o,Hero? leader){
  // The leader must be a living adult of the player's clan who is not a prisoner and not the
  // player. Only the seller house may assign one.
  if(!CanManageNational(h)||h.KingdomId!=o.SellerId||leader==null||leader.Clan!=Clan.PlayerClan||!leader.IsAlive||leader.IsChild||leader.IsPrisoner||leader==Hero.MainHero)throw new InvalidOperationException("需本家族可用成员或同伴。");
  o.LeaderId=leader.StringId;
 }
 public void NationalRecallFromUi(NationalHouse h,NationalOrder o){if(!CanManageNational(h)||(h.KingdomId!=o.BuyerId&&h.KingdomId!=o.SellerId))throw new InvalidOperationException("无国家订单权限。");RecallNationalOrder(o);}
 /// <summary>
 /// Village items with a positive production amount are combined with workshop products, filtered
 /// to trade items, and de-duplicated.
 /// </summary>
 public IEnumerable<ItemObject> NationalRawMaterials()=>Settlement.All.Where(s=>s.IsVillage&&s.Village!=null&&s.Village.VillageType!=null).SelectMany(s=>s.Village.VillageType.Productions).Where(p=>p.Item1!=null&&p.Item2>0).Select(p=>p.Item1).Concat(WorkshopProducts()).Where(IsTradeItem).Distinct();
 /// <summary>
 /// A null house yields no partners.
 /// </summary>
 public IEnumerable<NationalHouse> NationalDemandPartners(NationalHouse? house)=>State.Houses.Where(h=>house!=null&&h.KingdomId!=house.KingdomId&&HouseAlive(h)&&h.TownId!=null&&TreatyValid(h.KingdomId,house.KingdomId));
}
