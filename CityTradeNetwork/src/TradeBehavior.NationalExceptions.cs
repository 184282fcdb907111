/*
 * Handles national trade orders and houses when a beneficiary city changes hands or a kingdom
 * disappears. Ownership changes cancel affected city receipts at once, and
 * ProcessNationalExceptions repeats the same checks on every pass, liquidates houses of eliminated
 * kingdoms and moves their stock into market batches. ProcessNationalMarkets sells those batches
 * unit by unit under a shared budget, and DistributeNationalEstates moves leftover cash into town
 * depots once no outside claims remain. Logistics parties of a liquidating house are cleared at a
 * legal town through ClearEstateTrip. Stock and cash always pass through NationalRules and
 * Inventory.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Text; using Newtonsoft.Json; using Newtonsoft.Json.Serialization; using HarmonyLib;
using TaleWorlds.CampaignSystem; using TaleWorlds.CampaignSystem.Actions; using TaleWorlds.CampaignSystem.CampaignBehaviors; using TaleWorlds.CampaignSystem.Conversation; using TaleWorlds.CampaignSystem.Encounters; using TaleWorlds.CampaignSystem.GameMenus; using TaleWorlds.CampaignSystem.GameState; using TaleWorlds.CampaignSystem.Map; using TaleWorlds.CampaignSystem.Naval; using TaleWorlds.CampaignSystem.Overlay; using TaleWorlds.CampaignSystem.Party; using TaleWorlds.CampaignSystem.Roster; using TaleWorlds.CampaignSystem.Settlements; using TaleWorlds.Core; using TaleWorlds.Core.ImageIdentifiers; using TaleWorlds.Engine.Screens; using TaleWorlds.InputSystem; using TaleWorlds.Library; using TaleWorlds.Localization; using TaleWorlds.MountAndBlade; using TaleWorlds.MountAndBlade.CampaignBehaviors; using TaleWorlds.ObjectSystem; using TaleWorlds.ScreenSystem; using TaleWorlds.SaveSystem;
namespace CityTradeNetwork {
public sealed partial class TradeBehavior : CampaignBehaviorBase {
 /// <summary>
 /// Runs when a town changes owner and cancels receipts that the town can no longer take under its
 /// buyer's nation.
 /// </summary>
 void OnNationalCityOwnerChanged(Settlement city, bool openToClaim, Hero newOwner, Hero oldOwner, Hero capturer, ChangeOwnerOfSettlementAction.ChangeOwnerOfSettlementDetail detail) {
  if(!SessionReady || city==null || !city.IsTown) return;
  Safe("National city ownership",()=>{
   // Only approved, open orders whose buyer nation no longer matches the town's faction are
   // touched.
   foreach(NationalOrder o in State.NationalOrders.Where(f=>f.Approved&&!f.Closed&&city.MapFaction!=Nation(f.BuyerId))){NationalHouse b=House(o.BuyerId); if(b==null)continue;
    foreach(CityAllocation a in o.Recipients.Where(m=>m.TownId==city.StringId&&!m.Cancelled&&(m.Delivered<m.Quantity||m.ReservedCash>0))){
     // The refund goes to the new owner clan's leader. The disposition stays null when the buyer
     // house can be managed, so the choice is left to SetReceiptDisposition; otherwise it is "留存".
     Hero ownerLeader=city.OwnerClan==null?null:city.OwnerClan.Leader;NationalRules.CancelReceipt(a,ownerLeader==null?null:ownerLeader.StringId,CanManageNational(b)?null:"留存");
     // Pickup ("提货") trips from this town are turned back, unless they are held in asset custody.
     foreach(LogisticsTrip t in State.Logistics.Where(t=>!t.Closed&&!t.AssetCustody&&t.OrderId==o.Id&&t.Task=="提货"&&t.OriginTownId==a.TownId)){t.Returning=true;t.Recalled=true;}}}
  });
 }
 void ProcessNationalExceptions() {
  // The liquidation town falls back from TownId to LastTownId to the first trip origin of that
  // kingdom, and may end up null. In that case QueueNationalMarket does nothing. Stock is queued
  // on every pass while Liquidating is set.
  foreach(NationalHouse h in State.Houses){Kingdom k=Nation(h.KingdomId); if(!h.Liquidating&&(k==null||k.IsEliminated)){h.Liquidating=true;h.LiquidationTownId=h.TownId??h.LastTownId??State.Logistics.Where(t=>t.KingdomId==h.KingdomId).Select(t=>t.OriginTownId).FirstOrDefault();h.DispatchEnabled=false;h.Status="国家灭亡，市场清算中";Log.Write("NATIONAL LIQUIDATION kingdom="+h.KingdomId+" town="+h.LiquidationTownId);} if(h.Liquidating)QueueNationalMarket(h,h.Stock,Place(h.LiquidationTownId),"灭国库存清算");}
  foreach(NationalOrder o in State.NationalOrders.Where(o=>o.Approved&&!o.Closed).ToList()){
   // Orders missing either house are left untouched, so their assets stay in place.
   NationalHouse b=House(o.BuyerId),s=House(o.SellerId); if(b==null||s==null){o.Status="缺少国家商行，保留订单资产";continue;}
   // A receipt is cancelled when it still owes goods or holds cash and its buyer house is dead,
   // its town is missing, or the town has left the buyer's faction. A liquidating buyer forces
   // "市场".
   foreach(CityAllocation a in o.Recipients){Settlement city=Place(a.TownId); if(!a.Cancelled&&(a.Delivered<a.Quantity||a.ReservedCash>0)&&(!HouseAlive(b)||city==null||city.MapFaction!=Nation(o.BuyerId))){Hero c=city==null||city.OwnerClan==null?null:city.OwnerClan.Leader;NationalRules.CancelReceipt(a,c==null?null:c.StringId,b.Liquidating?"市场":CanManageNational(b)?null:"留存");Log.Write("RECEIPT CANCEL order="+o.Id+" town="+a.TownId+" refund="+a.ReservedCash+" hero="+a.RefundHeroId);}
    // Runs on every pass for all cancelled receipts, including older ones. RefundCapturedCity and
    // DisposeCancelledReceipt return early once nothing is left.
    if(a.Cancelled){if(b.Liquidating)a.Disposition="市场";else if(a.Disposition==null&&!CanManageNational(b))a.Disposition="留存";RefundCapturedCity(o,a);foreach(LogisticsTrip t in State.Logistics.Where(t=>!t.Closed&&!t.AssetCustody&&t.OrderId==o.Id&&t.Task=="提货"&&t.OriginTownId==a.TownId)){t.Returning=true;t.Recalled=true;t.Status="受益城市失效，返商行清算";}DisposeCancelledReceipt(o,a,b);}}
   if(!HouseAlive(b)||!HouseAlive(s))RecallNationalOrder(o);}
  // Consigned stock of liquidating kingdoms in any depot is also routed to a market in that
  // depot's town.
  foreach(Depot d in State.Depots.ToList())foreach(NationalConsignment c in d.Consignments){NationalHouse h=House(c.KingdomId);if(h!=null&&h.Liquidating)QueueNationalMarket(h,c.Stock,Place(d.TownId),"灭国代售库存清算");}
 }
 /// <summary>
 /// Pays reserved cash back to the refund hero and records the payment in the town's depot.
 /// </summary>
 void RefundCapturedCity(NationalOrder o, CityAllocation a) {
  // NationalRules.RefundCity adjusts left. For example, if it raises left from 1000 to 1300, the
  // hero gains 300 below.
  if(a.ReservedCash==0) return; Hero h=Hero.AllAliveHeroes.FirstOrDefault(x=>x.StringId==a.RefundHeroId); if(h==null) return; if(h.Gold<0) return; int before=h.Gold,left=before; int refund=NationalRules.RefundCity(a,ref left); if(refund<=0) return;
  h.ChangeHeroGold(left-before); Settlement city=Place(a.TownId); if(city!=null)Record(GetDepot(city,true),null,city,null,"城市易主预留退款",0,0,refund,0,0,"收款领主 "+a.RefundHeroId+"；订单 "+o.Id+"；剩余待退 "+a.ReservedCash);
 }
 void DisposeCancelledReceipt(NationalOrder o,CityAllocation a,NationalHouse h){
  // Does nothing without ready goods or a chosen disposition. The goods go to a market batch when
  // the house is liquidating or the disposition is "市场", and this needs a town not under siege.
  // Otherwise they return to the house stock.
  if(a.Ready<=0||string.IsNullOrEmpty(a.Disposition))return;Settlement d=Place(h.Liquidating?h.LiquidationTownId:h.TownId);if(!h.Liquidating&&!LegalHouseTown(h,d))return;if(h.Liquidating||a.Disposition=="市场"){if(d==null||!d.IsTown||d.IsUnderSiege)return;NationalMarketBatch b=MarketBatch(h,d,"失效城市订单余货");NationalRules.DisposeReceipt(o,a,b.Stock);}else NationalRules.DisposeReceipt(o,a,h.Stock);
 }
 /// <summary>
 /// Finds or creates the batch keyed by kingdom, town and reason, so repeated calls merge into one
 /// batch.
 /// </summary>
 NationalMarketBatch MarketBatch(NationalHouse h,Settlement at,string reason){NationalMarketBatch b=State.NationalMarkets.FirstOrDefault(x=>x.KingdomId==h.KingdomId&&x.TownId==at.StringId&&x.Reason==reason);if(b==null){b=new NationalMarketBatch{Id="ctn_market_"+Guid.NewGuid().ToString("N"),KingdomId=h.KingdomId,TownId=at.StringId,Reason=reason};State.NationalMarkets.Add(b);}return b;}
 /// <summary>
 /// Moves the full count of every distinct item from source into the batch.
 /// </summary>
 void QueueNationalMarket(NationalHouse h,List<Stock> source,Settlement at,string reason){if(!source.Any()||at==null||!at.IsTown)return;NationalMarketBatch b=MarketBatch(h,at,reason);foreach(string item in source.Select(s=>s.ItemId).Distinct().ToList())Inventory.Move(source,b.Stock,item,Inventory.Count(source,item));}
 void ProcessNationalMarkets() {
  // One budget of 128 unit sales per call is shared across all batches.
  int budget=128;
  // Proceeds go to the batch cash while the house is liquidating, and to the house cash otherwise.
  // A sale refused by SellMarketUnit stops that item. The town roster gains the unit and the town
  // gold drops by the price.
  foreach(NationalMarketBatch b in State.NationalMarkets.Where(b=>b.Stock.Any()).ToList()){NationalHouse h=House(b.KingdomId);Settlement city=Place(b.TownId);if(h==null||city==null||!city.IsTown||city.IsUnderSiege)continue;Depot d=GetDepot(city,true);foreach(string id in b.Stock.Select(s=>s.ItemId).Distinct().ToList()){ItemObject it=Item(id);if(it==null)continue;while(budget>0&&Inventory.Count(b.Stock,id)>0){int p=Price(city,it,null,false);int cash=h.Liquidating?b.Cash:h.Cash;int townGold=city.SettlementComponent.Gold;Stock s;if(!NationalRules.SellMarketUnit(b,id,p,ref townGold,ref cash,out s))break;city.ItemRoster.AddToCounts(it,1);city.SettlementComponent.ChangeGold(-p);if(h.Liquidating)b.Cash=cash;else h.Cash=cash;budget--;Record(d,null,city,id,"国家清算市场销售",1,p,p,s.Basis,0,"货款归国家清算账户，非本城经营收益；成本差额 "+(p-s.Basis)+"；"+b.Reason+"；"+b.Id);}if(budget==0)return;}}
 }
 void DistributeNationalEstates() {
  // A house with open third-party claims, or with an escort still open or not fully paid, keeps
  // all its cash. Otherwise house cash goes to the liquidation town's depot and batch cash to each
  // batch town's depot, as long as the town is not under siege.
  foreach(NationalHouse h in State.Houses.Where(h=>h.Liquidating)){bool hasOpenClaims=NationalRules.EstateHasThirdPartyClaims(h,State.NationalOrders)||State.Logistics.Any(t=>t.Escort!=null&&t.KingdomId==h.KingdomId&&(!t.Escort.Closed||t.Escort.Paid<t.Escort.TotalDue));Settlement city=Place(h.LiquidationTownId);if(hasOpenClaims)continue;if(city!=null&&city.IsTown&&!city.IsUnderSiege){Depot d=GetDepot(city,true);int n=NationalRules.TransferAvailable(ref h.Cash,ref d.Cash);if(n>0)Record(d,null,city,null,"灭国商行清算归集",0,0,n,0,0,"公共资金；国家 "+h.KingdomId);}
   foreach(NationalMarketBatch b in State.NationalMarkets.Where(b=>b.KingdomId==h.KingdomId&&b.Cash>0)){Settlement town=Place(b.TownId);if(town!=null&&town.IsTown&&!town.IsUnderSiege){Depot d=GetDepot(town,true);int n=NationalRules.TransferAvailable(ref b.Cash,ref d.Cash);if(n>0)Record(d,null,town,null,"灭国商行市场余资归集",0,0,n,0,0,"公共资金；"+b.Id);}}}
 }
 /// <summary>
 /// A town is legal when it is not besieged and the party's faction is not at war with it.
 /// </summary>
 bool LegalLiquidationTown(MobileParty p,Settlement at) {
  return at!=null&&at.IsTown&&!at.IsUnderSiege&&p.MapFaction!=null&&at.MapFaction!=null&&!FactionManager.IsAtWarAgainstFaction(p.MapFaction,at.MapFaction);
 }
 /// <summary>
 /// Prefers the trip's own target during the "灭国清算" phase, then the house liquidation town, then
 /// the nearest legal settlement.
 /// </summary>
 Settlement LiquidationTarget(NationalHouse h,MobileParty p,LogisticsTrip t) {
  Settlement target=Place(t.TargetTownId);
  if(t.Phase=="灭国清算"&&LegalLiquidationTown(p,target))return target;
  target=Place(h.LiquidationTownId);if(LegalLiquidationTown(p,target))return target;
  // Only finite, non-negative distances under the cutoff count. Ties are broken by StringId so the
  // pick is stable.
  return Settlement.All.Where(s=>LegalLiquidationTown(p,s)).Select(s=>new{City=s,Distance=LiquidationDistance(p,s)}).Where(s=>!float.IsNaN(s.Distance)&&!float.IsInfinity(s.Distance)&&s.Distance>=0f&&s.Distance<1.7014117E+38f).OrderBy(s=>s.Distance).ThenBy(s=>s.City.StringId).Select(s=>s.City).FirstOrDefault();
 }
 float LiquidationDistance(MobileParty p,Settlement city) {
  // Parties at sea or able to sail measure distance over all navigation types.
  return Campaign.Current.Models.MapDistanceModel.GetDistance(p,city,false,p.IsCurrentlyAtSea||p.HasNavalNavigationCapability?MobileParty.NavigationType.All:MobileParty.NavigationType.Default,out _);
 }
 void ClearEstateTrip(LogisticsTrip t,MobileParty p,NationalOrder o,NationalHouse h,Settlement at) {
  // Acts only once the party is inside a legal liquidation town.
  if(!LegalLiquidationTown(p,at)||p.CurrentSettlement!=at)return;
  // Trips already in custody only hold position on later calls.
  if(t.AssetCustody){t.Status="清算完成，船只与护卫在港保管";p.SetMoveModeHold();return;}
  if(t.Escort!=null&&!t.Escort.Closed)CloseNationalEscort(t,"recall");
  NationalMarketBatch market=MarketBatch(h,at,"灭国在途队伍清算");
  // Open pickup trips release their reservation against the matching recipient. Open supply trips
  // undo dispatched quantity and count missing cargo as lost.
  if(t.Task=="提货"&&!t.ReservationReleased)NationalRules.ClearPickupForMarket(o.Recipients.First(a=>a.TownId==t.OriginTownId),t,Inventory.Units(t.Cargo));
  else if(t.Task=="供货"&&!t.HandoverDone){CityAllocation a=o.Supply.First(x=>x.TownId==t.OriginTownId);a.Dispatched=Math.Max(0,a.Dispatched-t.Quantity);a.Lost+=Math.Max(0,t.Quantity-Inventory.Units(t.Cargo));t.HandoverDone=true;}
  UnloadLogistics(t,p,market.Stock);
  // Party trade gold moves into the market cash. If some cannot be moved, the call stops here and
  // retries on a later call.
  int cash=Math.Max(0,p.PartyTradeGold);NationalRules.TransferAvailable(ref cash,ref market.Cash);p.PartyTradeGold=cash;if(cash>0){t.Status="已到清算城，运营余款等待入账";return;}
  // Ship parties keep their food aboard, and all other goods go to market stock.
  foreach(ItemRosterElement e in p.ItemRoster.ToList()){ItemObject item=e.EquipmentElement.Item;if(item!=null&&e.Amount>0&&(!p.Ships.Any()||!item.IsFood)){Inventory.Put(market.Stock,new Stock{ItemId=item.StringId,Quantity=e.Amount,Source="灭国运输余资"});p.ItemRoster.AddToCounts(e.EquipmentElement,-e.Amount);}}
  // Ship parties are not disbanded: their heroes leave, and the trip switches to custody.
  if(p.Ships.Any()){ReleaseEstateHeroes(p,at);t.AssetCustody=true;t.Cash=0;t.Status="清算完成，首领已释放，船只与护卫在港保管";p.SetMoveModeHold();return;}
  // EstateSettled stops regular troops from being added to house assets twice.
  if(!t.EstateSettled){foreach(TroopRosterElement r in p.MemberRoster.GetTroopRoster().Where(r=>!r.Character.IsHero).ToList()){h.Assets.Add(new TransportAsset{CharacterId=r.Character.StringId,TownId=at.StringId,Count=r.Number,Wounded=r.WoundedNumber,Xp=r.Xp});p.MemberRoster.AddToCounts(r.Character,-r.Number,false,-r.WoundedNumber,-r.Xp,true,-1);}t.EstateSettled=true;}
  ReleaseEstateHeroes(p,at);t.Closed=true;t.Cash=0;t.Status="灭国物流已到城清算，人员原地留存";
  // The quest and AI holds are cleared before the party is disbanded at the town.
  p.SetPartyUsedByQuest(false);p.Ai.SetDoNotMakeNewDecisions(false);DestroyPartyAction.ApplyForDisbanding(p,at);
 }
 void ReleaseEstateHeroes(MobileParty p,Settlement at) {
  List<Hero> heroes=p.MemberRoster.GetTroopRoster().Where(r=>r.Character.IsHero).Select(r=>r.Character.HeroObject).ToList();
  // The leader is removed before hero members are taken out of the roster.
  if(p.LeaderHero!=null)p.RemovePartyLeader();
  foreach(Hero hero in heroes.Where(hero=>hero.IsAlive&&!hero.IsPrisoner)){p.MemberRoster.AddToCounts(hero.CharacterObject,-1);EnterSettlementAction.ApplyForCharacterOnly(hero,at);}
 }
 /// <summary>
 /// Records the player's one-time choice for a cancelled receipt and applies it at once.
 /// </summary>
 public void SetReceiptDisposition(NationalOrder o,CityAllocation a,string choice) {
  NationalHouse h=House(o.BuyerId);
  // Throws unless the house can be managed, the receipt belongs to the order, is cancelled and has
  // no choice yet, and choice is "留存" or "市场".
  if(!CanManageNational(h)||!o.Recipients.Contains(a)||!a.Cancelled||a.Disposition!=null||(choice!="留存"&&choice!="市场"))throw new InvalidOperationException("无权处理该城市余货，或已经作出选择。");
  a.Disposition=choice;DisposeCancelledReceipt(o,a,h);
 }
}
}
