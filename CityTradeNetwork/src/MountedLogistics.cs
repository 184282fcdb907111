/*
 * Per-party caravan upgrade profile plus rules for upgrade cost, missing count against a target
 * capped at 60, speed bonus and profile validation.
 */
using System;using System.Collections.Generic;using System.Linq;
using Newtonsoft.Json;
namespace CityTradeNetwork {
 [JsonObject(MemberSerialization.OptIn)]
 public sealed class MountedCaravan {
  [JsonProperty] public string PartyId,Status="普通";
  [JsonProperty] public bool Upgraded,Hold;
  [JsonProperty] public int Target;
 }
 public static class MountedRules {
  public const int UpgradeCost=20000;
  public static int Missing(int target,int actual)=>Math.Max(0,Math.Min(60,target)-Math.Max(0,actual));
  /// <summary>
  /// A quarter of speed, never lifting the total past 8: speed 6 gives 1.5, speed 7 gives only 1.
  /// </summary>
  public static float SpeedBonus(float speed)=>float.IsNaN(speed)||float.IsInfinity(speed)||speed<=0?0:Math.Max(0,Math.Min(speed*.25f,8-speed));
  /// <summary>
  /// Rejects a null list, null entries, empty PartyId, Target outside 0–60 and repeated PartyIds.
  /// </summary>
  public static void Validate(List<MountedCaravan> profiles){if(profiles==null||profiles.Any(p=>p==null||string.IsNullOrEmpty(p.PartyId)||p.Target<0||p.Target>60)||profiles.Select(p=>p.PartyId).Distinct().Count()!=profiles.Count)throw new InvalidOperationException("商队整备记录无效。");}
 }
}
