// Stand-in for the game's API: the game models with plain formulas, and the game's own campaign behaviours
// (consumption, food, troop upgrades, workshops, trade agreements) whose methods the mod's patches target.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.CampaignSystem.Naval;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Workshops;
using TaleWorlds.Core;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem.ComponentInterfaces
{
    public abstract class PartyWageModel
    {
        public abstract ExplainedNumber GetTotalWage(MobileParty mobileParty, TroopRoster troopRoster, bool includeDescriptions = false);
        public abstract ExplainedNumber GetTroopRecruitmentCost(CharacterObject troop, Hero buyerHero, bool withoutItemCost = false);
    }
    public abstract class SettlementEconomyModel
    {
        public abstract float CalculateDailySettlementBudgetForItemCategory(Town town, float demand, ItemCategory category);
    }
    public abstract class SettlementFoodModel
    {
        public abstract int NumberOfProsperityToEatOneFood { get; }
        public abstract int NumberOfMenOnGarrisonToEatOneFood { get; }
        public abstract ExplainedNumber CalculateTownFoodStocksChange(Town town, bool includeMarketStocks = true, bool includeDescriptions = false);
    }
    public abstract class SettlementProsperityModel
    {
        public abstract ExplainedNumber CalculateProsperityChange(Town fortification, bool includeDescriptions = false);
    }
    public abstract class PartySpeedModel
    {
        public abstract ExplainedNumber CalculateBaseSpeed(MobileParty mobileParty, bool includeDescriptions = false, int additionalTroopOnFootCount = 0, int additionalTroopOnHorseCount = 0);
    }
    public abstract class MapDistanceModel
    {
        public abstract float GetDistance(Settlement fromSettlement, Settlement toSettlement, bool isFromPort, bool isTargetingPort, MobileParty.NavigationType navigationCapability);
        public abstract float GetDistance(MobileParty fromMobileParty, Settlement toSettlement, bool isTargetingPort, MobileParty.NavigationType customCapability, out float estimatedLandRatio);
    }
    public abstract class ShipCostModel
    {
        public abstract float GetShipTradeValue(Ship ship, PartyBase seller, PartyBase buyer);
    }
}

namespace TaleWorlds.CampaignSystem.GameComponents
{
    public class DefaultPartyWageModel : PartyWageModel
    {
        public static int Wage(CharacterObject troop) { return troop.IsHero ? 0 : 2 * (troop.Tier + 1); }
        /// <summary>
        /// The party argument is ignored, so the total is only the sum of the per-troop wages. The
        /// game's model also applies perks and party-specific modifiers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override ExplainedNumber GetTotalWage(MobileParty mobileParty, TroopRoster troopRoster, bool includeDescriptions = false)
        { return new ExplainedNumber(troopRoster.GetTroopRoster().Sum(e => e.Number * Wage(e.Character)), includeDescriptions); }
        public override ExplainedNumber GetTroopRecruitmentCost(CharacterObject troop, Hero buyerHero, bool withoutItemCost = false)
        { return new ExplainedNumber(50 * (troop.Tier + 1) + (troop.IsMounted ? 150 : 0)); }
    }

    public class DefaultSettlementEconomyModel : SettlementEconomyModel
    {
        /// <summary>The gold a town spends on a category in a day: units wanted at the category's average item value.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override float CalculateDailySettlementBudgetForItemCategory(Town town, float demand, ItemCategory category)
        {
            var items = MBObjectManager.Instance.GetObjectTypeList<ItemObject>().Where(i => i.ItemCategory == category).ToList();
            return items.Count == 0 ? 0f : demand * (float)items.Average(i => i.Value);
        }
    }

    public class DefaultSettlementFoodModel : SettlementFoodModel
    {
        public override int NumberOfProsperityToEatOneFood { get { return 200; } }
        public override int NumberOfMenOnGarrisonToEatOneFood { get { return 20; } }
        /// <summary>The food the people bought at the market today comes in (with what is left in the market, when counted);
        /// the people and the garrison eat.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override ExplainedNumber CalculateTownFoodStocksChange(Town town, bool includeMarketStocks = true, bool includeDescriptions = false)
        {
            var result = new ExplainedNumber(town.SoldItems.Where(s => s.Category.Properties == ItemCategory.Property.BonusToFoodStores).Sum(s => s.Number), includeDescriptions);
            result.Add(-town.Prosperity / NumberOfProsperityToEatOneFood);
            if (town.GarrisonParty != null) result.Add(-(float)town.GarrisonParty.MemberRoster.TotalManCount / NumberOfMenOnGarrisonToEatOneFood);
            if (includeMarketStocks) result.Add(Math.Min(5, town.Settlement.ItemRoster.TotalFood / 20));
            return result;
        }
    }

    public class DefaultSettlementProsperityModel : SettlementProsperityModel
    {
        /// <summary>A fed town grows by one a day; a hungry one shrinks by five.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override ExplainedNumber CalculateProsperityChange(Town fortification, bool includeDescriptions = false)
        { return new ExplainedNumber(fortification.FoodStocks > 0 ? 1f : -5f, includeDescriptions); }
    }

    public class DefaultPartySpeedCalculatingModel : PartySpeedModel
    {
        /// <summary>Four on foot, up to six all mounted; a third slower when overloaded.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override ExplainedNumber CalculateBaseSpeed(MobileParty mobileParty, bool includeDescriptions = false, int additionalTroopOnFootCount = 0, int additionalTroopOnHorseCount = 0)
        {
            var roster = mobileParty.MemberRoster.GetTroopRoster();
            int men = roster.Sum(e => e.Number) + additionalTroopOnFootCount + additionalTroopOnHorseCount;
            int mounted = roster.Where(e => e.Character.IsMounted).Sum(e => e.Number) + additionalTroopOnHorseCount;
            var result = new ExplainedNumber(4f + 2f * mounted / Math.Max(1, men), includeDescriptions);
            if (mobileParty.TotalWeightCarried > mobileParty.InventoryCapacity) result.AddFactor(-0.33f);
            return result;
        }
    }

    public class DefaultMapDistanceModel : MapDistanceModel
    {
        /// <summary>
        /// This stub ignores the port and navigation arguments and returns straight-line distance.
        /// The overload below always reports an all-land route. The game's model takes the ports
        /// and the navigation capability into account.
        /// </summary>
        public override float GetDistance(Settlement fromSettlement, Settlement toSettlement, bool isFromPort, bool isTargetingPort, MobileParty.NavigationType navigationCapability)
        { return (fromSettlement.GetPosition2D - toSettlement.GetPosition2D).Length; }
        public override float GetDistance(MobileParty fromMobileParty, Settlement toSettlement, bool isTargetingPort, MobileParty.NavigationType customCapability, out float estimatedLandRatio)
        { estimatedLandRatio = 1f; return (fromMobileParty.GetPosition2D - toSettlement.GetPosition2D).Length; }
    }

    public class DefaultShipCostModel : ShipCostModel
    {
        public override float GetShipTradeValue(Ship ship, PartyBase seller, PartyBase buyer) { return ship.Value * ship.HitPoints / 100f; }
    }
}

namespace TaleWorlds.CampaignSystem.CampaignBehaviors
{
    /// <summary>Each day a town's people buy from its market the units each category's demand asks for, as far as the category's
    /// budget goes at the market's price (always at least one unit when there is any); what they pay goes into the town's gold.</summary>
    public class ItemConsumptionBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents() { CampaignEvents.DailyTickTownEvent.AddNonSerializedListener(this, DailyTickTown); }
        public override void SyncData(IDataStore dataStore) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DailyTickTown(Town town)
        {
            var demand = new Dictionary<ItemCategory, float>();
            foreach (ItemCategory category in MBObjectManager.Instance.GetObjectTypeList<ItemCategory>()) demand[category] = category.BaseDemand * town.Prosperity / 1000f;
            town.SoldItems.Clear();
            MakeConsumption(town, demand);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void MakeConsumption(Town town, Dictionary<ItemCategory, float> categoryDemand)
        {
            var model = Campaign.Current.Models.SettlementEconomyModel;
            foreach (var pair in categoryDemand)
            {
                float budget = model.CalculateDailySettlementBudgetForItemCategory(town, pair.Value, pair.Key); int sold = 0;
                while (budget > 0 && sold < pair.Value)
                {
                    ItemObject item = town.Settlement.ItemRoster.Where(e => e.EquipmentElement.Item.ItemCategory == pair.Key).Select(e => e.EquipmentElement.Item).OrderBy(i => i.Value).FirstOrDefault();
                    if (item == null) break;
                    int price = town.GetItemPrice(item);
                    if (price > budget && sold > 0) break;
                    town.Settlement.ItemRoster.AddToCounts(item, -1); town.ChangeGold(price); budget -= price; sold++;
                }
                if (sold > 0) town.SoldItems.Add(new SellLog(pair.Key, sold));
            }
        }
    }

    /// <summary>Each day a party eats a food unit for every twenty men, slaughtering a beast when it runs short.</summary>
    public class FoodConsumptionBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents() { CampaignEvents.DailyTickPartyEvent.AddNonSerializedListener(this, DailyTickParty); }
        public override void SyncData(IDataStore dataStore) { }

        private void DailyTickParty(MobileParty party)
        {
            if (party.CurrentSettlement != null && party.CurrentSettlement.IsTown && party.Party == party.CurrentSettlement.Town.GarrisonParty?.Party) return;
            int required = (int)Math.Ceiling(-party.FoodChange);
            if (required <= 0) return;
            if (party.TotalFoodAtInventory < required) SlaughterLivestock(party, required);
            PartyConsumeFood(party, required);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool SlaughterLivestock(MobileParty party, int partyRemainingFoodPercentage)
        {
            ItemRosterElement beast = party.ItemRoster.FirstOrDefault(e => e.EquipmentElement.Item.IsAnimal);
            if (beast.EquipmentElement.Item == null) return false;
            party.ItemRoster.AddToCounts(beast.EquipmentElement, -1);
            ItemObject meat = MBObjectManager.Instance.GetObjectTypeList<ItemObject>().FirstOrDefault(i => i.StringId == "meat");
            if (meat != null) party.ItemRoster.AddToCounts(meat, 2);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void PartyConsumeFood(MobileParty mobileParty, int foodRequired) { MakeFoodConsumption(mobileParty, foodRequired); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void MakeFoodConsumption(MobileParty party, int totalFoodAtInventory)
        {
            ItemRoster roster = party.ItemRoster;
            for (int left = totalFoodAtInventory; left > 0;)
            {
                ItemRosterElement food = roster.FirstOrDefault(e => e.EquipmentElement.Item.IsFood);
                if (food.EquipmentElement.Item == null) break;
                int eaten = Math.Min(left, food.Amount); roster.AddToCounts(food.EquipmentElement, -eaten); left -= eaten;
            }
        }
    }

    /// <summary>Each day troops with enough experience (a hundred per tier) upgrade to their first upgrade target.</summary>
    public class PartyUpgraderCampaignBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents() { CampaignEvents.DailyTickPartyEvent.AddNonSerializedListener(this, p => UpgradeReadyTroops(p.Party)); }
        public override void SyncData(IDataStore dataStore) { }

        /// <summary>
        /// Upgrades here cost no gold or items and always go to the first upgrade target. The
        /// game's behaviour can charge an upgrade cost and choose among several targets.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpgradeReadyTroops(PartyBase party)
        {
            TroopRoster roster = party.MemberRoster;
            foreach (TroopRosterElement e in roster.GetTroopRoster().Where(e => !e.Character.IsHero && e.Character.UpgradeTargets.Length > 0))
            {
                int cost = 100 * Math.Max(1, e.Character.Tier), ready = Math.Min(e.Number - e.WoundedNumber, e.Xp / cost);
                if (ready <= 0) continue;
                roster.AddToCounts(e.Character, -ready, false, 0, -ready * cost);
                roster.AddToCounts(e.Character.UpgradeTargets[0], ready);
            }
        }
    }

    /// <summary>Each day every workshop runs each production up to five times, turning inputs from the town market into outputs
    /// for it; half the output's value goes to the owner.</summary>
    public class WorkshopsCampaignBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents() { CampaignEvents.DailyTickTownEvent.AddNonSerializedListener(this, DailyTickTown); }
        public override void SyncData(IDataStore dataStore) { }

        private void DailyTickTown(Town town)
        {
            var items = MBObjectManager.Instance.GetObjectTypeList<ItemObject>();
            foreach (Workshop workshop in town.Workshops.Where(w => w.WorkshopType != null))
                foreach (WorkshopType.Production production in workshop.WorkshopType.Productions)
                    for (int run = 0; run < 5; run++)
                {
                    var inputs = production.Inputs.Select(i => Tuple.Create(items.Where(x => x.ItemCategory == i.Item1).FirstOrDefault(x => town.Settlement.ItemRoster.GetItemNumber(x) >= i.Item2), i.Item2)).ToList();
                    if (inputs.Any(i => i.Item1 == null)) break;
                    foreach (var input in inputs) town.Settlement.ItemRoster.AddToCounts(input.Item1, -input.Item2);
                    foreach (var output in production.Outputs)
                    {
                        ItemObject item = items.FirstOrDefault(x => x.ItemCategory == output.Item1);
                        if (item != null) ProduceOutput(new EquipmentElement(item), town, workshop, output.Item2, false);
                    }
                }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ProduceOutput(EquipmentElement outputItem, Town town, Workshop workshop, int count, bool doNotEffectCapital)
        {
            town.Settlement.ItemRoster.AddToCounts(outputItem, count);
            if (!doNotEffectCapital && workshop.Owner != null) workshop.Owner.ChangeHeroGold(outputItem.Item.Value * count / 2);
        }
    }

    public interface ITradeAgreementsCampaignBehavior
    {
        bool HasTradeAgreement(Kingdom kingdom, Kingdom other, out TradeAgreementsCampaignBehavior.TradeAgreement agreement);
    }

    /// <summary>Trade agreements between kingdoms, made by the host.</summary>
    public class TradeAgreementsCampaignBehavior : CampaignBehaviorBase, ITradeAgreementsCampaignBehavior
    {
        public sealed class TradeAgreement { public Kingdom First, Second; public CampaignTime Start; }
        public readonly List<TradeAgreement> Agreements = new List<TradeAgreement>();
        public override void RegisterEvents() { }
        public override void SyncData(IDataStore dataStore) { }
        public void MakeTradeAgreement(Kingdom kingdom, Kingdom other) { Agreements.Add(new TradeAgreement { First = kingdom, Second = other, Start = CampaignTime.Now }); }
        public bool HasTradeAgreement(Kingdom kingdom, Kingdom other, out TradeAgreement agreement)
        {
            agreement = Agreements.FirstOrDefault(a => a.First == kingdom && a.Second == other || a.First == other && a.Second == kingdom);
            return agreement != null;
        }
    }
}
