using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements.Workshops;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;

namespace CityTradeNetwork
{
    /// <summary>
    /// The module's entry, named by SubModule.xml: it patches the game, loads the optional adapters,
    /// adds the behaviour to every campaign and gives the real-time parts their frame tick.
    /// </summary>
    public sealed class SubModule : MBSubModuleBase
    {
        private Harmony _harmony;

        protected override void OnSubModuleLoad() { _harmony = new Harmony("CityTradeNetwork.v1"); _harmony.PatchAll(typeof(SubModule).Assembly); Log.Write("MODULE loaded"); }

        protected override void OnBeforeInitialModuleScreenSetAsRoot() { OptionalMcm.Register(); OptionalWorkshopUi.Register(); }

        protected override void OnGameStart(Game game, IGameStarter gameStarterObject)
        { if (game.GameType is Campaign && gameStarterObject is CampaignGameStarter starter) starter.AddBehavior(new TradeBehavior()); }

        protected override void OnApplicationTick(float dt)
        {
            TradeDashboardScreen.Tick();
            TradeBehavior b = TradeBehavior.Instance;
            if (b == null || Campaign.Current == null || !b.SessionReady) return;
            // Settings saved outside the campaign's own menus (the MCM menu) take effect here.
            if (ModConfiguration.PendingApply) { b.ApplyConfiguration(ModConfiguration.Store.Current); ModConfiguration.PendingApply = false; }
            b.TickNationalEscortsSafe(); b.TickCharterTravel(); b.TickCharterDefense(); b.TickNationalNotices();
        }

        public override void OnGameEnd(Game game) { TradeDashboardScreen.Shutdown(); }

        protected override void OnSubModuleUnloaded() { OptionalMcm.Unregister(); OptionalWorkshopUi.Unregister(); _harmony?.UnpatchAll(_harmony.Id); PlayerProtectionCompatibility.Unload(); }
    }

    /// <summary>A workshop's daily output reaches the town's depot as the game produces it.</summary>
    [HarmonyPatch(typeof(WorkshopsCampaignBehavior), "ProduceOutput")]
    internal static class WorkshopOutputPatch
    {
        private static void Postfix(EquipmentElement outputItem, Workshop workshop, int count) { for (int i = 0; i < count; i++) PatchSafe.Run("workshop-output", () => TradeBehavior.Instance?.OnWorkshopOutput(outputItem, workshop)); }
    }

    /// <summary>The map shows the name the mod gives the caravans, charters and convoys it runs.</summary>
    [HarmonyPatch(typeof(MobileParty), "Name", MethodType.Getter)]
    internal static class TradePartyNamePatch
    {
        private static void Postfix(MobileParty __instance, ref TextObject __result) { TextObject name = null; PatchSafe.Run("party-name", () => name = TradeBehavior.Instance?.TradePartyName(__instance)); if (name != null) __result = name; }
    }
}
