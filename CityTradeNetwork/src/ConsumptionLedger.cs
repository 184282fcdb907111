/*
 * Hooks into the game's town consumption and prosperity calculation. The prefix snapshots a town's
 * consumption through BeginConsumption, Harmony carries that snapshot in __state, and the postfix
 * passes it to EndConsumption. A second postfix adds the trade layer's supply to the town's
 * prosperity change. Each hook does nothing until the session is ready, and logs exceptions
 * instead of letting them reach the game.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.CampaignBehaviors;

namespace CityTradeNetwork
{
    sealed class ConsumptionObservation
    {
        public CityConsumptionState State;
        public int Day;
        public System.Collections.Generic.List<ConsumptionItem> Items = new System.Collections.Generic.List<ConsumptionItem>();
    }

    sealed class ConsumptionItem
    {
        public ItemObject Item;
        public int Before, Price;
        public double Target, Extra;
    }

    [HarmonyPatch(typeof(ItemConsumptionBehavior), "MakeConsumption")]
    static class CityConsumptionPatch
    {
        /// <summary>
        /// __0 and __1 bind by position to the town and the category amounts. __state must be set
        /// on every path, so it starts as null, and the postfix skips the null case.
        /// </summary>
        static void Prefix(Town __0, Dictionary<ItemCategory,float> __1, out ConsumptionObservation __state)
        {
            __state = null;
            var trade = TradeBehavior.Instance; if (trade == null || !trade.SessionReady) return;
            try { __state = trade.BeginConsumption(__0, __1); }
            catch (Exception e) { Log.Write("CONSUMPTION OBSERVE: " + e); }
        }
        static void Postfix(Town __0, ConsumptionObservation __state)
        {
            if (__state == null) return;
            try { if (TradeBehavior.Instance != null) TradeBehavior.Instance.EndConsumption(__0, __state); }
            catch (Exception e) { Log.Write("CONSUMPTION RECORD: " + e); }
        }
    }

    [HarmonyPatch(typeof(DefaultSettlementProsperityModel), "CalculateProsperityChange")]
    static class CityConsumptionProsperityPatch
    {
        static void Postfix(Town __0, ref TaleWorlds.CampaignSystem.ExplainedNumber __result)
        {
            var trade = TradeBehavior.Instance; if (trade == null || !trade.SessionReady) return;
            // A zero or negative supply adds no entry to the explained prosperity change.
            try { float supply = trade.ConsumptionProsperity(__0); if (supply > 0f) __result.Add(supply, TradeBehavior.T("城市生活供给（补差）")); }
            catch (Exception e) { Log.Write("CONSUMPTION PROSPERITY: " + e.Message); }
        }
    }
}
