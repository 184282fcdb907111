/*
 * Implements the life of an escort contract. Signing reserves a tier's base fee out of cash. The
 * open contract then tracks headcount losses, served stops, commission set aside from trip cash,
 * and an accident report deadline that can be paused and resumed. Close settles a result into base
 * due, commission due and a reputation change; ApplyReputation, Pay and Release then act only on
 * the closed contract, and Release only after Pay has covered the total. Validate rechecks a
 * stored contract against the invariants these methods keep, and no state is shared beyond the
 * contract and the ref balances passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace CityTradeNetwork
{
    public static class CityEscortRules
    {
        public const int CurrentRewardVersion = 6;
        public const string Supply = "保供采购",Trade = "盈利贸易";
        /// <summary>
        /// Index 0 holds tier 1; the People and Fees tables use the same indexing.
        /// </summary>
        private static readonly int[] ReputationThresholds = { 0, 25, 60, 110, 180 };
        private static readonly int[] People = { 20, 40, 70, 110, 150 };
        private static readonly int[] Fees = { 1000, 1800, 2800, 3800, 5000 };
        /// <summary>
        /// Returns the highest tier whose threshold is reached. For example, reputation 60 matches
        /// index 2 (60 &gt;= 60), giving tier 3. The loop starts at index 1, so any reputation
        /// below 25, negatives included, stays tier 1.
        /// </summary>
        public static int TierFor(int reputation) { int tier = 1; for (int i = 1; i < ReputationThresholds.Length; i++) if (reputation >= ReputationThresholds[i]) tier = i + 1; return tier; }
        public static int RequiredPeople(int tier) { return People[ClampTier(tier) - 1]; }
        public static int BaseFee(int tier) { return Fees[ClampTier(tier) - 1]; }
        public static int Threshold(int tier) { return ReputationThresholds[ClampTier(tier) - 1]; }
        /// <summary>
        /// Keeps table lookups in range: tier 0 reads tier 1's values and tier 9 reads tier 5's.
        /// </summary>
        private static int ClampTier(int tier) { return Math.Max(1, Math.Min(5, tier)); }
        /// <summary>
        /// Splits sales into hundreds and remainder so that sales times percent is never formed,
        /// giving floor(sales * percent / 100). For example, 1234 at 4% is 12*4 = 48 plus 34*4/100
        /// = 1, so 49. An overflow throws OverflowException.
        /// </summary>
        public static long Commission(long sales, int percent) { if (sales < 0 || percent < 3 || percent > 5) throw new InvalidOperationException("城市护送销售提成无效。"); return checked((sales / 100L * percent) + (sales % 100L * percent / 100L)); }
        /// <summary>
        /// On success the tier's base fee moves from cash into ReservedCash. For example, tier 2
        /// with cash 2000 leaves cash 200 and reserves 1800. On any throw, cash is untouched.
        /// </summary>
        public static CityEscortContract Begin(string type, int tier, int commissionPercent, int originalPeople, IEnumerable<string> destinations, ref int cash)
        {
            if ((type != Supply && type != Trade) || tier < 1 || tier > 5 || commissionPercent < 3 || commissionPercent > 5 || originalPeople < 1 || originalPeople > 60 || cash < 0) throw new InvalidOperationException("城市护送签约资料无效。");
            // A null list counts as empty. Empty names are dropped, and duplicates are removed
            // with the first occurrence's order kept.
            List<string> stops = (destinations ?? Enumerable.Empty<string>()).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
            if (stops.Count == 0 || cash < BaseFee(tier)) throw new InvalidOperationException("合同路线或保障费预留不足。");
            var c = new CityEscortContract { Type = type, Tier = tier, RequiredPeople = RequiredPeople(tier), BaseFee = BaseFee(tier), CommissionPercent = commissionPercent, OriginalPeople = originalPeople, ObservedPeople = originalPeople, Destinations = stops, ReservedCash = BaseFee(tier) };
            cash -= c.BaseFee; return c;
        }
        /// <summary>
        /// Only drops in headcount add to LostPeople, which is capped at OriginalPeople. For
        /// example, with original 30: observing 25 gives lost 5, then 28 leaves lost at 5, then 20
        /// gives lost 13.
        /// </summary>
        public static void ObservePeople(CityEscortContract c, int totalPeople) { if (c == null || c.Closed || c.Accident) return; if (totalPeople < 0) throw new InvalidOperationException("商队人数无效。"); c.LostPeople = (int)Math.Min(c.OriginalPeople, (long)c.LostPeople + Math.Max(0, c.ObservedPeople - totalPeople)); c.ObservedPeople = totalPeople; }
        /// <summary>
        /// Each destination is counted at most once, and only when all three flags are true.
        /// </summary>
        public static bool ServeStop(CityEscortContract c, string townId, bool bothPresent, bool attempted, bool completedOrConfirmedLeave) { if (c == null || c.Closed || c.Accident || !bothPresent || !attempted || !completedOrConfirmedLeave || !c.Destinations.Contains(townId) || c.CompletedStops.Contains(townId)) return false; c.CompletedStops.Add(townId); return true; }
        /// <summary>
        /// Reserves only the growth of commission on cumulative sales, so rounding is not lost
        /// across small sales. For example, at 3%, a sale of 50 earns commission(50) = 1, and a
        /// second 50 earns commission(100) - 1 = 2. If trip cash cannot cover the earned amount, it
        /// throws before changing anything.
        /// </summary>
        public static long RecordSale(CityEscortContract c, long amount, ref int tripCash) { if (c == null || c.Closed || c.Accident || amount <= 0L) return 0L; if (tripCash < 0) throw new InvalidOperationException("商队随队资金无效。"); long sales = checked(c.Sales + amount), earned = Commission(sales, c.CommissionPercent) - Commission(c.Sales, c.CommissionPercent); if (earned > tripCash) throw new InvalidOperationException("本次销售款不足以预留已赚提成。"); c.Sales = sales; c.CommissionReserved = checked(c.CommissionReserved + earned); tripCash -= (int)earned; return earned; }
        /// <summary>
        /// Returns 11 for any non-finite or negative input or any total above 10 days. Callers
        /// treat 11 as impossible, since the random days are capped at 10. For example, 3.2 + 1.5
        /// rounds up to 5 and is raised to 6; 8.6 + 1.5 rounds up to 11.
        /// </summary>
        public static int MinimumReportDays(double feasibleTravelDays, double bufferDays) { if (!Finite(feasibleTravelDays) || !Finite(bufferDays)) return 11; double d = Math.Ceiling(feasibleTravelDays + bufferDays); return d <= 10d ? Math.Max(6, (int)d) : 11; }
        /// <summary>
        /// Marks the whole caravan lost and starts the deadline at once. For example, hour 100 with
        /// 7 random days gives a deadline of 268.
        /// </summary>
        public static bool StartAccident(CityEscortContract c, double hour, string townId, double travelDays, int randomDays) { if (c == null || c.Closed || c.Accident) return false; int minimum = MinimumReportDays(travelDays, 1.5); if (!Finite(hour) || minimum > 10 || randomDays < minimum || randomDays > 10 || string.IsNullOrEmpty(townId)) return false; c.Accident = true; c.AccidentHour = hour; c.ReportDeadlineHour = hour + randomDays * 24; c.HandoverTownId = townId; c.LostPeople = c.OriginalPeople; c.ObservedPeople = 0; return true; }
        /// <summary>
        /// Opens an accident with no handover town and the deadline already paused.
        /// ActivateAccident must later assign the town before the clock can run.
        /// </summary>
        public static bool BeginBlockedAccident(CityEscortContract c, double hour) { if (c == null || c.Closed || c.Accident || !Finite(hour)) return false; c.Accident = true; c.DeadlineBlocked = true; c.AccidentHour = hour; c.ReportDeadlineHour = hour; c.BlockedSinceHour = hour; c.HandoverTownId = null; c.LostPeople = c.OriginalPeople; c.ObservedPeople = 0; return true; }
        /// <summary>
        /// Works only on a blocked accident that has no town yet. The new deadline counts from the
        /// activation hour, not from the accident hour.
        /// </summary>
        public static bool ActivateAccident(CityEscortContract c, double hour, string townId, double travelDays, int randomDays) { if (c == null || c.Closed || !c.Accident || !c.DeadlineBlocked || !string.IsNullOrEmpty(c.HandoverTownId)) return false; int minimum = MinimumReportDays(travelDays, 1.5); if (!Finite(hour) || hour < c.AccidentHour || minimum > 10 || randomDays < minimum || randomDays > 10 || string.IsNullOrEmpty(townId)) return false; c.HandoverTownId = townId; c.ReportDeadlineHour = hour + randomDays * 24; c.DeadlineBlocked = false; c.BlockedSinceHour = 0d; return true; }
        public static void BlockDeadline(CityEscortContract c, double hour) { if (c == null || c.Closed || !c.Accident || c.DeadlineBlocked || !Finite(hour)) return; c.DeadlineBlocked = true; c.BlockedSinceHour = hour; }
        /// <summary>
        /// Extends the deadline by the time it was blocked. For example, a deadline of 268, blocked
        /// at 200 and resumed at 230, becomes 298. A missing handover town makes this a no-op, so
        /// an accident from BeginBlockedAccident must go through ActivateAccident instead.
        /// </summary>
        public static void ResumeDeadline(CityEscortContract c, double hour) { if (c == null || !c.DeadlineBlocked || string.IsNullOrEmpty(c.HandoverTownId) || !Finite(hour) || hour < c.BlockedSinceHour) return; c.ReportDeadlineHour += hour - c.BlockedSinceHour; c.DeadlineBlocked = false; c.BlockedSinceHour = 0d; }
        /// <summary>
        /// A paused deadline is never overdue.
        /// </summary>
        public static bool IsOverdue(CityEscortContract c, double hour) { return c != null && c.Accident && !c.Closed && !c.DeadlineBlocked && Finite(hour) && hour > c.ReportDeadlineHour; }
        /// <summary>
        /// Scales the base fee by the surviving share and floors the result. For example, fee 2800
        /// with 10 of 40 lost gives 2800*30/40 = 2100.
        /// </summary>
        public static int EffectiveBase(CityEscortContract c) { return c != null && c.OriginalPeople > 0 ? (int)((long)c.BaseFee * Math.Max(0, c.OriginalPeople - c.LostPeople) / c.OriginalPeople) : 0; }
        public static bool Close(CityEscortContract c, string result, double hour, bool captured)
        {
            if (c == null || c.Closed) return false; if (!Finite(hour)) throw new InvalidOperationException("交接时间无效。");
            // Capture overrides any result. An accident, or a caravan observed at zero, settles
            // only as overdue once past the deadline, or as "reported" before it. While the
            // deadline is blocked or with any other result, it returns false and the contract
            // stays open.
            if (captured) result = "captured";
            else if (c.Accident || c.ObservedPeople == 0) { if (!c.Accident) throw new InvalidOperationException("覆灭合同须先登记事故交接。"); if (c.DeadlineBlocked) return false; result = hour > c.ReportDeadlineHour ? "overdue" : result == "reported" ? "reported" : result; if (result != "reported" && result != "overdue") return false; }
            else if (result == "success" && c.CompletedStops.Count != c.Destinations.Count && !c.ForcedReturn) result = "early";
            if (result != "success" && result != "forced" && result != "early" && result != "reported" && result != "overdue" && result != "captured") throw new InvalidOperationException("城市护送交接结果无效。");
            if ((result == "reported" || result == "overdue") && !c.Accident) throw new InvalidOperationException("没有待报告事故。");
            // "forced" is paid as a full success, so unserved stops cost nothing.
            if (result == "forced") { c.ForcedReturn = true; result = "success"; }
            // An early return that actually served every stop is paid as a success.
            if (result == "early" && c.CompletedStops.Count == c.Destinations.Count) result = "success";
            if (result == "success")
            {
                c.BaseDue = EffectiveBase(c);
                c.CommissionDue = Commission(c.Sales, c.CommissionPercent);
                c.ReputationChange = 8;
            }
            else if (result == "early")
            {
                // Pays the base fee scaled by both the surviving share and the share of stops
                // served, with no commission. For example, fee 1800, none lost and 2 of 4 stops
                // gives 1800*20*2/(20*4) = 900, with reputation -ceil(8*2/4) = -4.
                c.BaseDue = (long)c.BaseFee * Math.Max(0, c.OriginalPeople - c.LostPeople) * c.CompletedStops.Count / ((long)c.OriginalPeople * c.Destinations.Count);
                c.ReputationChange = -(int)Math.Ceiling(8d * (c.Destinations.Count - c.CompletedStops.Count) / c.Destinations.Count);
            }
            else if (result == "reported") c.BaseDue = c.BaseFee / 10;
            else if (result == "overdue") c.ReputationChange = -5;
            c.Result = result; c.TotalDue = checked(c.BaseDue + c.CommissionDue); c.Closed = true; return true;
        }
        /// <summary>
        /// Applies the change once and clamps it to 0..int.MaxValue, returning the real delta. For
        /// example, reputation 3 with a change of -5 gives 0 and returns -3.
        /// </summary>
        public static int ApplyReputation(CityEscortContract c, ref int reputation) { if (c == null || !c.Closed || c.ReputationApplied) return 0; long next = Math.Max(0L, Math.Min(int.MaxValue, (long)reputation + c.ReputationChange)); int delta = (int)next - reputation; reputation = (int)next; c.ReputationApplied = true; return delta; }
        public static int Pay(CityEscortContract c, ref int cityCash, ref int heroGold)
        {
            if (c == null || !c.Closed || c.Paid == c.TotalDue) return 0; if (cityCash < 0 || heroGold < 0) throw new InvalidOperationException("城市护送付款账户无效。");
            // Payment draws first on the fee reserve, then on the commission reserve, and only
            // then on city cash.
            long available = c.ReservedCash + c.CommissionReserved + cityCash;
            // Also capped so heroGold cannot pass int.MaxValue. A short payment leaves Paid below
            // TotalDue, so Pay can be called again later.
            int pay = (int)Math.Min(Math.Min(c.TotalDue - c.Paid, available), int.MaxValue - heroGold);
            // For example, due 2100 against a reserve of 2800 takes all 2100 from the fee reserve
            // and leaves 700 there, with nothing taken from the commission reserve or the city.
            long fee = Math.Min(c.ReservedCash, pay); c.ReservedCash -= fee; long comm = Math.Min(c.CommissionReserved, pay - fee); c.CommissionReserved -= comm;
            cityCash -= (int)(pay - fee - comm); heroGold += pay; c.Paid += pay; return pay;
        }
        public static int Release(CityEscortContract c, ref int cityCash)
        {
            if (c == null || !c.Closed || c.Paid < c.TotalDue) return 0; if (cityCash < 0) throw new InvalidOperationException("城市商栈余额无效。");
            // Runs only once Paid covers TotalDue. It returns the leftover reserves, fee reserve
            // first, capped so cityCash stays within int. Continuing the Pay example, 700 plus a
            // 49 commission reserve releases 749.
            int release = (int)Math.Min(c.ReservedCash + c.CommissionReserved, (long)int.MaxValue - cityCash); long fee = Math.Min(c.ReservedCash, release); c.ReservedCash -= fee; c.CommissionReserved -= release - fee;
            cityCash += release; return release;
        }
        public static int DetachReturnCash(CityEscortContract c, int tripCash, ref int nativeCash)
        {
            // The flag makes the deduction happen once, and later calls return 0.
            if (c == null || c.ReturnCashDetached) return 0;
            if (tripCash < 0 || nativeCash < tripCash) throw new InvalidOperationException("返程余款与商队钱包不符。");
            nativeCash -= tripCash; c.ReturnCashDetached = true;
            return tripCash;
        }
        /// <summary>
        /// Negative inputs throw, and a sum that overflows throws OverflowException.
        /// </summary>
        public static long RequiredCash(int baseFee, long purchaseBudget, long operatingBudget, long minimumRetained) { if (baseFee < 0 || purchaseBudget < 0L || operatingBudget < 0L || minimumRetained < 0L) throw new InvalidOperationException("城市合同预算无效。"); return checked(baseFee + purchaseBudget + operatingBudget + minimumRetained); }
        public static bool CanPublishTrade(long availableCash, int baseFee, long purchaseBudget, long operatingBudget, long minimumRetained, long estimatedSales, long soldGoodsCost)
        {
            if (availableCash < 0L || estimatedSales < 0L || soldGoodsCost < 0L || baseFee < 0 || purchaseBudget < 0L || operatingBudget < 0L || minimumRetained < 0L) return false;
            // Tests the worst case, with commission at the 5% maximum, against a required profit
            // of max(500, 5% of goods cost rounded up). For example, a cost of 20001 needs 1000 +
            // 1 = 1001. Overflow anywhere yields false instead of an exception.
            try { long maximumReturn = checked(estimatedSales - soldGoodsCost - operatingBudget - baseFee - Commission(estimatedSales, 5)); long requiredProfit = Math.Max(500L, soldGoodsCost / 20L + (soldGoodsCost % 20L == 0L ? 0L : 1L)); return availableCash >= RequiredCash(baseFee, purchaseBudget, operatingBudget, minimumRetained) && maximumReturn >= requiredProfit; }
            catch (OverflowException) { return false; }
        }
        public static void Validate(CityEscortContract c)
        {
            if (c == null) return;
            // While a contract is open, settlement fields must stay zero and Result null. A closed
            // contract's dues must stay within the base fee and the commission on recorded sales.
            if (c.Version != 1 || (c.Type != Supply && c.Type != Trade) || c.Tier < 1 || c.Tier > 5 || c.RequiredPeople != RequiredPeople(c.Tier) || c.BaseFee != BaseFee(c.Tier) || c.CommissionPercent < 3 || c.CommissionPercent > 5 || c.OriginalPeople < 1 || c.OriginalPeople > 60 || c.ObservedPeople < 0 || c.LostPeople < 0 || c.LostPeople > c.OriginalPeople || c.Destinations == null || c.Destinations.Count == 0 || c.Destinations.Any(string.IsNullOrEmpty) || c.Destinations.Distinct().Count() != c.Destinations.Count || c.CompletedStops == null || c.CompletedStops.Any(x => !c.Destinations.Contains(x)) || c.CompletedStops.Distinct().Count() != c.CompletedStops.Count || c.AccidentHandoffs == null || c.ReservedCash < 0L || c.ReservedCash > c.BaseFee || c.CommissionReserved < 0L || c.Sales < 0L || c.CommissionReserved > Commission(c.Sales, c.CommissionPercent) || c.BaseDue < 0L || c.BaseDue > c.BaseFee || c.CommissionDue < 0L || c.CommissionDue > Commission(c.Sales, c.CommissionPercent) || c.TotalDue < 0L || c.Paid < 0L || c.Paid > c.TotalDue || c.TotalDue != c.BaseDue + c.CommissionDue || !Finite(c.ReportDeadlineHour) || !Finite(c.AccidentHour) || !Finite(c.BlockedSinceHour) || c.ReputationChange < -8 || c.ReputationChange > 8 || (c.ReputationApplied && !c.Closed) || (c.Accident && c.ReportDeadlineHour < c.AccidentHour) || (!c.Closed && (c.BaseDue != 0L || c.CommissionDue != 0L || c.Paid != 0L || c.Result != null)))
                throw new InvalidOperationException("城市护送合同账目无效。");
            // An accident requires everyone lost and either a handover town or a blocked deadline.
            // An open contract must still hold its full fee reserve and exactly the commission
            // earned so far.
            if ((c.Accident && (c.LostPeople != c.OriginalPeople || c.ObservedPeople != 0 || (string.IsNullOrEmpty(c.HandoverTownId) && !c.DeadlineBlocked))) || (c.DeadlineBlocked && !c.Accident) || (!c.Closed && (c.ReservedCash != c.BaseFee || c.CommissionReserved != Commission(c.Sales, c.CommissionPercent) || c.ReputationChange != 0)))
                throw new InvalidOperationException("城市护送预留或事故状态无效。");
            if (c.Closed)
            {
                long expectedBase = 0L, expectedCommission = 0L; int expectedReputation = 0;
                // Reruns Close's formulas for each result, so stored dues and the reputation
                // change must match what Close would compute from the same counts.
                if (c.Result == "success") { if (c.Accident || (!c.ForcedReturn && c.CompletedStops.Count != c.Destinations.Count)) throw new InvalidOperationException("城市完整交接凭证无效。"); expectedBase = EffectiveBase(c); expectedCommission = Commission(c.Sales, c.CommissionPercent); expectedReputation = 8; }
                else if (c.Result == "early") { if (c.Accident || c.CompletedStops.Count == c.Destinations.Count) throw new InvalidOperationException("城市提前返城凭证无效。"); expectedBase = (long)c.BaseFee * (c.OriginalPeople - c.LostPeople) * c.CompletedStops.Count / ((long)c.OriginalPeople * c.Destinations.Count); expectedReputation = -(int)Math.Ceiling(8d * (c.Destinations.Count - c.CompletedStops.Count) / c.Destinations.Count); }
                else if (c.Result == "reported") { if (!c.Accident) throw new InvalidOperationException("城市事故报告凭证无效。"); expectedBase = c.BaseFee / 10; }
                else if (c.Result == "overdue") { if (!c.Accident) throw new InvalidOperationException("城市事故逾期凭证无效。"); expectedReputation = -5; }
                else if (c.Result != "captured") throw new InvalidOperationException("城市护送终态无效。");
                if (c.BaseDue != expectedBase || c.CommissionDue != expectedCommission || c.ReputationChange != expectedReputation) throw new InvalidOperationException("城市护送结算与合同不符。");
            }
        }
        /// <summary>
        /// Also rejects negatives, so a negative hour or day count is treated as invalid.
        /// </summary>
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0d; }
    }
}
