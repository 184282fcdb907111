/*
 * Works out what a city trade task pays and settles it once when the trip returns. Initialize
 * fixes per-stop sale rates on new contracts, RecordTurnover adds each stop's trade, and
 * Bonus/Estimate/Earned turn those totals into money by contract version. Settle then pays from
 * the depot's own cash and marks the trip settled. TradeActivityRules gives integer-safe quantity
 * and profit tests for trading. The Harmony patches feed roster changes into the guard ledger,
 * block hostility while exempt, and raise party size limits for city caravans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;

namespace CityTradeNetwork
{
    /// <summary>本站交易额；任务采购只用于资源转移，不默认折成已卖出成交额。</summary>
    public sealed class TaskStopReward { public string TownId; public int Amount; public long Turnover; public int RatePercent; }

    /// <summary>任务报酬的合同、结转和强结算规则。</summary>
    public static class TaskRewards
    {
        public const string Terms = "报酬：每站实际销售额的5%–8%，接单时确定比例；采购不计报酬。\n结算：完整或提前返城后领取已赚报酬，以商栈可付款为限。";
        public const string LegacyServiceTerms = "旧合同：每座到站且处理完成城市200–500，缺货确认跳过也计基础费；另加实际交易成本10%–15%，返城结算。";

        /// <summary>新合同按停靠站列表一次性抽取 5%–8% 浮动比例。</summary>
        public static void Initialize(Shipment trip, IEnumerable<string> towns, Func<int, int, int> random)
        {
            // Only a city task still at version 0 without an escort is set up, and it leaves at
            // version 5, so a second call changes nothing.
            if (!trip.CityTask || trip.RewardVersion != 0 || trip.CityEscort != null) return;
            List<TaskStopReward> rewards = towns.Where(id => !string.IsNullOrEmpty(id)).Distinct()
                .Select(id => {
                    // The bounds check accepts only 5 to 8, so random(5, 9) must yield values
                    // below its upper argument. With no generator, every stop gets 5.
                    int rate = random == null ? 5 : random(5, 9);
                    if (rate < 5 || rate > 8) throw new InvalidOperationException("任务报酬比例必须在5%–8%之间。");
                    return new TaskStopReward { TownId = id, RatePercent = rate };
                })
                .ToList();
            trip.StopRewards = rewards;
            // The highest stop rate becomes the trip-wide fallback percent, or 5 when there are no
            // stops.
            trip.CargoRewardPercent = rewards.Select(s => s.RatePercent).DefaultIfEmpty(5).Max();
            trip.RewardCargoValue = Inventory.Value(trip.Cargo);
            trip.RewardVersion = 5;
        }
        public static long EffectiveValue(Shipment trip) { return Math.Max(0, trip.RewardCargoValue - trip.RewardLostValue); }

        /// <summary>旧公开开放契约不再改写合同语义或触发即时扣款。</summary>
        public static bool UpgradeOpenCharter(Shipment trip)
        {
            return false;
        }

        public static int Rate(Shipment trip, string town)
        {
            TaskStopReward s = trip.StopRewards.FirstOrDefault(x => x.TownId == town);
            // A stop outside the contract, or with rate 0 or out of range, uses the trip-wide
            // percent instead.
            return s == null || s.RatePercent < 5 || s.RatePercent > 8 ? trip.CargoRewardPercent : s.RatePercent;
        }
        public static void RecordTurnover(Shipment trip, string town, int amount, bool purchase = false)
        {
            // Version 4 counts purchases toward turnover, but version 5 and above ignore them.
            // Versions below 4 and amounts of zero or less are never recorded.
            if (trip.RewardVersion < 4 || amount <= 0 || (trip.RewardVersion >= 5 && purchase)) return;
            TaskStopReward s = trip.StopRewards.FirstOrDefault(x => x.TownId == town);
            if (s == null) throw new InvalidOperationException("交易地点不在报酬合同内。");
            // Checked addition throws instead of wrapping if a stop's turnover overflows long.
            s.Turnover = checked(s.Turnover + amount);
        }
        /// <summary>固定分母的费用按交易额分块计算，极大值下不会溢出或反向溢出。</summary>
        public static long StationFee(long turnover) { return turnover / 50; }
        public static long SalesFee(long sales, int percent)
        {
            if (sales < 0 || percent < 5 || percent > 8) throw new InvalidOperationException("销售额报酬无效。");
            // Splitting into hundreds and a remainder avoids multiplying the full amount. At 7%,
            // 12,345 gives 123×7 = 861 plus 45×7/100 = 3, so 864.
            return sales / 100 * percent + sales % 100 * percent / 100;
        }
        public static double MinimumSaleRatio(Shipment trip)
        {
            // Any amount multiplied by this ratio still keeps 1.05 times itself after giving up
            // the commission percent. At 8%, that is 1.05/0.92 ≈ 1.141. Versions below 4 set no
            // minimum.
            if (trip.CityEscort != null)
                return 1.05 / (1d - trip.CityEscort.CommissionPercent / 100d);
            if (trip.RewardVersion < 5) return trip.RewardVersion >= 4 ? 1.05 : 0;
            return 1.05 / (1d - trip.CargoRewardPercent / 100d);
        }
        public static long Bonus(Shipment trip)
        {
            if (trip.CityEscort != null)
                return CityEscortRules.Commission(trip.CityEscort.Sales,
                    trip.CityEscort.CommissionPercent);
            if (trip.RewardVersion >= 5)
                return trip.StopRewards.Sum(s => SalesFee(s.Turnover, Rate(trip, s.TownId)));
            if (trip.RewardVersion >= 4)
                return trip.StopRewards.Sum(s => StationFee(s.Turnover));
            // From version 2, the percentage applies only to value actually traded, never more
            // than the cargo value left after losses.
            long value = trip.RewardVersion >= 2 ? Math.Min(EffectiveValue(trip), trip.RewardTradedValue) : EffectiveValue(trip);
            return value / 100 * trip.CargoRewardPercent + value % 100 * trip.CargoRewardPercent / 100;
        }
        public static long Estimate(Shipment trip)
        {
            if (trip.CityEscort != null)
                return CityEscortRules.EffectiveBase(trip.CityEscort) + Bonus(trip);
            // Before version 4, the base is the fixed per-stop amounts; later versions carry a
            // single running amount instead.
            return (trip.RewardVersion < 4 ? trip.StopRewards.Sum(s => (long)s.Amount) : trip.RewardCarryover) + Bonus(trip);
        }
        /// <summary>
        /// Version 3 and above also count a stop the player attempted and completed, even if the
        /// town was never marked visited.
        /// </summary>
        public static bool Served(Shipment trip, string townId) { return trip.Visited.Contains(townId) || (trip.RewardVersion >= 3 && trip.PlayerStops.Any(p => p.TownId == townId && p.Attempted && p.Completed)); }
        public static int ServedCount(Shipment trip) { return trip.CityEscort == null
                ? trip.StopRewards.Count(s => Served(trip, s.TownId))
                : trip.CityEscort.CompletedStops.Count; }
        public static long Earned(Shipment trip)
        {
            if (trip.CityEscort != null)
                return trip.CityEscort.Closed ? trip.CityEscort.TotalDue
                    : trip.CityEscort.Accident ? trip.CityEscort.BaseFee / 10 : Estimate(trip);
            return (trip.RewardVersion < 4
                ? trip.StopRewards.Where(s => Served(trip, s.TownId)).Sum(s => (long)s.Amount)
                : trip.RewardCarryover) + Bonus(trip);
        }
        /// <summary>返城时一次性写穿，不改变合同和成交账。</summary>
        public static int Settle(Shipment trip, Depot depot, ref int wallet, int legacyTowns)
        {
            if (trip.CityEscort != null)
                throw new InvalidOperationException("新版城市合同须使用独立预留交接结算。");
            // Trips that are already settled, not city tasks, or not led by the player are not
            // settled here.
            if (trip.RewardSettled || !trip.CityTask || !trip.PlayerLed) return 0;
            if (!trip.Closed) throw new InvalidOperationException("请先完成返城交付，再结算任务报酬。");
            Validate(trip);
            // A trip is complete only if it had a route, visited every town on it, and was not
            // cancelled.
            bool complete = trip.Route.Count > 0 && trip.Route.All(id => trip.Visited.Contains(id)) && !trip.QuestCancelled;
            long due = trip.RewardVersion == 0 ? CityModel.TaskReward(legacyTowns, complete, trip.QuestCancelled, int.MaxValue, 0)
                : trip.RewardVersion >= 2 ? Earned(trip)
                : complete ? Estimate(trip) : 0;
            // The depot can pay only cash beyond the player's funds held there, and the wallet
            // cannot overflow. With 1,200 due, 1,000 cash and 300 player funds, 700 is paid. Both
            // amounts are recorded and the trip is marked settled, so this method never pays the
            // shortfall later.
            int pay = (int)Math.Max(0, Math.Min(due, Math.Min((long)depot.Cash - depot.PlayerFunds, (long)int.MaxValue - wallet)));
            depot.Cash -= pay;
            wallet += pay;
            trip.RewardDue = due;
            trip.RewardPaid = pay;
            trip.RewardSettled = true;
            return pay;
        }

        public static void Validate(Shipment trip)
        {
            // Escort contracts are checked by their own rules and must have an escort ledger.
            if (trip.RewardVersion == CityEscortRules.CurrentRewardVersion)
            {
                CityEscortRules.Validate(trip.CityEscort);
                if (trip.CityEscort == null || trip.RewardDue < 0 || trip.RewardPaid < 0 || trip.RewardPaid > trip.RewardDue)
                    throw new InvalidOperationException("城市护送报酬账目无效。");
                return;
            }
            if (trip.RewardVersion < 0 || trip.RewardVersion > 5 || trip.RewardCarryover < 0 || trip.RewardTradedValue < 0 || trip.RewardCargoValue < 0
                || trip.RewardLostValue < 0 || trip.RewardLostValue > trip.RewardCargoValue
                || trip.RewardDue < 0 || trip.RewardPaid < 0 || trip.RewardPaid > trip.RewardDue)
                throw new InvalidOperationException("任务报酬账目无效。");
            if (trip.RewardVersion >= 4)
            {
                // Version 4 must use exactly 2%, and version 5 a trip percent from 5 to 8. At
                // both, per-stop fixed amounts must be zero and town ids unique, and a version 5
                // stop rate may be 0, meaning it uses the fallback.
                if ((trip.RewardVersion == 4 ? trip.CargoRewardPercent != 2 : trip.CargoRewardPercent < 5 ||
                        trip.CargoRewardPercent > 8) || trip.StopRewards == null ||
                    trip.StopRewards.Any(s => s == null || string.IsNullOrEmpty(s.TownId) || s.Amount != 0 || s.Turnover < 0 ||
                        (trip.RewardVersion >= 5 && s.RatePercent != 0 && (s.RatePercent < 5 || s.RatePercent > 8))) ||
                    trip.StopRewards.Select(s => s.TownId).Distinct().Count() != trip.StopRewards.Count)
                    throw new InvalidOperationException("站点交易额报酬无效。");
                return;
            }
            // Versions 1–3 require a 10–15% percent and per-stop amounts of 200–500. Version 0
            // only has to pass the general checks.
            if (trip.RewardVersion >= 1 && (trip.CargoRewardPercent < 10 || trip.CargoRewardPercent > 15 || trip.StopRewards == null ||
                    trip.StopRewards.Any(s => s == null || string.IsNullOrEmpty(s.TownId) || s.Amount < 200 || s.Amount > 500) ||
                    trip.StopRewards.Select(s => s.TownId).Distinct().Count() != trip.StopRewards.Count))
                throw new InvalidOperationException("任务报酬条款无效。");
        }
    }
    /// <summary>市场需求和本地产出共用的背包占用；装车结果也被硬性容量钳制。</summary>
    public static class TradeActivityRules
    {
        /// <summary>
        /// Stock is reduced by the part of the local target the market does not already cover, and
        /// by commitments. The result is held between 0 and the stock. With stock 50, market 10,
        /// target 30 and commitments 5, this gives 25.
        /// </summary>
        public static int Exportable(int stock, int market, int localTarget, int commitments)
        { return (int)Math.Max(0, Math.Min(stock,
            stock - Math.Max(0, (long)localTarget - Math.Max(0, market)) - Math.Max(0, commitments))); }
        /// <summary>
        /// The shortfall counts negative inputs as zero: target 40, market 10, stock 5 and incoming
        /// 8 give 17.
        /// </summary>
        public static int Gap(int target, int market, int stock, int incoming)
        { return (int)Math.Max(0, (long)target - Math.Max(0, market) -
            Math.Max(0, stock) - Math.Max(0, incoming)); }
        /// <summary>
        /// Any invalid input gives 0. Otherwise the load is the smallest of availability, units
        /// wanted, what the budget buys and what the weight allows, with item weight floored at
        /// 0.1. With 30 available, 25 wanted, budget 1,000 at price 60 (16), and weight 50 at 2 per
        /// item (25), the load is 16.
        /// </summary>
        public static int LoadQuantity(int available, int units, double weight, double unitWeight,
            int budget, int price)
        { return available <= 0 || units <= 0 || budget <= 0 || price <= 0 || double.IsNaN(weight) ||
                double.IsInfinity(weight) || weight <= 0 || double.IsNaN(unitWeight) ||
                double.IsInfinity(unitWeight) || unitWeight < 0 ? 0 : Math.Max(0, Math.Min(Math.Min(available, units),
                    Math.Min(budget / price, (int)Math.Min(int.MaxValue, weight / Math.Max(0.1, unitWeight))))); }
        /// <summary>
        /// The sell price must beat the buy price by 12% plus a distance charge of at least 1. With
        /// a buy of 100 over 50 distance, the sell price must reach 112 + 2 = 114.
        /// </summary>
        public static bool Profitable(int buy, int sell, double legDistance)
        { return buy > 0 && sell > buy && !double.IsNaN(legDistance) &&
                !double.IsInfinity(legDistance) && legDistance >= 0 && sell >=
                buy * 1.12 + Math.Max(1, legDistance * 0.04); }
    }

    /// <summary>名册人数变动后即时核对借调护卫，保证返城结算前已经记入减员。</summary>
    [HarmonyPatch(typeof(TroopRoster), "AddToCountsAtIndex")]
    internal static class CharterRosterPatch
    { private static void Postfix(TroopRoster __instance) { var b = TradeBehavior.Instance; if (b != null) PatchSafe.Run("charter-roster", () => b.ObserveCharterRoster(__instance)); } }

    /// <summary>
    /// Direct count assignments must also reach the guard ledger, or a drop would go unrecorded
    /// until the next addition.
    /// </summary>
    [HarmonyPatch(typeof(TroopRoster), "SetElementNumber")]
    internal static class CharterSetRosterPatch
    { private static void Postfix(TroopRoster __instance) { var b = TradeBehavior.Instance; if (b != null) PatchSafe.Run("charter-roster", () => b.ObserveCharterRoster(__instance)); } }

    /// <summary>
    /// Clearing a roster is a drop to zero and is observed the same way.
    /// </summary>
    [HarmonyPatch(typeof(TroopRoster), "Clear")]
    internal static class CharterClearRosterPatch
    { private static void Postfix(TroopRoster __instance) { var b = TradeBehavior.Instance; if (b != null) PatchSafe.Run("charter-roster", () => b.ObserveCharterRoster(__instance)); } }

    /// <summary>借调护卫仍在身上时不触发临时战争或敌对关系。</summary>
    [HarmonyPatch(typeof(BeHostileAction), "ApplyEncounterHostileAction")]
    internal static class CharterDefenseHostilityPatch
    {
        private static bool Prefix(PartyBase attackerParty, PartyBase defenderParty)
        {
            TradeBehavior b = TradeBehavior.Instance;
            // Returning false makes Harmony skip the original hostile action. Either exemption is
            // enough to block it.
            return b == null || (!b.IsCharterDefenseHostilityExempt(attackerParty, defenderParty) &&
                !b.IsNationalDefenseHostilityExempt(attackerParty, defenderParty));
        }
    }

    /// <summary>城市护卫队即使攒到双倍人员也不被游戏编队上限拆出去。</summary>
    [HarmonyPatch(typeof(PartyBase), nameof(PartyBase.PartySizeLimit), MethodType.Getter)]
    internal static class CityCaravanSizePatch
    {
        private static void Postfix(PartyBase __instance, ref int __result)
        { var b = TradeBehavior.Instance;
            // A protected city caravan is allowed at least 60 members.
            if (b != null && b.SessionReady && b.ProtectCityCaravanSize(__instance.MobileParty)) __result = Math.Max(60, __result);
            if (b != null && b.SessionReady && __instance.MobileParty != null &&
                b.State.Logistics.Any(t => !t.Closed && t.PartyId == __instance.MobileParty.StringId))
                __result = Math.Max(__result, b.State.Logistics.Where(t =>
                    !t.Closed && t.PartyId == __instance.MobileParty.StringId).Max(t => t.OriginalPeople)); }
    }
}
