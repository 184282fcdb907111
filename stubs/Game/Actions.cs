// Stand-in for the game's API: the campaign actions that move parties, heroes, ships and settlements (TaleWorlds.CampaignSystem.Actions).
using System.Linq;
using System.Runtime.CompilerServices;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Naval;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;

namespace TaleWorlds.CampaignSystem.Actions
{
    public static class BeHostileAction
    {
        /// <summary>An attack on a party of a faction one is not at war with starts that war.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyEncounterHostileAction(PartyBase attackerParty, PartyBase defenderParty)
        {
            IFaction a = attackerParty?.MapFaction, b = defenderParty?.MapFaction;
            if (a != null && b != null && !FactionManager.IsAtWarAgainstFaction(a, b)) FactionManager.DeclareWar(a, b);
        }
    }

    public static class EnterSettlementAction
    {
        public static void ApplyForParty(MobileParty party, Settlement settlement)
        {
            party.CurrentSettlement = settlement; party.Position = settlement.Position;
            if (party == MobileParty.MainParty) GameMenu.ActivateGameMenu(settlement.IsTown ? "town" : "village");
            CampaignEvents.SettlementEntered.Invoke(party, settlement, party.LeaderHero);
        }

        public static void ApplyForCharacterOnly(Hero hero, Settlement settlement)
        {
            if (hero.PartyBelongedTo != null && hero.PartyBelongedTo.LeaderHero == hero) hero.PartyBelongedTo.RemovePartyLeader();
            hero.PartyBelongedTo = null; hero.StayingInSettlement = settlement;
            CampaignEvents.SettlementEntered.Invoke(null, settlement, hero);
        }
    }

    public static class LeaveSettlementAction
    {
        public static void ApplyForParty(MobileParty party)
        {
            Settlement settlement = party.CurrentSettlement; if (settlement == null) return;
            party.CurrentSettlement = null;
            if (party == MobileParty.MainParty) Campaign.Current.GameMenuManager.ActiveMenuId = null;
            CampaignEvents.OnSettlementLeftEvent.Invoke(party, settlement);
        }
    }

    public static class DestroyPartyAction
    {
        public static void Apply(PartyBase destroyerParty, MobileParty destroyedParty) { Destroy(destroyedParty, destroyerParty, null); }

        /// <summary>The party breaks up in the settlement: its soldiers join the garrison and its heroes stay there.</summary>
        public static void ApplyForDisbanding(MobileParty disbandParty, Settlement settlement) { Destroy(disbandParty, null, settlement); }

        private static void Destroy(MobileParty party, PartyBase destroyer, Settlement settlement)
        {
            if (!party.IsActive) return;
            TroopRoster garrison = settlement?.Town?.GarrisonParty?.MemberRoster;
            foreach (TroopRosterElement e in party.MemberRoster.GetTroopRoster())
            {
                if (e.Character.IsHero) { Hero hero = e.Character.HeroObject; hero.PartyBelongedTo = null; hero.StayingInSettlement = settlement; }
                else if (garrison != null) garrison.AddToCounts(e.Character, e.Number, false, e.WoundedNumber, e.Xp);
            }
            party.RemovePartyLeader(); party.CurrentSettlement = null; party.Remove();
            CampaignEvents.MobilePartyDestroyed.Invoke(party, destroyer);
        }
    }

    public static class ChangeShipOwnerAction
    {
        public static void ApplyByTransferring(PartyBase newOwner, Ship ship)
        {
            if (ship.Owner != null) ship.Owner.Ships.Remove(ship);
            ship.Owner = newOwner; newOwner.Ships.Add(ship);
        }
    }

    public static class ChangeOwnerOfSettlementAction
    {
        public enum ChangeOwnerOfSettlementDetail { Default, BySiege, ByBarter, ByRevolt, ByGift, ByKingDecision, ByLeaveFaction, ByClanDestruction }

        public static void ApplyByDefault(Hero hero, Settlement settlement) { Apply(settlement, hero, null, ChangeOwnerOfSettlementDetail.Default); }

        private static void Apply(Settlement settlement, Hero newOwner, Hero capturer, ChangeOwnerOfSettlementDetail detail)
        {
            Hero oldOwner = settlement.Owner;
            settlement.OwnerClan = newOwner.Clan;
            foreach (Settlement village in Settlement.All.Where(s => s.IsVillage && s.Village.Bound == settlement)) village.OwnerClan = newOwner.Clan;
            CampaignEvents.OnSettlementOwnerChangedEvent.Invoke(settlement, true, newOwner, oldOwner, capturer, detail);
        }
    }

    public static class DestroyKingdomAction
    {
        /// <summary>The kingdom is eliminated and its clans become independent.</summary>
        public static void Apply(Kingdom kingdom)
        {
            // This stub only flags the kingdom as eliminated and frees its clans, raising no
            // campaign event. The game's action also deactivates the kingdom and reports its
            // destruction to campaign listeners.
            kingdom.IsEliminated = true;
            foreach (Clan clan in kingdom.Clans.ToList()) clan.Kingdom = null;
        }
    }
}
