/*
 * Kingdom trade demands and their rules: a demand is open only while pending or approved and not
 * yet tied to an OrderId, duplicates are open demands for the same kingdom, town and item, and
 * validation throws InvalidOperationException on the first bad record or amount.
 */
using System;using System.Collections.Generic;using System.Linq;
using Newtonsoft.Json;
namespace CityTradeNetwork{
 [JsonObject(MemberSerialization.OptIn)]public sealed class NationalDemand{
  [JsonProperty]public string Id,KingdomId,ClanId,TownId,PartnerId,ItemId,Status="待审批",Kind="贸易",OrderId;
  [JsonProperty]public int Quantity,MaxUnitPrice;[JsonProperty]public double CreatedHour;
 }
 public static class NationalDemandRules{
  public static bool Pending(NationalDemand demand)=>demand!=null&&demand.Status=="待审批"&&string.IsNullOrEmpty(demand.OrderId);
  public static bool Approved(NationalDemand demand)=>demand!=null&&demand.Status=="已批准"&&string.IsNullOrEmpty(demand.OrderId);
  /// <summary>
  /// Closed demands, or demands already linked to an order, do not block a new one.
  /// </summary>
  public static bool Duplicate(IEnumerable<NationalDemand> demands,string kingdom,string town,string item)=>demands.Any(d=>d.KingdomId==kingdom&&d.TownId==town&&d.ItemId==item&&(Pending(d)||Approved(d)));
  public static int CheckAmount(int quantity,int price){
   if(quantity<=0||quantity>10000||price<=0)throw new InvalidOperationException("数量须为1至10000，最高单价须为正整数。");
   // The product is taken in long: 10000 units at 300000 gives 3,000,000,000, above int.MaxValue,
   // so it throws.
   long amount=(long)quantity*price;if(amount>int.MaxValue)throw new InvalidOperationException("本批货值超过账户上限，请缩小数量或单价。");return(int)amount;}
  public static void Validate(IEnumerable<NationalDemand> demands){
   if(demands==null)throw new InvalidOperationException("国家需求数据缺失。");var rows=demands.ToList();
   // A demand's partner must differ from its own kingdom, and Kind must equal the trade default.
   if(rows.Any(d=>d==null||string.IsNullOrEmpty(d.Id)||string.IsNullOrEmpty(d.KingdomId)||string.IsNullOrEmpty(d.ClanId)||string.IsNullOrEmpty(d.TownId)
       ||string.IsNullOrEmpty(d.ItemId)||string.IsNullOrEmpty(d.PartnerId)||d.KingdomId==d.PartnerId||d.Kind!="贸易")||rows.GroupBy(d=>d.Id).Any(g=>g.Count()>1))
    throw new InvalidOperationException("国家需求标识无效。");
   // Amounts are checked per row only after all identifiers and Id uniqueness pass.
   foreach(var d in rows)CheckAmount(d.Quantity,d.MaxUnitPrice);}
 }
}
