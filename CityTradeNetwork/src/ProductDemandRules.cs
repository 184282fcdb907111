/*
 * Sorts goods into demand groups, turns a town's prosperity into a daily demand per item and a
 * target stock, and moves values up or down along a fixed ladder of tiers.
 */
using System;
using System.Linq;
namespace CityTradeNetwork {
 public static class ProductDemandRules {
  public static readonly int[] Tiers={0,1,3,5,10,15,20,30};
  public static readonly double[] Shares={.35,.25,.15,.15,.05,.05};
  /// <summary>
  /// The order of checks matters: equipment goes first, then velvet and jewellery ahead of cloth,
  /// so for example a "velvet cloth" category lands in group 4.
  /// </summary>
  public static int Group(string category,bool equipment){if(equipment)return 5; string cat=(category??"").ToLowerInvariant(); if(cat.Contains("velvet")||cat.Contains("jewel"))return 4; if(cat.Contains("linen")||cat.Contains("felt")||cat.Contains("leather")||cat.Contains("garment")||cat.Contains("cloth"))return 1; if(cat.Contains("wine")||cat.Contains("beer")||cat.Contains("oil"))return 2; if(cat.Contains("tool")||cat.Contains("plank")||cat.Contains("wood"))return 3; return 0;}
  /// <summary>
  /// With prosperity 5000, percent 10, group 0, 2 members and unit value 200, the result is 500 ×
  /// 0.35 / 2 × 0.5 = 43.75. Items worth more than 100 are scaled down.
  /// </summary>
  public static double Daily(double prosperity,double percent,int group,int members,int unitValue){if(!CityConsumptionRules.Finite(prosperity)||!CityConsumptionRules.Finite(percent)||group<0||group>=Shares.Length||members<=0)return 0;return Math.Max(0,prosperity)*Math.Max(0,Math.Min(30,percent))/100.0*Shares[group]/members*Math.Min(1,100.0/Math.Max(1,unitValue));}
  /// <summary>
  /// Keeps 5 days of demand for groups 3 and above and 3 days for the rest, rounded up and capped
  /// at 100000.
  /// </summary>
  public static int Target(double daily,int group){return CityConsumptionRules.Finite(daily)&&daily>0?(int)Math.Min(100000,Math.Ceiling(daily*(group>=3?5:3))):0;}
  /// <summary>
  /// Moving down gives the largest tier below the value, or 0. Moving up gives the next tier above,
  /// and stops at 30: for example, 12 gives 10 or 15.
  /// </summary>
  public static int Step(double value,int direction){if(direction<=0)return Tiers.Where(t=>t<value).DefaultIfEmpty(0).Max();return Tiers.FirstOrDefault(t=>t>value)!=0?Tiers.First(t=>t>value):Tiers[Tiers.Length-1];}
 }
}
