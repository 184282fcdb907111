// Stand-in for the game's API: parties, their movement, rosters, ships and battles (TaleWorlds.CampaignSystem.Party, .Roster, .MapEvents, .Naval).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Naval;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem.Party
{
    public enum AiBehavior { None, Hold, GoToSettlement, GoToPoint, EscortParty, PatrolAroundPoint, EngageParty, FleeToPoint }

    public sealed class MobilePartyAi
    {
        public bool DoNotMakeNewDecisions { get; private set; }
        public void SetDoNotMakeNewDecisions(bool doNotMakeNewDecisions) { DoNotMakeNewDecisions = doNotMakeNewDecisions; }
    }

    public abstract class PartyComponent
    {
        public MobileParty MobileParty { get; internal set; }
    }

    public sealed class PartyBase
    {
        public MobileParty MobileParty { get; }
        public Settlement Settlement { get; }
        public MapEvent MapEvent { get; internal set; }
        public BattleSideEnum Side { get; internal set; } = BattleSideEnum.None;
        /// <summary>The side of its battle; setting it joins that side's battle.</summary>
        public MapEventSide MapEventSide { get { return MapEvent == null ? null : MapEvent.GetMapEventSide(Side); } set { value.MapEvent.AddParty(this, value.MissionSide); } }
        /// <summary>
        /// Does nothing in this stub, whereas in the game it marks the party's map visuals to be
        /// refreshed.
        /// </summary>
        public void SetVisualAsDirty() { }
        public List<Ship> Ships { get; } = new List<Ship>();
        public TextObject Name { get { return MobileParty != null ? MobileParty.Name : Settlement.Name; } }
        public TroopRoster MemberRoster { get { return MobileParty != null ? MobileParty.MemberRoster : Settlement.Town?.GarrisonParty?.MemberRoster; } }
        public IFaction MapFaction { get { return MobileParty != null ? MobileParty.MapFaction : Settlement.MapFaction; } }
        internal PartyBase(MobileParty party) { MobileParty = party; }
        internal PartyBase(Settlement settlement) { Settlement = settlement; }
        /// <summary>Forty men, and ten more for each tier of the leader's clan.</summary>
        public int PartySizeLimit { [MethodImpl(MethodImplOptions.NoInlining)] get { Clan clan = MobileParty?.LeaderHero?.Clan ?? MobileParty?.Owner?.Clan; return 40 + 10 * (clan == null ? 0 : clan.Tier); } }
    }

    public sealed class MobileParty : MBObjectBase
    {
        public enum NavigationType { None, Default, Naval, All }
        private static readonly List<MobileParty> AllParties = new List<MobileParty>();

        private TextObject _name;
        public TextObject Name { [MethodImpl(MethodImplOptions.NoInlining)] get { return _name; } set { _name = value; } }
        public PartyBase Party { get; }
        public TroopRoster MemberRoster { get; }
        public TroopRoster PrisonRoster { get; } = new TroopRoster();
        public ItemRoster ItemRoster { get; } = new ItemRoster();
        public int PartyTradeGold { get; set; }
        public Hero LeaderHero { get; private set; }
        public Hero Owner { get; set; }
        public Clan ActualClan { get; set; }
        public Settlement HomeSettlement { get; set; }
        public Settlement CurrentSettlement { get; internal set; }
        public Settlement TargetSettlement { get; private set; }
        public MobileParty TargetParty { get; private set; }
        public AiBehavior DefaultBehavior { get; private set; }
        /// <summary>
        /// Always the same as the default behaviour here, whereas in the game the short-term
        /// behaviour is tracked on its own and can differ from it, for example while engaging or
        /// fleeing on the way to a target.
        /// </summary>
        public AiBehavior ShortTermBehavior { get { return DefaultBehavior; } }
        public NavigationType DesiredAiNavigationType { get; private set; }
        public CampaignVec2 Position { get; set; }
        public Vec2 GetPosition2D { get { return Position.Vec; } }
        public MobilePartyAi Ai { get; } = new MobilePartyAi();
        public PartyComponent PartyComponent { get; }
        public bool IsActive { get; internal set; } = true;
        /// <summary>
        /// In this stub a party is visible when it lies within 30 map units of the main party,
        /// whereas in the game visibility comes from the map's spotting and sight rules.
        /// </summary>
        public bool IsVisible { get { return IsActive && (this == MainParty || MainParty == null || (GetPosition2D - MainParty.GetPosition2D).Length <= 30f); } }
        public bool IsCaravan { get { return PartyComponent is CaravanPartyComponent; } }
        public bool IsUsedByQuest { get; private set; }
        public bool IsCurrentlyAtSea { get { return !Position.IsOnLand; } }
        public bool IsTargetingPort { get; private set; }
        public List<Ship> Ships { get { return Party.Ships; } }
        public bool HasNavalNavigationCapability { get { return Ships.Count > 0; } }
        /// <summary>
        /// Always null in this stub, so no party ever belongs to an army here, whereas in the game
        /// a party that has joined an army returns that army.
        /// </summary>
        public object Army { get { return null; } }
        public IFaction MapFaction { get { Clan clan = ActualClan ?? LeaderHero?.Clan ?? Owner?.Clan; return clan == null ? null : clan.MapFaction; } }

        public MobileParty(string id, TextObject name, PartyComponent component = null)
        {
            StringId = id; Name = name; Party = new PartyBase(this); MemberRoster = new TroopRoster(Party); PartyComponent = component;
            if (component != null) component.MobileParty = this;
            AllParties.Add(this); MBObjectManager.Instance.RegisterObject(this);
        }

        public static MobileParty MainParty { get; set; }
        public static MobileParty ConversationParty { get; set; }
        public static MBReadOnlyList<MobileParty> All { get { return new MBReadOnlyList<MobileParty>(AllParties.Where(p => p.IsActive)); } }
        public static MBReadOnlyList<MobileParty> AllCaravanParties { get { return new MBReadOnlyList<MobileParty>(AllParties.Where(p => p.IsActive && p.IsCaravan)); } }
        internal static void ClearAll() { AllParties.Clear(); MainParty = null; ConversationParty = null; }
        internal void Remove() { IsActive = false; AllParties.Remove(this); MBObjectManager.Instance.UnregisterObject(this); }

        public float Speed { get { return Campaign.Current.Models.PartySpeedCalculatingModel.CalculateBaseSpeed(this).ResultNumber; } }
        /// <summary>
        /// This stub computes capacity from this fixed formula, whereas the game takes it from its
        /// inventory capacity model.
        /// </summary>
        public int InventoryCapacity { get { return 100 + 10 * MemberRoster.TotalManCount + 40 * MemberRoster.GetTroopRoster().Where(e => e.Character.IsMounted).Sum(e => e.Number) + ItemRoster.Where(e => e.EquipmentElement.Item.HorseComponent != null && e.EquipmentElement.Item.HorseComponent.IsPackAnimal).Sum(e => 40 * e.Amount); } }
        public float TotalWeightCarried { get { return ItemRoster.Sum(e => e.EquipmentElement.Item.Weight * e.Amount); } }
        /// <summary>
        /// This stub uses a fixed rate of one unit of food per 20 men per day, whereas the game
        /// takes food change from its food consumption model and can also count gains.
        /// </summary>
        public float FoodChange { get { return -MemberRoster.TotalManCount / 20f; } }

        public int TotalWage
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return (int)Campaign.Current.Models.PartyWageModel.GetTotalWage(this, this.MemberRoster, false).ResultNumber; }
        }
        public ExplainedNumber TotalWageExplained
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return Campaign.Current.Models.PartyWageModel.GetTotalWage(this, this.MemberRoster, true); }
        }
        public int TotalFoodAtInventory
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.ItemRoster.Where(e => e.EquipmentElement.Item.IsFood).Sum(e => e.Amount); }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetNumDaysForFoodToLast()
        {
            int food = this.ItemRoster.Where(e => e.EquipmentElement.Item.IsFood).Sum(e => e.Amount);
            return FoodChange >= 0 ? int.MaxValue : (int)(food / -FoodChange);
        }

        /// <summary>Makes the hero the leader; putting the hero into the member roster is the caller's part.</summary>
        public void ChangePartyLeader(Hero newLeader) { LeaderHero = newLeader; if (newLeader != null) newLeader.PartyBelongedTo = this; }
        public void RemovePartyLeader() { if (LeaderHero != null && LeaderHero.PartyBelongedTo == this) LeaderHero.PartyBelongedTo = null; LeaderHero = null; }
        public void SetPartyUsedByQuest(bool isActivelyUsed) { IsUsedByQuest = isActivelyUsed; }
        public void SetMoveModeHold() { DefaultBehavior = AiBehavior.Hold; TargetSettlement = null; TargetParty = null; }
        public void SetMoveGoToSettlement(Settlement settlement, NavigationType navigationType, bool isTargetingThePort = false)
        { DefaultBehavior = AiBehavior.GoToSettlement; TargetSettlement = settlement; TargetParty = null; DesiredAiNavigationType = navigationType; IsTargetingPort = isTargetingThePort; }
        public void SetMoveEscortParty(MobileParty mobileParty, NavigationType navigationType, bool isTargetingPort)
        { DefaultBehavior = AiBehavior.EscortParty; TargetParty = mobileParty; TargetSettlement = null; DesiredAiNavigationType = navigationType; IsTargetingPort = isTargetingPort; }

        /// <summary>Part of an hour of the party's orders: it moves toward its target by its speed and enters a target settlement on arrival.</summary>
        internal void Tick(float hours)
        {
            if (!IsActive || Party.MapEvent != null) return;
            Vec2 goal;
            if (DefaultBehavior == AiBehavior.GoToSettlement && TargetSettlement != null)
            {
                if (CurrentSettlement == TargetSettlement) return;
                goal = TargetSettlement.GetPosition2D;
            }
            else if (DefaultBehavior == AiBehavior.EscortParty && TargetParty != null && TargetParty.IsActive)
            {
                if (TargetParty.CurrentSettlement != null && TargetParty.CurrentSettlement == CurrentSettlement) return;
                goal = TargetParty.GetPosition2D;
            }
            else return;
            if (CurrentSettlement != null) LeaveSettlementAction.ApplyForParty(this);
            Vec2 step = goal - GetPosition2D; float distance = step.Length, speed = Math.Max(0.5f, Speed) * hours;
            if (distance <= speed)
            {
                Position = new CampaignVec2(goal, Position.IsOnLand);
                if (DefaultBehavior == AiBehavior.GoToSettlement) EnterSettlementAction.ApplyForParty(this, TargetSettlement);
                else if (TargetParty.CurrentSettlement != null && this != MainParty) EnterSettlementAction.ApplyForParty(this, TargetParty.CurrentSettlement);
            }
            else Position = new CampaignVec2(GetPosition2D + step * (speed / distance), Position.IsOnLand);
        }
    }
}

namespace TaleWorlds.CampaignSystem.Party.PartyComponents
{
    public sealed class CaravanPartyComponent : PartyComponent
    {
        public Settlement HomeSettlement { get; internal set; }
        internal static int _next;

        /// <summary>A caravan at the settlement, manned from the template's stacks, led by the leader if one is given.</summary>
        public static MobileParty CreateCaravanParty(Hero caravanOwner, Settlement spawnSettlement, PartyTemplateObject caravanTemplate, bool isInitialSpawn = false, Hero caravanLeader = null, ItemRoster caravanItems = null, bool isElite = false)
        {
            var component = new CaravanPartyComponent { HomeSettlement = spawnSettlement };
            var party = new MobileParty("caravan_" + (++_next) + "_" + spawnSettlement.StringId, new TextObject(caravanOwner.Name + "的商队"), component)
            { Owner = caravanOwner, HomeSettlement = spawnSettlement, ActualClan = caravanOwner?.Clan, Position = spawnSettlement.Position };
            // Each stack here gives exactly its minimum count, whereas the game fills a party from
            // a template with counts drawn between each stack's minimum and maximum.
            foreach (PartyTemplateStack stack in caravanTemplate.Stacks) party.MemberRoster.AddToCounts(stack.Character, stack.MinValue);
            if (caravanLeader != null) { party.MemberRoster.AddToCounts(caravanLeader.CharacterObject, 1, true); party.ChangePartyLeader(caravanLeader); }
            if (caravanItems != null) foreach (ItemRosterElement e in caravanItems) party.ItemRoster.AddToCounts(e.EquipmentElement, e.Amount);
            EnterSettlementAction.ApplyForParty(party, spawnSettlement);
            return party;
        }

        internal static void Reset() { _next = 0; }
    }
}

namespace TaleWorlds.CampaignSystem.Naval
{
    public sealed class Ship
    {
        public PartyBase Owner { get; internal set; }
        public bool IsTradeable { get; set; } = true;
        public bool IsUsedByQuest { get; set; }
        public float HitPoints { get; set; } = 100f;
        public int SkeletalCrewCapacity { get; set; } = 5;
        public int TotalCrewCapacity { get; set; } = 30;
        public float InventoryCapacity { get; set; } = 500f;
        public int Value { get; set; } = 5000;
    }
}

namespace TaleWorlds.CampaignSystem.Roster
{
    public struct TroopRosterElement
    {
        public CharacterObject Character; public int Number, WoundedNumber, Xp;
    }

    public struct ItemRosterElement
    {
        public EquipmentElement EquipmentElement { get; }
        public int Amount { get; }
        public ItemRosterElement(EquipmentElement element, int amount) { EquipmentElement = element; Amount = amount; }
    }

    public sealed class TroopRoster
    {
        private readonly List<TroopRosterElement> _data = new List<TroopRosterElement>();
        public PartyBase OwnerParty { get; }
        public int VersionNo { get; private set; }
        public TroopRoster(PartyBase ownerParty = null) { OwnerParty = ownerParty; }
        public int Count { get { return _data.Count; } }
        public int TotalManCount { get { return _data.Sum(e => e.Number); } }
        public int TotalWounded { get { return _data.Sum(e => e.WoundedNumber); } }
        public int TotalHealthyCount { get { return TotalManCount - TotalWounded; } }
        public int FindIndexOfTroop(CharacterObject character) { return _data.FindIndex(e => e.Character == character); }
        public int GetTroopCount(CharacterObject character) { int i = FindIndexOfTroop(character); return i < 0 ? 0 : _data[i].Number; }
        public TroopRosterElement GetElementCopyAtIndex(int index) { return _data[index]; }
        public List<TroopRosterElement> GetTroopRoster() { return _data.ToList(); }
        public TroopRoster CloneRosterData() { var copy = new TroopRoster(); copy._data.AddRange(_data); return copy; }

        /// <summary>Adds (or with a negative count removes) troops; returns the element's index, or -1 when it was removed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int AddToCounts(CharacterObject character, int count, bool insertAtFront = false, int woundedCount = 0, int xpChange = 0, bool removeDepleted = true, int index = -1)
        {
            if (character == null) return -1;
            index = FindIndexOfTroop(character);
            if (index < 0)
            {
                if (count <= 0) return -1;
                index = insertAtFront ? 0 : _data.Count;
                _data.Insert(index, new TroopRosterElement { Character = character });
            }
            return AddToCountsAtIndex(index, count, woundedCount, xpChange, removeDepleted) ? FindIndexOfTroop(character) : -1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool AddToCountsAtIndex(int index, int countChange, int woundedCountChange = 0, int xpChange = 0, bool removeDepleted = true)
        {
            TroopRosterElement e = _data[index];
            e.Number = Math.Max(0, e.Number + countChange); e.WoundedNumber = Math.Max(0, Math.Min(e.Number, e.WoundedNumber + woundedCountChange)); e.Xp = Math.Max(0, e.Xp + xpChange);
            _data[index] = e; VersionNo++;
            // A hero belongs to the party whose member roster holds them.
            Hero hero = e.Character.HeroObject; MobileParty owner = OwnerParty?.MobileParty;
            if (hero != null && owner != null) { if (e.Number > 0) hero.PartyBelongedTo = owner; else if (hero.PartyBelongedTo == owner) hero.PartyBelongedTo = null; }
            if (e.Number == 0 && removeDepleted) { _data.RemoveAt(index); return false; }
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetElementNumber(int index, int number)
        { TroopRosterElement e = _data[index]; e.Number = Math.Max(0, number); e.WoundedNumber = Math.Min(e.WoundedNumber, e.Number); _data[index] = e; VersionNo++; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Clear() { _data.Clear(); VersionNo++; }
    }

    public sealed class ItemRoster : IEnumerable<ItemRosterElement>
    {
        private readonly List<ItemRosterElement> _data = new List<ItemRosterElement>();
        public int VersionNo { get; private set; }
        public ItemRoster() { }
        public ItemRoster(ItemRoster other) { _data.AddRange(other._data); }
        public int Count { get { return _data.Count; } }
        public int TotalFood { get { return _data.Where(e => e.EquipmentElement.Item.IsFood).Sum(e => e.Amount); } }
        public int GetItemNumber(ItemObject item) { return _data.Where(e => e.EquipmentElement.Item == item).Sum(e => e.Amount); }
        public int AddToCounts(ItemObject item, int number) { return AddToCounts(new EquipmentElement(item), number); }
        /// <summary>Adds or removes units; an element that reaches zero is removed. Returns its index, or -1.</summary>
        public int AddToCounts(EquipmentElement element, int number)
        {
            if (element.Item == null || number == 0) return -1;
            int index = _data.FindIndex(e => e.EquipmentElement.IsEqualTo(element));
            int amount = (index < 0 ? 0 : _data[index].Amount) + number;
            VersionNo++;
            if (amount <= 0) { if (index >= 0) _data.RemoveAt(index); return -1; }
            if (index < 0) { _data.Add(new ItemRosterElement(element, amount)); return _data.Count - 1; }
            _data[index] = new ItemRosterElement(element, amount); return index;
        }
        public void Clear() { _data.Clear(); VersionNo++; }
        public IEnumerator<ItemRosterElement> GetEnumerator() { return _data.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace TaleWorlds.CampaignSystem.MapEvents
{
    public sealed class MapEventParty
    {
        public PartyBase Party { get; }
        internal MapEventParty(PartyBase party) { Party = party; }
    }

    public sealed class MapEventSide
    {
        public MapEvent MapEvent { get; }
        public BattleSideEnum MissionSide { get; }
        public List<MapEventParty> Parties { get; } = new List<MapEventParty>();
        public PartyBase LeaderParty { get { return Parties.Count == 0 ? null : Parties[0].Party; } }
        public int TroopCount { get { return Parties.Sum(p => p.Party.MemberRoster == null ? 0 : p.Party.MemberRoster.TotalHealthyCount); } }
        internal MapEventSide(MapEvent mapEvent, BattleSideEnum side) { MapEvent = mapEvent; MissionSide = side; }
        internal int Strength { get { return Parties.Sum(p => p.Party.MemberRoster == null ? 0 : p.Party.MemberRoster.GetTroopRoster().Sum(e => (e.Number - e.WoundedNumber) * Math.Max(1, e.Character.Tier))); } }
    }

    /// <summary>A field battle. It is fought out on the first hourly tick after it starts: the stronger side wins,
    /// the losing parties are destroyed (the player's party only loses its men) and the winners lose a share of theirs.
    /// The player's encounter with the battle ends with it.</summary>
    public sealed class MapEvent
    {
        public MapEventSide AttackerSide { get; }
        public MapEventSide DefenderSide { get; }
        private MapEvent() { AttackerSide = new MapEventSide(this, BattleSideEnum.Attacker); DefenderSide = new MapEventSide(this, BattleSideEnum.Defender); }
        public CampaignTime BattleStartTime { get; private set; }
        /// <summary>
        /// Fixed to true in this stub, whereas in the game it holds only for map events of the
        /// field battle type.
        /// </summary>
        public bool IsFieldBattle { get { return true; } }
        public bool IsNavalMapEvent { get { return false; } }
        public bool IsFinalized { get; private set; }
        public BattleSideEnum WinningSide { get; private set; } = BattleSideEnum.None;
        public bool HasWinner { get { return WinningSide != BattleSideEnum.None; } }
        internal static readonly List<MapEvent> Active = new List<MapEvent>();

        public static MapEvent StartBattle(PartyBase attacker, PartyBase defender)
        {
            var battle = new MapEvent { BattleStartTime = CampaignTime.Now };
            Active.Add(battle);
            battle.Join(attacker, BattleSideEnum.Attacker); battle.Join(defender, BattleSideEnum.Defender);
            CampaignEvents.MapEventStarted.Invoke(battle, attacker, defender);
            return battle;
        }

        public MapEventSide GetMapEventSide(BattleSideEnum side) { return side == BattleSideEnum.Attacker ? AttackerSide : DefenderSide; }

        /// <summary>A party joins a side; joining against a faction it is not at war with is a hostile act.</summary>
        public void AddParty(PartyBase party, BattleSideEnum side)
        {
            PartyBase enemy = GetMapEventSide(side == BattleSideEnum.Attacker ? BattleSideEnum.Defender : BattleSideEnum.Attacker).LeaderParty;
            if (enemy != null && !FactionManager.IsAtWarAgainstFaction(party.MapFaction, enemy.MapFaction)) BeHostileAction.ApplyEncounterHostileAction(party, enemy);
            Join(party, side);
        }

        private void Join(PartyBase party, BattleSideEnum side)
        {
            if (party.MapEvent != null) return;
            party.MapEvent = this; party.Side = side; GetMapEventSide(side).Parties.Add(new MapEventParty(party));
            CampaignEvents.OnPartyAddedToMapEventEvent.Invoke(party);
        }

        internal void Resolve()
        {
            if (IsFinalized) return;
            int attack = AttackerSide.Strength, defence = DefenderSide.Strength;
            WinningSide = attack > defence ? BattleSideEnum.Attacker : BattleSideEnum.Defender;
            MapEventSide winners = GetMapEventSide(WinningSide), losers = GetMapEventSide(WinningSide == BattleSideEnum.Attacker ? BattleSideEnum.Defender : BattleSideEnum.Attacker);
            double share = Math.Min(0.9, (double)Math.Min(attack, defence) / Math.Max(1, Math.Max(attack, defence)) / 2);
            foreach (MapEventParty p in winners.Parties) Casualties(p.Party, share);
            foreach (MapEventParty p in losers.Parties.ToList())
            {
                Casualties(p.Party, 1.0);
                if (p.Party.MobileParty != null && p.Party.MobileParty != MobileParty.MainParty) { p.Party.MapEvent = null; DestroyPartyAction.Apply(winners.LeaderParty, p.Party.MobileParty); }
            }
            IsFinalized = true; Active.Remove(this);
            CampaignEvents.MapEventEnded.Invoke(this);
            foreach (MapEventParty p in AttackerSide.Parties.Concat(DefenderSide.Parties)) { p.Party.MapEvent = null; p.Party.Side = BattleSideEnum.None; }
            if (Encounters.PlayerEncounter.EncounteredBattle == this) Encounters.PlayerEncounter.Finish();
        }

        private static void Casualties(PartyBase party, double share)
        {
            TroopRoster roster = party.MemberRoster; if (roster == null) return;
            foreach (TroopRosterElement e in roster.GetTroopRoster().Where(e => !e.Character.IsHero))
            {
                int lost = (int)Math.Ceiling(e.Number * share - 1e-9);
                if (lost > 0) roster.AddToCounts(e.Character, -lost);
            }
        }
    }
}
