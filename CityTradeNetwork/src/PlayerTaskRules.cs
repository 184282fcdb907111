/*
 * Holds per-town delivery and purchase lines for a player's task, along with the sizing and
 * pricing rules used to fill them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace CityTradeNetwork {
 public sealed class PlayerStopLine { public string ItemId; public int Target, Done; }
 public sealed class PlayerStopPlan { public string TownId; public List<PlayerStopLine> Deliveries=new List<PlayerStopLine>(), Purchases=new List<PlayerStopLine>(); public bool Adjusted, Completed, Skipped, Attempted; }
 public static class PlayerTaskRules {
  /// <summary>
  /// The product is checked, so overflow throws instead of wrapping, and the result is capped at
  /// 1000.
  /// </summary>
  public static int CargoCapacity(Settings settings){return Math.Min(1000,checked(settings.CargoUnits*settings.TradeVolumeMultiplier));}
  public static int DispatchBudget(Settings settings,bool operating){return checked(checked(settings.DispatchGold*settings.TradeVolumeMultiplier)+(operating?settings.AiOperatingGold:0));}
  /// <summary>
  /// Adds 10% and rounds up, is capped by ceiling, but never goes below the actual price. For
  /// example, actual 55 with ceiling 58 gives 58.
  /// </summary>
  public static int PlanningPrice(int actual,double ceiling){return (int)Math.Min(int.MaxValue,Math.Max(actual,Math.Min(ceiling,Math.Ceiling(actual*1.1))));}
  /// <summary>
  /// Takes the smallest of target, spare stock, the units the budget can buy, and capacity, with a
  /// floor of 0. A zero or negative price gives 0.
  /// </summary>
  public static int AvailableQuantity(int target,int stock,int reserve,long budget,int price,int capacity){return price<=0?0:(int)Math.Max(0,Math.Min(Math.Min(target,stock-reserve),Math.Min(budget/price,capacity)));}
  public static bool Complete(PlayerStopPlan plan){return plan.Deliveries.Concat(plan.Purchases).All(l=>l.Done>=l.Target);} public static bool HasTrade(PlayerStopPlan plan){return plan.Deliveries.Concat(plan.Purchases).Any(l=>l.Done>0);}
   /// <summary>
   /// Throws if the list is missing, if any stop is null, lacks a town or line lists, or repeats a
   /// town, or if any line lacks an item or has counts outside 0 ≤ Done ≤ Target.
   /// </summary>
   public static void Validate(List<PlayerStopPlan> plans){if(plans==null)throw new InvalidOperationException("玩家站点计划缺失。");if(plans.Any(p=>p==null||string.IsNullOrEmpty(p.TownId)||p.Deliveries==null||p.Purchases==null)||plans.Select(p=>p.TownId).Distinct().Count()!=plans.Count)throw new InvalidOperationException("玩家站点标识无效。");foreach(var p in plans)if(p.Deliveries.Concat(p.Purchases).Any(l=>l==null||string.IsNullOrEmpty(l.ItemId)||l.Target<0||l.Done<0||l.Done>l.Target))throw new InvalidOperationException("玩家站点采购或交货数量无效。");}
 }
}
