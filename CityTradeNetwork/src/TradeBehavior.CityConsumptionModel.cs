/*
 * Handles one shipment's dashboard commands, and holds the city consumption records and the rules
 * that turn prosperity, food stocks and grain price into daily units, budgets, stock targets and a
 * prosperity bonus. CityConsumptionState keeps one town's daily samples and quarterly totals.
 * CityConsumptionRules reads those samples through Fulfilment, and Validate checks a loaded list,
 * throwing on the first bad entry. Most rules return 0 rather than throw when an input is
 * non-finite or not positive. CityEscortContract keeps an escort contract's stops and money, and
 * derives Completion and Settled from them.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TaleWorlds.Core;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Localization;
using TaleWorlds.SaveSystem;
using TaleWorlds.MountAndBlade;
using TaleWorlds.Library;
using TaleWorlds.InputSystem;
using HarmonyLib;

namespace CityTradeNetwork
{
    public sealed partial class TradeBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Routes an option string to its trip action. An unknown option does nothing. When manage
        /// is false, the station list, receipt and purchase detail show only a no-permission
        /// message. The other options ignore manage.
        /// </summary>
        private void DashboardTripOption(Shipment s, bool manage, string option)
        {
            switch (option)
            {
                case "handoff": Handoff(s); break;
                case "escort": CharterCommand(s, "escort"); break;
                // These three cases pass the option string itself to CharterCommand, then reopen
                // the trip view so the new order shows.
                case "follow":
                case "wait":
                case "next":
                    CharterCommand(s, option);
                    OpenTrip(s);
                    break;
                case "pause":
                    // Toggles the pause in place. OpenTrip then redraws the view with the new
                    // state.
                    s.Paused = !s.Paused;
                    OpenTrip(s);
                    break;
                case "recall":
                    // Recall runs only inside the confirm callback, and the trip view reopens
                    // after it.
                    Confirm("提前返城", TaskContractText(s) + "\n确认后放弃后续站点，请返回出发城交接。", delegate { DashboardTripAction(s, "recall"); OpenTrip(s); });
                    break;
                case "track": TrackRoute(s); break;
                case "trade": PlayerTrade(); break;
                case "stations": Alert("各站任务清单", manage ? PlayerStopText(s) : "无清单查看权限", delegate { OpenTrip(s); }, "关闭"); break;
                case "receipt":
                    Alert("最近交易回执", manage ? LastPlayerStopReceipt(s) : "无回执查看权限", delegate { OpenTrip(s); }, "关闭");
                    break;
                case "detail":
                    // Lists only purchases whose item passes IsTradeItemId. Each line shows units
                    // in cargo against the target, then the purpose.
                    Alert("采购进度", manage ? string.Join("\n", s.Purchases.Where(n => IsTradeItemId(n.ItemId)).Select(n => ItemName(n.ItemId) + " " + Inventory.Count(s.Cargo, n.ItemId) + "/" + n.Target + " · " + n.Purpose).ToArray()) : "没有完整采购单权限", delegate { OpenTrip(s); }, "关闭");
                    break;
            }
        }
    }
    /// <summary>
    /// One day's consumption of one item in one town.
    /// </summary>
    public sealed class CityConsumptionSample
    {
        public int Day;
        public string ItemId;
        /// <summary>
        /// Validate rejects any value that is not one of CityConsumptionRules.Groups.
        /// </summary>
        public string Group;
        public double TargetValue;
        public double SupplementBudget;
        /// <summary>
        /// Fulfilment counts at most TargetValue of this, so consuming more than the target earns
        /// nothing extra.
        /// </summary>
        public double ConsumedValue;
        public int UnitPrice;
        /// <summary>
        /// Fulfilment skips samples with this flag set.
        /// </summary>
        public bool Food;
        public int Quantity;
    }

    /// <summary>
    /// One town's consumption history. Validate requires every TownId in a list to be non-empty and
    /// unique.
    /// </summary>
    public sealed class CityConsumptionState
    {
        public string TownId;
        public string EconomyModel;
        public string FoodModel;
        public string ProsperityModel;
        public double Budget;
        /// <summary>
        /// Validate keeps this within 0 to 0.50, the largest value Prosperity can return.
        /// </summary>
        public double ProsperityBonus;
        /// <summary>
        /// -1 means no day has been recorded yet.
        /// </summary>
        public int LastDay = -1;
        public string Mode = "尚未记录每日消费";
        public List<CityConsumptionSample> Samples = new List<CityConsumptionSample>();
        public List<CityConsumptionQuarter> Quarters = new List<CityConsumptionQuarter>();
    }

    /// <summary>
    /// Totals for one quarter. Validate rejects two entries with the same Quarter in one state.
    /// </summary>
    public sealed class CityConsumptionQuarter
    {
        public int Quarter;
        public int Quantity;
        public int ObservedDays;
        public double ConsumedValue;
        public double SupplementBudget;
    }

    public sealed class CityConsumptionRow
    {
        public string ItemId;
        public string Group;
        public string Mode;
        public double ExpectedDaily;
        public double ObservedDaily;
        public double SupplementBudget;
        public int Target;
        public int InTransit;
        public int Available;
    }

    public static class CityConsumptionRules
    {
        /// <summary>
        /// The index of each group matches the same index in the three share arrays. Each share
        /// array sums to 1.0.
        /// </summary>
        public static readonly string[] Groups = { "日常用品", "衣料", "酒饮", "贵重品", "耐用品" };
        public static readonly double[] CivilShares = { 0.35, 0.30, 0.20, 0.10, 0.05 };
        public static readonly double[] GarrisonShares = { 0.45, 0.45, 0, 0, 0.10 };
        public static readonly double[] ProsperityShares = { 0.35, 0.30, 0.15, 0.15, 0.05 };

        /// <summary>
        /// Returns -1 for an unlisted item. Share would then index out of range, so callers must
        /// check for -1 first.
        /// </summary>
        public static int GroupIndex(string item)
        {
            if (item == "salt" || item == "pottery") return 0;
            if (item == "linen" || item == "felt" || item == "leather") return 1;
            if (item == "wine" || item == "beer") return 2;
            if (item == "velvet" || item == "jewelry") return 3;
            if (item == "tools") return 4;
            return -1;
        }

        /// <summary>
        /// Rises linearly from 0.25 to 1 over 336 hours and is clamped at both ends. For example,
        /// 168 hours after the start gives 0.25 + 0.75 × 0.5 = 0.625, and any time before the start
        /// gives 0.25.
        /// </summary>
        public static double Ramp(double startHour, double nowHour)
        { return 0.25 + 0.75 * Math.Max(0, Math.Min(1, (nowHour - startHour) / 336.0)); }

        /// <summary>
        /// The percent is clamped to the range 0 to 30. Prosperity 2000 at 5% gives 100 units a
        /// day.
        /// </summary>
        public static double DailyUnits(double prosperity, double percent)
        { return Finite(prosperity) && Finite(percent) ? Math.Max(0, prosperity) * Math.Max(0, Math.Min(30, percent)) / 100.0 : 0; }

        /// <summary>
        /// Takes three days of units, rounds up and caps the result at 3000, but never returns less
        /// than minimum. A minimum above 3000 still wins. For example, 100 daily units give 300.
        /// </summary>
        public static int ProcurementTarget(int minimum, double prosperity, double percent)
        { return (int)Math.Max(Math.Max(0, minimum), Math.Min(3000, Math.Ceiling(DailyUnits(prosperity, percent) * 3))); }

        /// <summary>
        /// Strength 2 uses 0.35 and 0.75, strength 1 uses 0.15 and 0.35, and any higher strength
        /// uses 0.60 and 1.25. The result is the lesser of baseline × multiple and cap × food ×
        /// grain price, scaled by the ramp. For example, strength 1, baseline 10000, food 300 and
        /// price 20 give min(1500, 2100) × 0.625 = 937.5.
        /// </summary>
        public static double DemandBudget(int strength, double baseline, double civilianFood, double garrisonFood, double grainPrice, double ramp)
        {
            if (strength <= 0 || !Finite(baseline) || !Finite(civilianFood) || !Finite(garrisonFood) || !Finite(grainPrice) || !Finite(ramp) || baseline <= 0 || grainPrice <= 0) return 0;
            double multiple = strength == 2 ? 0.35 : strength == 1 ? 0.15 : 0.60;
            double cap = strength == 2 ? 0.75 : strength == 1 ? 0.35 : 1.25;
            return Math.Max(0, Math.Min(baseline * multiple, cap * (Math.Max(0, civilianFood) + Math.Max(0, garrisonFood)) * grainPrice)) * Math.Max(0, Math.Min(1, ramp));
        }

        /// <summary>
        /// Same shape as DemandBudget with smaller factors. For example, strength 2, baseline
        /// 10000, food 300 and price 20 give min(1500, 1200) = 1200 before the ramp.
        /// </summary>
        public static double Budget(int strength, double baseline, double civilianFood, double garrisonFood, double grainPrice, double ramp)
        {
            if (strength <= 0 || !Finite(baseline) || !Finite(civilianFood) || !Finite(garrisonFood) || !Finite(grainPrice) || !Finite(ramp) || baseline <= 0 || grainPrice <= 0) return 0;
            double multiple = strength == 2 ? 0.15 : strength == 1 ? 0.05 : 0.25;
            double cap = strength == 2 ? 0.20 : strength == 1 ? 0.10 : 0.30;
            return Math.Max(0, Math.Min(baseline * multiple, cap * (Math.Max(0, civilianFood) + Math.Max(0, garrisonFood)) * grainPrice)) * Math.Max(0, Math.Min(1, ramp));
        }

        /// <summary>
        /// Blends the civil and garrison shares, weighted by each food stock. For example, civilian
        /// 300 and garrison 100 for group 0 give (105 + 45) / 400 = 0.375. With no food at all the
        /// result is 0.
        /// </summary>
        public static double Share(int group, double civilianFood, double garrisonFood)
        {
            double food = Math.Max(0, civilianFood) + Math.Max(0, garrisonFood);
            return food <= 0 ? 0 : (CivilShares[group] * Math.Max(0, civilianFood) + GarrisonShares[group] * Math.Max(0, garrisonFood)) / food;
        }

        /// <summary>
        /// Covers the seven days from day - 6 to day. A group with no target in that window adds
        /// nothing, so it lowers the total instead of being left out. For example, group 0 at half
        /// and every other group full give 0.175 + 0.65 = 0.825.
        /// </summary>
        public static double Fulfilment(CityConsumptionState state, int day)
        {
            double total = 0;
            for (int g = 0; g < Groups.Length; g++)
            {
                IEnumerable<CityConsumptionSample> rows = state.Samples.Where(s => !s.Food && s.Day >= day - 6 && s.Day <= day && s.Group == Groups[g]);
                double target = rows.Sum(s => s.TargetValue);
                double consumed = rows.Sum(s => Math.Min(s.TargetValue, s.ConsumedValue));
                if (target > 0)
                    total += ProsperityShares[g] * Math.Max(0, Math.Min(1, consumed / target));
            }
            return Math.Max(0, Math.Min(1, total));
        }

        /// <summary>
        /// Half the clamped fulfilment, minus the bonus already held, floored at 0. For example,
        /// 0.8 with 0.1 existing gives 0.3.
        /// </summary>
        public static double Prosperity(double fulfilment, double existing)
        { return Math.Max(0, 0.5 * Math.Max(0, Math.Min(1, fulfilment)) - Math.Max(0, existing)); }

        /// <summary>
        /// Splits the group's civil share of daily units evenly among its members. For example,
        /// prosperity 2000, 5%, group 0 and 2 members give 100 × 0.35 / 2 = 17.5.
        /// </summary>
        public static double ProsperityDaily(double prosperity, double percent, int group, int members)
        { return prosperity <= 0 || percent <= 0 || group < 0 || group >= CivilShares.Length || members <= 0 || !Finite(prosperity) || !Finite(percent) ? 0 : prosperity * Math.Min(30, percent) / 100.0 * CivilShares[group] / members; }

        /// <summary>
        /// Groups 3 and up stock five days, the others three, capped at 100000. For example, 17.5
        /// in group 0 gives ceil(52.5) = 53.
        /// </summary>
        public static int RefillTarget(double daily, int group)
        { return daily <= 0 || !Finite(daily) ? 0 : (int)Math.Min(100000, Math.Ceiling(daily * (group >= 3 ? 5 : 3))); }

        public static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        /// <summary>
        /// Checks the list first, then each state's quarters, totals and samples. It throws
        /// InvalidOperationException at the first failure and changes nothing.
        /// </summary>
        public static void Validate(List<CityConsumptionState> states)
        {
            if (states == null) throw new InvalidOperationException("城市消费数据缺失。");
            if (states.Any(s => s == null || string.IsNullOrEmpty(s.TownId)) || states.GroupBy(s => s.TownId).Any(g => g.Count() > 1))
                throw new InvalidOperationException("城市消费标识无效。");
            foreach (CityConsumptionState state in states)
            {
                if (state.Quarters == null || state.Quarters.GroupBy(q => q.Quarter).Any(g => g.Count() > 1) || state.Quarters.Any(q => q.Quantity < 0 || q.ObservedDays < 0 || !Finite(q.ConsumedValue) || q.ConsumedValue < 0 || !Finite(q.SupplementBudget) || q.SupplementBudget < 0))
                    throw new InvalidOperationException("城市季度消费观测无效。");
                if (state.Samples == null || !Finite(state.Budget) || state.Budget < 0 || !Finite(state.ProsperityBonus) || state.ProsperityBonus < 0 || state.ProsperityBonus > 0.50)
                    throw new InvalidOperationException("城市消费汇总无效。");
                foreach (CityConsumptionSample sample in state.Samples)
                    if (sample == null || string.IsNullOrEmpty(sample.ItemId) || !Groups.Contains(sample.Group) || sample.Quantity < 0 || sample.UnitPrice < 0 || !Finite(sample.TargetValue) || sample.TargetValue < 0 || !Finite(sample.SupplementBudget) || sample.SupplementBudget < 0 || !Finite(sample.ConsumedValue) || sample.ConsumedValue < 0)
                        throw new InvalidOperationException("城市消费记录无效。");
            }
        }
    }
    /// <summary>
    /// Bookkeeping for one escort contract: its stops, the people counted, and the money reserved,
    /// due and paid.
    /// </summary>
    public sealed class CityEscortContract
    {
        public int Version = 1;
        public string Result;
        public string Type = "盈利贸易";
        public int Tier = 1;
        public int RequiredPeople = 20;
        public int OriginalPeople;
        public int ObservedPeople;
        public int LostPeople;
        public int BaseFee = 1000;
        public int CommissionPercent = 3;
        public long ReservedCash;
        public long CommissionReserved;
        public long Sales;
        public long BaseDue;
        public long CommissionDue;
        public long TotalDue;
        public long Paid;
        public bool Accident;
        public string HandoverTownId;
        public List<string> Destinations = new List<string>();
        public List<string> CompletedStops = new List<string>();
        public List<string> AccidentHandoffs = new List<string>();
        public bool Closed;
        public bool ForcedReturn;
        public bool ReputationApplied;
        public bool DeadlineBlocked;
        public bool ConvoyDestroyed;
        public bool ReturnCashDetached;
        public double ReportDeadlineHour;
        public double AccidentHour;
        public double BlockedSinceHour;
        public int ReputationChange;
        /// <summary>
        /// Completed stops over destinations, for example 2 of 4 gives 0.5. With no destinations
        /// the result is 0.
        /// </summary>
        public double Completion => Destinations.Count == 0 ? 0 : (double)CompletedStops.Count / Destinations.Count;
        /// <summary>
        /// Requires the contract to be closed, paid exactly the total due, and holding no reserved
        /// cash or commission.
        /// </summary>
        public bool Settled => Closed && Paid == TotalDue && ReservedCash == 0 && CommissionReserved == 0;
    }
}
