/*
 * Keeps the accounts of national escort contracts: NationalEscortRules checks funds, opens a
 * contract and reserves cash for it, then collects headcount, distance and defence events while it
 * runs, and closes it with a payout and a reputation change. Distance segments and defence events
 * are keyed by id, so repeated reports of the same event are ignored. After Close, Pay moves money
 * to the hero from the contract's reserve first and then from the house. Release returns any
 * reserve that is left, but only once the amount due has been paid in full.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.SaveSystem;
namespace CityTradeNetwork {
 /// <summary>
 /// Mutable state for one escort job. Validate rejects any BaseFee, DistanceRate or VictoryFee
 /// other than the defaults set here.
 /// </summary>
 public sealed class NationalEscortContract {
  public string Id, TripId, OrderId, KingdomId, HeroId, EscortPartyId; public bool Player, Closed; public int Version=1, OriginalPeople, ObservedPeople, LostPeople, TolerancePercent=60, BaseFee=10000, DistanceRate=3, VictoryFee=1000, ReservedCash;
  public double Distance, LastSampleHour=-1, StartedHour, SampleX, SampleY, PendingDistance; public bool HasSample, SampleAtSea; public string Result, Status; public double Completion; public long TotalDue, Paid; public int ReputationChange; public bool ReputationApplied, AiReleased, Following, EarlyReturn;
  public double ExpectedDistance, OutboundDistance, OutboundProgress, ReturnProgress, FurthestOutbound, ReturnStartDistance; public bool ReturnLegStarted;
  public List<string> DefenseEvents=new List<string>(), DistanceSegments=new List<string>(), People=new List<string>(); public string PendingBattleId; public bool PendingDefender, PendingParticipated, PendingEscortInitiated;
 }
 public static class NationalEscortRules {
  public const int InitialCapital=500000, MinimumTroops=200, MinimumInternationalUnits=2000;
  /// <summary>
  /// The first batch needs at least 2000 units, and later batches need only one. For example, 1500
  /// available gives false before the first launch and true after it.
  /// </summary>
  public static bool CanLaunchBatch(int available,bool batchAlreadyLaunched){return available>0 && (batchAlreadyLaunched || available>=MinimumInternationalUnits);}
  /// <summary>
  /// Rounds to the nearest 10, with halves rounded up, then clamps to 30..80: 45 becomes 50, 84
  /// becomes 80 and 10 becomes 30.
  /// </summary>
  public static int NormalizeTolerance(int value){return Math.Max(30,Math.Min(80,(int)Math.Round(value/10.0,MidpointRounding.AwayFromZero)*10));}
  /// <summary>
  /// An empty commissioning kingdom never counts as the same kingdom.
  /// </summary>
  public static bool SameKingdom(string commissioningKingdom,string escortKingdom){return !string.IsNullOrEmpty(commissioningKingdom)&&commissioningKingdom==escortKingdom;}
  /// <summary>
  /// The outbound and return legs are each worth half. With outbound 100, outbound progress 100 and
  /// return progress 40, completion is 140/200 = 0.7. Non-finite progress counts as 0.
  /// </summary>
  public static double Completion(double outboundDistance,double outboundProgress,double returnProgress){if(double.IsNaN(outboundDistance)||double.IsInfinity(outboundDistance)||outboundDistance<=0)return 0;double o=double.IsNaN(outboundProgress)||double.IsInfinity(outboundProgress)?0:Math.Max(0,Math.Min(outboundDistance,outboundProgress));double r=double.IsNaN(returnProgress)||double.IsInfinity(returnProgress)?0:Math.Max(0,Math.Min(outboundDistance,returnProgress));return Math.Max(0,Math.Min(1,(o+r)/(2*outboundDistance)));}
  /// <summary>
  /// Pays at most once. The grant is cut short so cash never passes int.MaxValue, but recognized is
  /// still set to true.
  /// </summary>
  public static int Seed(ref int cash,ref bool recognized){if(recognized)return 0;if(cash<0)throw new InvalidOperationException("国家商行余额无效。");int paid=Math.Min(InitialCapital,int.MaxValue-cash);cash+=paid;recognized=true;return paid;}
  /// <summary>
  /// The grant can be paid in parts. InitialCapitalPaid keeps the running total, so a later call
  /// pays the rest, and InitialCapitalGranted becomes true only when the whole 500000 has been
  /// paid.
  /// </summary>
  public static int SeedHouse(NationalHouse house){if(house.InitialCapitalGranted)return 0;if(house.Cash<0||house.InitialCapitalPaid<0||house.InitialCapitalPaid>InitialCapital)throw new InvalidOperationException("国家商行初始拨款记录无效。");int paid=Math.Min(InitialCapital-house.InitialCapitalPaid,int.MaxValue-house.Cash);house.Cash+=paid;house.InitialCapitalPaid+=paid;house.InitialCapitalGranted=house.InitialCapitalPaid==InitialCapital;return paid;}
  /// <summary>
  /// Reserve is 10000 + ceil(expected × 3) + 2000, so expected 1234.5 reserves 15704. All checks
  /// throw before cash is touched, and the reserve is taken from cash only after that.
  /// </summary>
  public static NationalEscortContract Begin(string id,string tripId,string orderId,string kingdomId,string heroId,string escortPartyId,bool player,int originalPeople,int tolerance,double expectedDistance,ref int cash){if(string.IsNullOrEmpty(id)||string.IsNullOrEmpty(tripId)||string.IsNullOrEmpty(orderId)||string.IsNullOrEmpty(kingdomId)||string.IsNullOrEmpty(heroId)||string.IsNullOrEmpty(escortPartyId)||originalPeople<=0||cash<0||double.IsNaN(expectedDistance)||double.IsInfinity(expectedDistance)||expectedDistance<0)throw new InvalidOperationException("护送合同资料无效。");double reserve=10000+Math.Ceiling(expectedDistance*3)+2000;if(reserve>int.MaxValue||cash<reserve)throw new InvalidOperationException("国家商行护送预算不足，请先投资或等待。");var c=new NationalEscortContract{Id=id,TripId=tripId,OrderId=orderId,KingdomId=kingdomId,HeroId=heroId,EscortPartyId=escortPartyId,Player=player,OriginalPeople=originalPeople,ObservedPeople=originalPeople,TolerancePercent=NormalizeTolerance(tolerance),ReservedCash=(int)reserve,Status="护送中"};cash-=c.ReservedCash;return c;}
  /// <summary>
  /// Removes empty and duplicate ids and clamps counts and distance, so that later checks see valid
  /// ranges.
  /// </summary>
  public static void Normalize(NationalEscortContract c){if(c==null)return;c.DefenseEvents=(c.DefenseEvents??new List<string>()).Where(x=>!string.IsNullOrEmpty(x)).Distinct().ToList();c.DistanceSegments=(c.DistanceSegments??new List<string>()).Where(x=>!string.IsNullOrEmpty(x)).Distinct().ToList();c.TolerancePercent=NormalizeTolerance(c.TolerancePercent);c.OriginalPeople=Math.Max(0,c.OriginalPeople);c.ObservedPeople=Math.Max(0,c.ObservedPeople);c.LostPeople=Math.Max(0,Math.Min(c.OriginalPeople,c.LostPeople));if(double.IsNaN(c.Distance)||double.IsInfinity(c.Distance)||c.Distance<0)c.Distance=0;}
  /// <summary>
  /// Only drops in headcount count as losses. For example, with 100 people at the start, seeing 90
  /// adds 10 lost, then 95 only moves the baseline, then 80 brings the loss to 25. Losses never
  /// exceed OriginalPeople.
  /// </summary>
  public static void ObservePeople(NationalEscortContract c,int totalPeople){if(c==null||c.Closed)return;totalPeople=Math.Max(0,totalPeople);int departed=Math.Max(0,c.ObservedPeople-totalPeople);c.LostPeople=(int)Math.Min(c.OriginalPeople,(long)c.LostPeople+departed);c.ObservedPeople=totalPeople;}
  /// <summary>
  /// A segment id is counted once, and additions that would push the total past 1e9 are refused.
  /// </summary>
  public static bool RecordDistance(NationalEscortContract c,double distance,bool eligible,string segmentId){if(c==null||c.Closed||!eligible||distance<=0||double.IsNaN(distance)||double.IsInfinity(distance)||string.IsNullOrEmpty(segmentId)||c.DistanceSegments.Contains(segmentId))return false;double next=c.Distance+distance;if(double.IsInfinity(next)||next>1000000000)return false;c.Distance=next;c.DistanceSegments.Add(segmentId);return true;}
  /// <summary>
  /// A defence counts only if the caravan defended, the escort took part and the side won, and the
  /// escort did not start the fight.
  /// </summary>
  public static bool RecordDefense(NationalEscortContract c,string eventId,bool caravanDefender,bool escortParticipated,bool victory,bool escortInitiated){if(c==null||c.Closed||string.IsNullOrEmpty(eventId)||!caravanDefender||!escortParticipated||!victory||escortInitiated||c.DefenseEvents.Contains(eventId))return false;c.DefenseEvents.Add(eventId);return true;}
  /// <summary>
  /// The full fee is paid while losses stay within tolerance. After that it scales with the
  /// survivors: 100 people, tolerance 60 and 70 lost gives 10000×30×100/4000 = 7500.
  /// </summary>
  public static int EffectiveBase(NationalEscortContract c){if(c==null||c.OriginalPeople<=0)return 0;int lost=Math.Max(0,Math.Min(c.OriginalPeople,c.LostPeople));long allowed=(long)c.OriginalPeople*c.TolerancePercent;if(lost*100L<=allowed)return c.BaseFee;long denom=(long)c.OriginalPeople*(100-c.TolerancePercent);if(denom<=0)return 0;return (int)((long)c.BaseFee*(c.OriginalPeople-lost)*100/denom);}
  /// <summary>
  /// While the contract is open this is a running estimate, and once it is closed it returns the
  /// stored TotalDue.
  /// </summary>
  public static long Estimate(NationalEscortContract c){if(c==null)return 0;if(c.Closed)return c.TotalDue;return EffectiveBase(c)+(long)Math.Floor(c.Distance*c.DistanceRate)+(long)c.DefenseEvents.Count*c.VictoryFee;}
  /// <summary>
  /// Capture overrides the given result, and losing everyone forces "destroyed". Only the base fee
  /// is scaled by completion, not the distance or victory fees. An early return at completion 0.45
  /// costs ceil(5.5) = 6 reputation.
  /// </summary>
  public static bool Close(NationalEscortContract c,string result,double completion,bool captured){if(c==null||c.Closed)return false;if(captured)result="captured";else if(c.OriginalPeople<=0||c.LostPeople>=c.OriginalPeople)result="destroyed";if(result!="success"&&result!="early"&&result!="recall"&&result!="destroyed"&&result!="captured")throw new InvalidOperationException("护送合同终止原因无效。");if(double.IsNaN(completion)||double.IsInfinity(completion))completion=0;c.Completion=result=="success"?1:Math.Max(0,Math.Min(1,completion));c.Result=result;c.Closed=true;if(result=="destroyed"||result=="captured"){c.TotalDue=0;c.ReputationChange=result=="captured"?0:-10;c.Status=result=="captured"?"被俘结束，不扣信誉":"运输队覆没，任务失败";}else{int basePay=(int)Math.Floor(EffectiveBase(c)*c.Completion);c.TotalDue=basePay+(long)Math.Floor(c.Distance*c.DistanceRate)+(long)c.DefenseEvents.Count*c.VictoryFee;c.ReputationChange=result=="success"?5:result=="early"?-(int)Math.Ceiling(10*(1-c.Completion)):0;c.Status=result=="success"?"完整护送已结算":result=="early"?"提前返程已交接":"国家召回已交接";}return true;}
  /// <summary>
  /// Normalizes first, then throws on any field outside its allowed range.
  /// </summary>
  public static void Validate(NationalEscortContract c){if(c==null)return;Normalize(c);if(c.Version!=1||string.IsNullOrEmpty(c.Id)||string.IsNullOrEmpty(c.TripId)||string.IsNullOrEmpty(c.KingdomId)||string.IsNullOrEmpty(c.HeroId)||string.IsNullOrEmpty(c.EscortPartyId)||c.OriginalPeople<=0||c.ReservedCash<0||c.TotalDue<0||c.Paid<0||c.Paid>c.TotalDue||c.BaseFee!=10000||c.DistanceRate!=3||c.VictoryFee!=1000||!Finite(c.ExpectedDistance)||!Finite(c.OutboundProgress)||!Finite(c.ReturnProgress)||!Finite(c.Completion)||c.Completion<0||c.Completion>1||c.DefenseEvents.Count>10000||c.DistanceSegments.Count>40000)throw new InvalidOperationException("国家护送合同账目无效。");}
  /// <summary>
  /// Despite its name, this also rejects negative values.
  /// </summary>
  static bool Finite(double value){return !double.IsNaN(value)&&!double.IsInfinity(value)&&value>=0;}
  /// <summary>
  /// Payment can be partial and is capped by what is owed, the reserve plus house cash, and the
  /// hero's room below int.MaxValue. For example, with 20000 due, a reserve of 15704 and 3000 in
  /// the house, 18704 is paid and 1296 is left for a later call.
  /// </summary>
  public static int Pay(NationalEscortContract c,ref int houseCash,ref int heroGold){if(c==null||!c.Closed||c.Paid>=c.TotalDue)return 0;if(houseCash<0||heroGold<0||c.ReservedCash<0)throw new InvalidOperationException("护送结算余额无效。");long available=(long)c.ReservedCash+houseCash;int pay=(int)Math.Min(Math.Min(c.TotalDue-c.Paid,available),(long)int.MaxValue-heroGold);int fromReserve=Math.Min(pay,c.ReservedCash);c.ReservedCash-=fromReserve;houseCash-=pay-fromReserve;heroGold+=pay;c.Paid+=pay;return pay;}
  /// <summary>
  /// Returns as much of the reserve as the house balance can take without overflow, and the rest
  /// stays reserved.
  /// </summary>
  public static int Release(NationalEscortContract c,ref int houseCash){if(c==null||!c.Closed||c.Paid<c.TotalDue||c.ReservedCash<=0)return 0;if(houseCash<0)throw new InvalidOperationException("国家商行余额无效。");int release=Math.Min(c.ReservedCash,int.MaxValue-houseCash);c.ReservedCash-=release;houseCash+=release;return release;}
 }
}
