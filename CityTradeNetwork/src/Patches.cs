/*
 * Redirects wage and food calculations for the player's party while trade escort tasks are
 * running, and adds the shipment quest type with its save registration. Attribute patches rewrite
 * the MobileParty food getters and both wage getters. Install adds runtime patches to an optional
 * food behaviour found by name and to every concrete GetTotalWage model. Wage patches share
 * PayingRoster, which returns a cloned roster without the exempted guards. Static counters collect
 * each redirected call for Report and LogDaily.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.SaveSystem;
using Newtonsoft.Json;

namespace CityTradeNetwork;

/// <summary>
/// Targets the inventory-food getter and days-of-food method, applying the same food rewrite that
/// FoodTranspiler applies to the external food methods.
/// </summary>
[HarmonyPatch]
internal static class PlayerTaskFoodEstimatePatch
{
    static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions) => PlayerCargoProtection.FoodInstructions(instructions);
    static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods() { yield return AccessTools.PropertyGetter(typeof(MobileParty), "TotalFoodAtInventory"); yield return AccessTools.Method(typeof(MobileParty), "GetNumDaysForFoodToLast"); }
}

internal static class PlayerEscortWages
{
    /// <summary>
    /// Returns the real MemberRoster unless the trade session is ready, the party is the main party
    /// and some escort task has not returned to its depot. Otherwise it edits a clone, so the live
    /// roster is never changed. For each task it scans for the first element whose StringId matches
    /// TroopId and removes ExemptGuards' count. Wounded drop by min(k, wounded): with 10 troops (3
    /// wounded) and k = 5, the clone keeps 5 healthy ones.
    /// </summary>
    internal static TroopRoster PayingRoster(MobileParty party)
    {
        if (party == null) return null;
        TroopRoster real = party.MemberRoster;
        TradeBehavior trade = TradeBehavior.Instance;
        if (trade == null || !trade.SessionReady || !ReferenceEquals(party, MobileParty.MainParty)) return real;
        var guards = trade.State.Shipments.Where(t => t.TaskEscort != null && !t.TaskEscort.ReturnedToDepot).Select(t => t.TaskEscort).ToList();
        if (guards.Count == 0) return real;
        trade.ObserveTaskGuards();
        var wageRoster = real.CloneRosterData(); int excluded = 0;
        foreach (var task in guards)
            for (int i = 0; i < wageRoster.Count; i++)
            {
                var element = wageRoster.GetElementCopyAtIndex(i);
                if (element.Character == null || element.Character.StringId != task.TroopId) continue;
                int k = PlayerCargoRules.ExemptGuards(task, element.Number);
                // Only the first matching element is used per task, so a non-positive exemption
                // ends that task's scan.
                if (k <= 0) break;
                wageRoster.AddToCounts(element.Character, -k, false, -Math.Min(k, element.WoundedNumber), 0, true, -1);
                excluded += k; break;
            }
        // The counters update on every redirected call, even when no troops were excluded.
        PlayerProtectionCompatibility.WageViews++; PlayerProtectionCompatibility.LastExcludedGuards = excluded;
        return wageRoster;
    }
}

[HarmonyPatch]
internal static class PlayerTaskWagePatch
{
    static IEnumerable<MethodBase> TargetMethods() { yield return AccessTools.PropertyGetter(typeof(MobileParty), "TotalWage"); yield return AccessTools.PropertyGetter(typeof(MobileParty), "TotalWageExplained"); }
    /// <summary>
    /// The instance MemberRoster getter and static PayingRoster(MobileParty) both consume the party
    /// from the stack, so swapping the operand keeps the IL balanced. The opcode becomes Call
    /// because the original may be callvirt.
    /// </summary>
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var getter = AccessTools.PropertyGetter(typeof(MobileParty), "MemberRoster");
        var replacement = AccessTools.Method(typeof(PlayerEscortWages), nameof(PlayerEscortWages.PayingRoster));
        foreach (var instruction in instructions)
        {
            if (instruction.Calls(getter)) { instruction.opcode = OpCodes.Call; instruction.operand = replacement; }
            yield return instruction;
        }
    }
}

internal static class PlayerProtectionCompatibility
{
    /// <summary>
    /// A dedicated Harmony id lets Unload remove only these patches.
    /// </summary>
    static readonly Harmony Patches = new("CityTradeNetwork.playerProtection");
    /// <summary>
    /// Tracks patched methods so repeated Install calls skip them.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<MethodBase> Installed = new();
    internal static long FoodCommits, WageViews, ModelCalls; internal static int LastExcludedGuards;

    /// <summary>
    /// Yields nothing when the behaviour type is absent, and logs each missing method name instead
    /// of failing.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<MethodBase> FoodTargets()
    {
        var behaviour = AccessTools.TypeByName("HarvestAndProduction.Behaviors.FoodConsumptionPriorityBehavior");
        if (behaviour == null) yield break;
        foreach (string name in new[] { "OnDailyTickParty", "TryArmyFoodSharing", "ProactivelySlaughterExcessLivestock", "TryAutoSlaughterLivestockBatch", "RemoveFoodProportionally" })
        {
            var method = AccessTools.Method(behaviour, name);
            if (method != null) yield return method; else Log.Write("PLAYER PROTECTION missing HAP food method: " + name);
        }
    }
    /// <summary>
    /// Collects the default model, an optional naval model and the campaign's active model.
    /// Distinct drops the duplicate when the active model is one of the others, and abstract
    /// overrides are skipped because they have no body.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<MethodBase> WageTargets()
    {
        var types = new System.Collections.Generic.List<Type> { typeof(DefaultPartyWageModel) };
        Type navalWage = AccessTools.TypeByName("NavalDLC.GameComponents.NavalDLCPartyWageModel");
        if (navalWage != null) types.Add(navalWage);
        if (Campaign.Current?.Models != null) types.Add(Campaign.Current.Models.PartyWageModel.GetType());
        return types.Select(t => AccessTools.Method(t, "GetTotalWage", new[] { typeof(MobileParty), typeof(TroopRoster), typeof(bool) }))
            .Where(m => m != null && !m.IsAbstract).Distinct().Cast<MethodBase>().ToList();
    }

    internal static void Install()
    {
        foreach (MethodBase target in FoodTargets().Concat(WageTargets()))
        {
            if (Installed.Contains(target)) continue;
            // The only wage target name is GetTotalWage, so any other name is treated as a food
            // method.
            bool food = target.Name != "GetTotalWage";
            try
            {
                // Food methods get a Begin prefix, the food transpiler and an End finalizer. Wage
                // methods get only the roster prefix. Priority.First puts the prefix ahead of
                // other prefixes.
                Patches.Patch(target, prefix: new HarmonyMethod(typeof(PlayerProtectionCompatibility), food ? nameof(FoodBegin) : nameof(WagePrefix)) { priority = Priority.First },
                    transpiler: food ? new HarmonyMethod(typeof(PlayerProtectionCompatibility), nameof(FoodTranspiler)) : null,
                    finalizer: food ? new HarmonyMethod(typeof(PlayerProtectionCompatibility), nameof(FoodEnd)) : null);
                // Added only after a successful patch, so a failed hook is retried on the next
                // Install.
                Installed.Add(target);
                Log.Write("PLAYER PROTECTION hooked " + target.DeclaringType.FullName + "." + target.Name);
            }
            catch (Exception ex) { Log.Write("PLAYER PROTECTION hook failed " + target + ": " + ex); }
        }
    }
    static void FoodBegin() => PlayerCargoProtection.Begin();
    static IEnumerable<CodeInstruction> FoodTranspiler(IEnumerable<CodeInstruction> instructions) => PlayerCargoProtection.FoodInstructions(instructions);
    /// <summary>
    /// A finalizer also runs when the method throws, so every Begin is matched by End. Returning
    /// __exception rethrows it unchanged.
    /// </summary>
    static Exception FoodEnd(Exception __exception) { PlayerCargoProtection.End(); return __exception; }
    static void WagePrefix(MobileParty __0, ref TroopRoster __1)
    {
        // Swaps only when the caller passed the party's own MemberRoster. A clone from
        // PayingRoster is a different object, so it is not exempted twice.
        if (__0 == null || __1 == null || !ReferenceEquals(__1, __0.MemberRoster)) return;
        ModelCalls++; __1 = PlayerEscortWages.PayingRoster(__0);
    }
    /// <summary>
    /// Builds a diagnostic snapshot of the counters, installed hooks, player-related shipments and
    /// the main party's real roster.
    /// </summary>
    internal static object Report()
    {
        var trade = TradeBehavior.Instance; var main = MobileParty.MainParty;
        return new
        {
            FoodCommits, WageViews, ModelCalls, LastExcludedGuards,
            PayablePartyWage = main?.TotalWage,
            WageModel = Campaign.Current?.Models.PartyWageModel.GetType().FullName,
            Hooks = Installed.Select(m => m.DeclaringType.FullName + "." + m.Name).ToList(),
            Contracts = trade?.State.Shipments.Where(s => s.PlayerLed || s.TaskEscort != null).Select(s => new { s.Id, s.Closed, s.PartyId, s.TaskEscort, s.Cargo }).ToList(),
            ActualRoster = main?.MemberRoster.GetTroopRoster().Select(r => new { Id = r.Character?.StringId, r.Number, r.WoundedNumber }).ToList()
        };
    }
    /// <summary>
    /// Skips the log unless an open player-led shipment or an unreturned escort exists. Reading
    /// TotalWage goes through the patched getter, so the logged WageViews includes this read.
    /// </summary>
    internal static void LogDaily()
    {
        var trade = TradeBehavior.Instance; var main = MobileParty.MainParty;
        if (trade == null || !trade.SessionReady || main == null ||
            !trade.State.Shipments.Any(s => (!s.Closed && s.PlayerLed) || (s.TaskEscort != null && !s.TaskEscort.ReturnedToDepot))) return;
        int currentWage = main.TotalWage;
        Log.Write("PLAYER PROTECTION daily " + JsonConvert.SerializeObject(new { FoodCommits, WageViews, ModelCalls, LastExcludedGuards, Wage = currentWage,
            Contracts = trade.State.Shipments.Where(s => (!s.Closed && s.PlayerLed) || (s.TaskEscort != null && !s.TaskEscort.ReturnedToDepot))
                .Select(s => new { s.Id, s.PartyId, s.Closed, s.Cargo, s.TaskEscort }).ToList() }));
    }
    /// <summary>
    /// Clearing Installed lets a later Install reapply every hook.
    /// </summary>
    internal static void Unload() { Patches.UnpatchAll(Patches.Id); Installed.Clear(); }
}

/// <summary>
/// Quest linked to a shipment only by its saved Id, with no deadline (CampaignTime.Never).
/// </summary>
public sealed class TradeQuest : QuestBase
{
    [SaveableField(1)] public string ShipmentId;
    public override TaleWorlds.Localization.TextObject Title => new("商栈贸易：双向运输");
    public override bool IsRemainingTimeHidden => true;
    public TradeQuest(string id, string shipmentId, TaleWorlds.CampaignSystem.Hero giver) : base(id, giver, CampaignTime.Never, 0) { ShipmentId = shipmentId; }
    protected override void SetDialogs() { }
    protected override void InitializeQuestOnGameLoad() { }
    protected override void RegisterEvents() { }
    /// <summary>
    /// Removes tracking from the route settlements and the depot town. Unresolved ids are dropped
    /// and Distinct stops a town being removed twice.
    /// </summary>
    internal void ClearLegacyTracking(Shipment trip)
    {
        var trade = TradeBehavior.Instance;
        foreach (var settlement in trip.Route.Concat(new[] { trade.State.FindDepot(trip.DepotId).TownId })
            .Select(trade.Place).Where(s => s != null).Distinct())
            if (IsTracked(settlement)) RemoveTrackedObject(settlement);
    }
    public void SetProgress(Shipment trip, string message)
    {
        TradeBehavior.Instance.RefreshPlayerTaskMarker(trip);
        // The oldest entry is dropped only when more than 20 exist, so after the add the journal
        // can hold 21 entries.
        if (JournalEntries.Count > 20) RemoveLog(JournalEntries[0]);
        AddLog(new TaleWorlds.Localization.TextObject(message));
    }
    public override void OnCanceled()
    {
        var trade = TradeBehavior.Instance; if (trade == null) return;
        // Only an open shipment with this quest's id is affected; otherwise cancelling changes
        // nothing.
        var trip = trade.State.Shipments.FirstOrDefault(s => s.Id == ShipmentId && !s.Closed);
        if (trip != null)
        {
            // A pending accident handover leaves the shipment untouched apart from a reminder.
            if (trip.CityEscort?.Accident == true)
            { trade.Notice("事故待交接仍保留，请按期前往标记城市报告。"); return; }
            // The cancellation counts as early when there is no city escort or not every
            // destination is completed. Either way the trip is marked as returning.
            trip.QuestCancelled = trip.CityEscort == null || trip.CityEscort.CompletedStops.Count < trip.CityEscort.Destinations.Count; trip.Returning = true;
            trip.Status = "任务取消，待返城清算"; trade.RefreshPlayerTaskMarker(trip);
            // The notice depends on the escort type, and on RewardVersion 2 or higher for
            // non-escort trips.
            trade.Notice(trip.CityEscort != null
                ? "请与商队实际返城交接；提前返城按完成比例结算保障费、无提成，并按未完成比例扣信誉。"
                : trip.RewardVersion >= 2
                ? "请与商队实际回到出发商栈交回货物与余款，结算已完成部分报酬及旧任务押金。"
                : "请回出发商栈交回货物与余款；旧合同取消不发带队报酬。");
        }
    }
}

public sealed class TradeSaveDefiner : TaleWorlds.SaveSystem.SaveableTypeDefiner
{
    /// <summary>
    /// The base id and TradeQuest's id 1 locate the type in existing saves, so neither can change
    /// without breaking them.
    /// </summary>
    public TradeSaveDefiner() : base(2060154000) { }
    protected override void DefineClassTypes() { AddClassDefinition(typeof(TradeQuest), 1); }
}
