/*
 * Keeps cargo reserved by open trade shipments and logistics trips out of food consumption, and
 * adds two campaign tweaks tied to the trade behavior: a speed bonus and a filter on which troops
 * may join certain rosters. The food patch opens a scope with Begin and closes it with End in a
 * finalizer. Inside that scope, the patched methods' reads of a party's item roster are redirected
 * to a per-party copy that hides reserved goods. End writes the copy's net changes back to the
 * real roster. PerformanceBook times named sections and logs slow hourly runs.
 */
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;

namespace CityTradeNetwork
{
    [HarmonyPatch(typeof(DefaultPartySpeedCalculatingModel), "CalculateBaseSpeed")]
    internal static class MountedSpeedPatch
    {
        /// <summary>
        /// AddFactor scales the base number, so dividing by BaseNumber turns the absolute bonus
        /// into a factor. For example, base 4 and bonus 1 give factor 0.25, which adds exactly 1. A
        /// non-positive base is skipped because it cannot be divided by.
        /// </summary>
        internal static void ApplyBonus(ref ExplainedNumber value, float bonus)
        {
            if (bonus > 0f && value.BaseNumber > 0f)
                value.AddFactor(bonus / value.BaseNumber, TradeBehavior.T("骑乘商队整编"));
        }

        private static void Postfix(MobileParty mobileParty, ref ExplainedNumber __result)
        {
            TradeBehavior behavior = TradeBehavior.Instance;
            if (behavior == null) return;
            // The behavior receives the already computed speed, so its bonus can depend on it.
            float bonus = behavior.MountedSpeedBonus(mobileParty, __result.ResultNumber);
            ApplyBonus(ref __result, bonus);
        }
    }

    [HarmonyPatch(typeof(TroopRoster), "AddToCounts")]
    internal static class MountedRecruitPatch
    {
        /// <summary>
        /// For a roster the behavior marks as mounted, a positive count of a non-hero unmounted
        /// troop skips the original AddToCounts and returns -1. Every other call runs the original
        /// unchanged.
        /// </summary>
        private static bool Prefix(TroopRoster __instance, CharacterObject character, int count, ref int __result)
        {
            TradeBehavior behavior = TradeBehavior.Instance;
            if (count <= 0 || character == null || character.IsHero || character.IsMounted || behavior == null || !behavior.IsMountedRoster(__instance)) return true;
            __result = -1;
            return false;
        }
    }

    /// <summary>
    /// Not synchronized; each Measure must be disposed exactly once for its time to be recorded.
    /// </summary>
    internal sealed class PerformanceBook
    {
        private sealed class Metric { internal long Calls; internal double TotalMs; internal double MaxMs; }
        private readonly Dictionary<string, Metric> _metrics = new Dictionary<string, Metric>();
        private long _lastLog;

        internal IDisposable Measure(string name)
        {
            return new Timing(this, name);
        }

        private void Add(string name, double ms)
        {
            Metric metric;
            if (!_metrics.TryGetValue(name, out metric)) _metrics[name] = metric = new Metric();
            metric.Calls++;
            metric.TotalMs += ms;
            metric.MaxMs = Math.Max(metric.MaxMs, ms);
            // Only "hourly" runs of 100 ms or more are logged, and at most once per 60 seconds of
            // Stopwatch time. A zero _lastLog lets the first slow run log at once.
            if (name == "hourly" && ms >= 100d && (_lastLog == 0L || Stopwatch.GetTimestamp() - _lastLog > Stopwatch.Frequency * 60))
            {
                _lastLog = Stopwatch.GetTimestamp();
                Log.Write("PERF hourly ms=" + ms.ToString("0.0", CultureInfo.InvariantCulture) + " " + JsonConvert.SerializeObject(Snapshot()));
            }
        }

        internal object Snapshot()
        {
            return _metrics.ToDictionary(p => p.Key, p => new { Calls = p.Value.Calls, TotalMs = Math.Round(p.Value.TotalMs, 2), MaxMs = Math.Round(p.Value.MaxMs, 2) });
        }

        private sealed class Timing : IDisposable
        {
            private readonly PerformanceBook _owner;
            private readonly string _name;
            private readonly long _start;
            internal Timing(PerformanceBook owner, string name) { _owner = owner; _name = name; _start = Stopwatch.GetTimestamp(); }
            /// <summary>
            /// Converts Stopwatch ticks to milliseconds. For example, 50,000 ticks at a frequency
            /// of 10,000,000 give 5 ms.
            /// </summary>
            public void Dispose() { _owner.Add(_name, (Stopwatch.GetTimestamp() - _start) * 1000d / Stopwatch.Frequency); }
        }
    }

    internal static class PlayerCargoProtection
    {
        /// <summary>
        /// Per-thread nesting depth. Nested Begin calls share one set of views, and only the
        /// outermost End commits them.
        /// </summary>
        [ThreadStatic] private static int _depth;
        [ThreadStatic] private static Dictionary<MobileParty, FoodView> _views;
        internal sealed class FoodView { internal ItemRoster Real, Before, Available; }

        internal static void Begin()
        {
            if (_depth++ == 0) _views = new Dictionary<MobileParty, FoodView>();
        }

        private static bool Protected(MobileParty party)
        {
            TradeBehavior behavior = TradeBehavior.Instance;
            // A party is protected only while at least one open shipment or logistics trip it
            // carries still has cargo.
            return behavior != null && behavior.SessionReady && party != null && (behavior.State.Shipments.Any(t => !t.Closed && t.PartyId == party.StringId && t.Cargo.Count > 0)
                || behavior.State.Logistics.Any(t => !t.Closed && t.PartyId == party.StringId && t.Cargo.Count > 0));
        }

        private static FoodView CreateView(MobileParty party)
        {
            TradeBehavior behavior = TradeBehavior.Instance;
            ItemRoster real = party.ItemRoster;
            ItemRoster available = new ItemRoster(real);
            foreach (var group in real.Where(r => r.EquipmentElement.Item != null).GroupBy(r => r.EquipmentElement.Item))
            {
                // Shipment reservations come from PlayerCargoRules and are added to the cargo of
                // this party's open logistics trips for the same item.
                long reserved = PlayerCargoRules.Reserved(behavior.State.Shipments, party.StringId, group.Key.StringId)
                    + behavior.State.Logistics.Where(t => !t.Closed && t.PartyId == party.StringId)
                        .SelectMany(t => t.Cargo).Where(c => c.ItemId == group.Key.StringId).Sum(c => c.Quantity);
                // Reservations are taken only from unmodified stacks, so modified items of the
                // same kind stay fully available. The long total is clamped to int before
                // subtracting.
                foreach (ItemRosterElement element in group.Where(r => r.EquipmentElement.ItemModifier == null))
                {
                    int taken = Math.Min(element.Amount, (int)Math.Min(int.MaxValue, reserved));
                    if (taken > 0) available.AddToCounts(element.EquipmentElement, -taken);
                    reserved -= taken;
                }
            }
            // Before is a separate copy, so End can tell what the patched code changed in
            // Available.
            return new FoodView { Real = real, Available = available, Before = new ItemRoster(available) };
        }

        internal static ItemRoster AvailableRoster(MobileParty party)
        {
            if (!Protected(party)) return party.ItemRoster;
            // Outside a Begin/End scope the view is built fresh and not cached. End never sees it,
            // so edits to it do not reach the real roster.
            if (_depth == 0) return CreateView(party).Available;
            FoodView v;
            if (!_views.TryGetValue(party, out v)) { v = CreateView(party); _views.Add(party, v); }
            return v.Available;
        }

        internal static int AvailableFood(MobileParty party)
        {
            // Inside a scope this reuses the cached view, so the count matches what the patched
            // code will consume.
            if (_depth > 0) return AvailableRoster(party).Where(r => r.EquipmentElement.Item != null && r.EquipmentElement.Item.IsFood).Sum(r => r.Amount);
            TradeBehavior behavior = TradeBehavior.Instance;
            Dictionary<string, long> reserved = new Dictionary<string, long>();
            long x;
            if (behavior != null && behavior.SessionReady)
            {
                foreach (Shipment s in behavior.State.Shipments)
                    if (!s.Closed && s.PartyId == party.StringId)
                        foreach (Stock c in s.Cargo) { reserved.TryGetValue(c.ItemId, out x); reserved[c.ItemId] = x + c.Quantity; }
                foreach (LogisticsTrip t in behavior.State.Logistics)
                    if (!t.Closed && t.PartyId == party.StringId)
                        foreach (Stock c in t.Cargo) { reserved.TryGetValue(c.ItemId, out x); reserved[c.ItemId] = x + c.Quantity; }
            }
            // Only unmodified food stacks use up the reserve, and the reserve map is decremented
            // so stacks share it. For example, 15 grain with 10 reserved counts 5.
            long available = 0L;
            foreach (ItemRosterElement e in party.ItemRoster)
            {
                ItemObject item = e.EquipmentElement.Item;
                if (item == null || !item.IsFood) continue;
                long remainingReserve = 0L;
                if (e.EquipmentElement.ItemModifier == null) reserved.TryGetValue(item.StringId, out remainingReserve);
                int protect = (int)Math.Min(Math.Max(0, e.Amount), Math.Max(0L, remainingReserve));
                available += Math.Max(0, e.Amount - protect);
                if (protect > 0) reserved[item.StringId] = remainingReserve - protect;
            }
            return (int)Math.Min(int.MaxValue, available);
        }

        internal static void End()
        {
            // An unmatched End at depth zero is ignored, and inner Ends only decrease the depth.
            if (_depth <= 0 || --_depth != 0) return;
            Dictionary<MobileParty, FoodView> views = _views;
            _views = null;
            foreach (FoodView v in views.Values)
            {
                foreach (EquipmentElement element in v.Before.Select(r => r.EquipmentElement).Concat(v.Available.Select(r => r.EquipmentElement)).Distinct().ToList())
                {
                    // Net change per equipment element. If Before and Available both had 5 grain
                    // and consumption left 3, the delta of -2 is applied, so a real stack of 15
                    // becomes 13 and reserved goods stay.
                    int before = v.Before.Where(r => r.EquipmentElement.Equals(element)).Sum(r => r.Amount), after = v.Available.Where(r => r.EquipmentElement.Equals(element)).Sum(r => r.Amount), delta = after - before;
                    if (delta != 0) v.Real.AddToCounts(element, delta);
                }
                PlayerProtectionCompatibility.FoodCommits++;
            }
        }

        internal static IEnumerable<CodeInstruction> FoodInstructions(IEnumerable<CodeInstruction> instructions)
        {
            var getter = AccessTools.PropertyGetter(typeof(MobileParty), "ItemRoster");
            var replacement = AccessTools.Method(typeof(PlayerCargoProtection), "AvailableRoster");
            foreach (var instruction in instructions)
            {
                // The getter takes the party from the stack and returns a roster, so the static
                // AvailableRoster(MobileParty) fits the same stack. That is why the opcode becomes
                // a plain call.
                if (instruction.Calls(getter)) { instruction.opcode = OpCodes.Call; instruction.operand = replacement; }
                yield return instruction;
            }
        }
    }

    [HarmonyPatch]
    internal static class PlayerTaskFoodPatch
    {
        private static void Prefix() { PlayerCargoProtection.Begin(); }
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) { return PlayerCargoProtection.FoodInstructions(instructions); }
        /// <summary>
        /// A finalizer runs even when the original throws, so the scope always closes. Returning
        /// the exception unchanged lets it propagate.
        /// </summary>
        private static Exception Finalizer(Exception __exception) { PlayerCargoProtection.End(); return __exception; }
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // If one of these methods calls another, the depth counter makes them share a single
            // scope and commit once.
            foreach (string name in new[] { "PartyConsumeFood", "MakeFoodConsumption", "SlaughterLivestock" })
                yield return AccessTools.Method(typeof(FoodConsumptionBehavior), name);
        }
    }
}
