/*
 * Pure helpers for mixed loads: the supply still owed by a city allocation, loadable units, total
 * weight, and status text for one trip's load and how many trips it needs.
 */
using System;
namespace CityTradeNetwork {
 public sealed class MixedLoadRequest {
  public string OrderId;
  public int Quantity;
 }
 public static class MixedLoadRules {
  /// <summary>
  /// A null allocation yields 0; otherwise Quantity minus Collected, Dispatched and Lost, floored
  /// at 0.
  /// </summary>
  public static int SupplyRemaining(CityAllocation allocation)=>allocation==null?0:Math.Max(0,allocation.Quantity-allocation.Collected-allocation.Dispatched-allocation.Lost);
  public static int Loadable(int remaining,int marketStock)=>Math.Max(0,Math.Min(remaining,marketStock));
  public static int Weight(int units,float unitWeight){
   if(units<=0||unitWeight<=0)return 0;
   // Multiplying in double avoids int overflow, and large totals are capped at int.MaxValue.
   double total=(double)units*unitWeight;if(total>=int.MaxValue)return int.MaxValue;
   return(int)Math.Round(total,MidpointRounding.AwayFromZero);}
  public static string LoadText(int usedWeight,int capacity)=>capacity<=0?"本趟载重 "+usedWeight+" / 无临时队":"本趟载重 "+usedWeight+" / "+capacity;
  public static string SplitText(int usedWeight,int capacity){
   if(usedWeight<=0)return "尚未选择货单";
   if(capacity<=0)return "等待自动编队后计算分趟";
   if(usedWeight<=capacity)return "本趟可装完";
   // Example: weight 250 with capacity 100 gives ceil(2.5) = 3 trips and an excess of 150.
   int trips=(int)Math.Ceiling((double)usedWeight/capacity);
   return "超出 "+(usedWeight-capacity)+" 载重，需分 "+trips+" 趟";}
 }
}
