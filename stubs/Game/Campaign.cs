// Stand-in for the game's API: the campaign, its time, events, behaviours, heroes, clans and kingdoms (TaleWorlds.CampaignSystem).
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.CampaignSystem.Conversation;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem
{
    public enum CampaignTimeControlMode { Stop, UnstoppablePlay, UnstoppableFastForward, UnstoppableFastForwardForPartyWaitTime, StoppablePlay, StoppableFastForward }
    public enum Seasons { Spring, Summer, Autumn, Winter }

    /// <summary>A moment of campaign time, kept in hours since the campaign began.</summary>
    public struct CampaignTime
    {
        public const int DaysInSeason = 21, SeasonsInYear = 4, DaysInYear = DaysInSeason * SeasonsInYear, StartYear = 1084;
        private readonly double _hours;
        private CampaignTime(double hours) { _hours = hours; }
        public static CampaignTime Now { get { return new CampaignTime(Campaign.Current == null ? 0 : Campaign.Current.ElapsedHours); } }
        public static CampaignTime Never { get { return new CampaignTime(double.MaxValue); } }
        public static CampaignTime Hours(double hours) { return new CampaignTime(hours); }
        public double ToHours { get { return _hours; } }
        public double ToDays { get { return _hours / 24; } }
        public int GetYear { get { return StartYear + (int)(ToDays / DaysInYear); } }
        public Seasons GetSeasonOfYear { get { return (Seasons)((int)(ToDays / DaysInSeason) % SeasonsInYear); } }
    }

    public interface IGameStarter { }

    public class CampaignGameStarter : IGameStarter
    {
        public readonly List<CampaignBehaviorBase> Behaviors = new List<CampaignBehaviorBase>();
        public void AddBehavior(CampaignBehaviorBase behavior) { if (behavior != null) Behaviors.Add(behavior); }
        public void AddGameMenuOption(string menuId, string optionId, string optionText, GameMenuOption.OnConditionDelegate condition, GameMenuOption.OnConsequenceDelegate consequence, bool isLeave = false, int index = -1, bool isRepeatable = false, object relatedObject = null)
        { Campaign.Current.GameMenuManager.AddOption(menuId, new GameMenuOption(optionId, optionText, condition, consequence, isLeave, index)); }
        /// <summary>
        /// This stub ignores clickableConditionDelegate, so every line whose condition holds can be
        /// chosen. In the game, a false clickable condition shows the line disabled.
        /// </summary>
        public ConversationSentence AddDialogLine(string id, string inputToken, string outputToken, string text, ConversationSentence.OnConditionDelegate conditionDelegate, ConversationSentence.OnConsequenceDelegate consequenceDelegate, int priority = 100, ConversationSentence.OnClickableConditionDelegate clickableConditionDelegate = null)
        { return Campaign.Current.ConversationManager.Add(new ConversationSentence(id, inputToken, outputToken, text, conditionDelegate, consequenceDelegate, priority, false)); }
        /// <summary>
        /// The clickable and persuasion delegates are dropped here, unlike in the game, where they
        /// can disable a player line or make it a persuasion attempt.
        /// </summary>
        public ConversationSentence AddPlayerLine(string id, string inputToken, string outputToken, string text, ConversationSentence.OnConditionDelegate conditionDelegate, ConversationSentence.OnConsequenceDelegate consequenceDelegate, int priority = 100, ConversationSentence.OnClickableConditionDelegate clickableConditionDelegate = null, ConversationSentence.OnPersuasionOptionDelegate persuasionOptionDelegate = null)
        { return Campaign.Current.ConversationManager.Add(new ConversationSentence(id, inputToken, outputToken, text, conditionDelegate, consequenceDelegate, priority, true)); }
    }

    public abstract class CampaignBehaviorBase
    {
        public string StringId { get; }
        protected CampaignBehaviorBase(string stringId) { StringId = stringId; }
        protected CampaignBehaviorBase() { StringId = GetType().Name; }
        public abstract void RegisterEvents();
        public abstract void SyncData(IDataStore dataStore);
    }

    public interface IDataStore
    {
        bool IsSaving { get; }
        bool IsLoading { get; }
        bool SyncData<T>(string key, ref T data);
    }

    public struct ExplainedNumber
    {
        private float _factor;
        public float BaseNumber { get; private set; }
        public float ResultNumber { get { return BaseNumber * (1f + _factor); } }
        public ExplainedNumber(float baseNumber = 0f, bool includeDescriptions = false, TextObject baseText = null) { BaseNumber = baseNumber; _factor = 0f; }
        /// <summary>
        /// The description is discarded and there are no minimum or maximum limits. In the game,
        /// ExplainedNumber records explanation lines when includeDescriptions is set and clamps the
        /// result to its limits.
        /// </summary>
        public void Add(float value, TextObject description = null, TextObject variable = null) { BaseNumber += value; }
        public void AddFactor(float value, TextObject description = null) { _factor += value; }
    }

    /// <summary>A listener list, raised by the campaign's host loop.</summary>
    public abstract class MbEventBase<TAction> where TAction : Delegate
    {
        protected readonly List<KeyValuePair<object, TAction>> Listeners = new List<KeyValuePair<object, TAction>>();
        public void AddNonSerializedListener(object owner, TAction action) { Listeners.Add(new KeyValuePair<object, TAction>(owner, action)); }
        protected IEnumerable<TAction> Snapshot() { return Listeners.Select(l => l.Value).ToList(); }
    }
    public sealed class MbEvent : MbEventBase<Action> { public void Invoke() { foreach (var a in Snapshot()) a(); } }
    public sealed class MbEvent<T1> : MbEventBase<Action<T1>> { public void Invoke(T1 t1) { foreach (var a in Snapshot()) a(t1); } }
    public sealed class MbEvent<T1, T2> : MbEventBase<Action<T1, T2>> { public void Invoke(T1 t1, T2 t2) { foreach (var a in Snapshot()) a(t1, t2); } }
    public sealed class MbEvent<T1, T2, T3> : MbEventBase<Action<T1, T2, T3>> { public void Invoke(T1 t1, T2 t2, T3 t3) { foreach (var a in Snapshot()) a(t1, t2, t3); } }
    public sealed class MbEvent<T1, T2, T3, T4, T5, T6> : MbEventBase<Action<T1, T2, T3, T4, T5, T6>> { public void Invoke(T1 t1, T2 t2, T3 t3, T4 t4, T5 t5, T6 t6) { foreach (var a in Snapshot()) a(t1, t2, t3, t4, t5, t6); } }

    public static class CampaignEvents
    {
        public static MbEvent<CampaignGameStarter> OnSessionLaunchedEvent { get; private set; }
        public static MbEvent HourlyTickEvent { get; private set; }
        public static MbEvent DailyTickEvent { get; private set; }
        public static MbEvent<Town> DailyTickTownEvent { get; private set; }
        public static MbEvent<MobileParty> DailyTickPartyEvent { get; private set; }
        public static MbEvent<MobileParty, Settlement, Hero> SettlementEntered { get; private set; }
        public static MbEvent<MobileParty, Settlement> OnSettlementLeftEvent { get; private set; }
        public static MbEvent<MobileParty, PartyBase> MobilePartyDestroyed { get; private set; }
        public static MbEvent<Settlement, bool, Hero, Hero, Hero, Actions.ChangeOwnerOfSettlementAction.ChangeOwnerOfSettlementDetail> OnSettlementOwnerChangedEvent { get; private set; }
        public static MbEvent<MapEvent, PartyBase, PartyBase> MapEventStarted { get; private set; }
        public static MbEvent<MapEvent> MapEventEnded { get; private set; }
        public static MbEvent<PartyBase> OnPartyAddedToMapEventEvent { get; private set; }
        static CampaignEvents() { Reset(); }
        /// <summary>A new campaign starts with no listeners.</summary>
        public static void Reset()
        {
            OnSessionLaunchedEvent = new MbEvent<CampaignGameStarter>(); HourlyTickEvent = new MbEvent(); DailyTickEvent = new MbEvent();
            DailyTickTownEvent = new MbEvent<Town>(); DailyTickPartyEvent = new MbEvent<MobileParty>();
            SettlementEntered = new MbEvent<MobileParty, Settlement, Hero>(); OnSettlementLeftEvent = new MbEvent<MobileParty, Settlement>();
            MobilePartyDestroyed = new MbEvent<MobileParty, PartyBase>();
            OnSettlementOwnerChangedEvent = new MbEvent<Settlement, bool, Hero, Hero, Hero, Actions.ChangeOwnerOfSettlementAction.ChangeOwnerOfSettlementDetail>();
            MapEventStarted = new MbEvent<MapEvent, PartyBase, PartyBase>(); MapEventEnded = new MbEvent<MapEvent>(); OnPartyAddedToMapEventEvent = new MbEvent<PartyBase>();
        }
    }

    public interface IFaction
    {
        string StringId { get; }
        TextObject Name { get; }
        Hero Leader { get; }
        bool IsEliminated { get; }
        IEnumerable<Settlement> Settlements { get; }
    }

    public static class FactionManager
    {
        /// <summary>Wars between kingdoms, and between every faction and the bandits, which have no faction.</summary>
        public static readonly HashSet<Tuple<string, string>> Wars = new HashSet<Tuple<string, string>>();
        public static bool IsAtWarAgainstFaction(IFaction a, IFaction b)
        {
            if (a == null || b == null || a == b) return false;
            if (a is Clan ca && ca.Kingdom != null) a = ca.Kingdom; if (b is Clan cb && cb.Kingdom != null) b = cb.Kingdom;
            if (a == b) return false;
            if (a is Clan c1 && c1.IsBandit || b is Clan c2 && c2.IsBandit) return true;
            return Wars.Contains(Tuple.Create(a.StringId, b.StringId)) || Wars.Contains(Tuple.Create(b.StringId, a.StringId));
        }
        public static void DeclareWar(IFaction a, IFaction b) { Wars.Add(Tuple.Create(a.StringId, b.StringId)); }
    }

    public sealed class CultureObject : MBObjectBase
    {
        public TextObject Name { get; set; }
        public List<PartyTemplateObject> CaravanPartyTemplates { get; } = new List<PartyTemplateObject>();
        public CharacterObject CaravanGuard { get; set; }
        public CharacterObject BasicTroop { get; set; }
    }

    public sealed class PartyTemplateStack
    {
        public CharacterObject Character; public int MinValue, MaxValue;
    }

    public sealed class PartyTemplateObject : MBObjectBase
    {
        public List<PartyTemplateStack> Stacks { get; } = new List<PartyTemplateStack>();
        public List<string> ShipHulls { get; } = new List<string>();
    }

    public sealed class CharacterObject : MBObjectBase
    {
        public TextObject Name { get; set; }
        public int Tier { get; set; }
        public bool IsMounted { get; set; }
        public Hero HeroObject { get; internal set; }
        public bool IsHero { get { return HeroObject != null; } }
        public CultureObject Culture { get; set; }
        public Occupation Occupation { get; set; }
        public CharacterObject[] UpgradeTargets { get; set; } = new CharacterObject[0];
        public static MBReadOnlyList<CharacterObject> All { get { return MBObjectManager.Instance.GetObjectTypeList<CharacterObject>(); } }
    }

    public sealed class Hero : MBObjectBase
    {
        public TextObject Name { get; set; }
        public int Gold { get; set; }
        public Clan Clan { get; set; }
        public CharacterObject CharacterObject { get; set; }
        public bool IsAlive { get; set; } = true;
        public bool IsChild { get; set; }
        public bool IsPrisoner { get; set; }
        public bool IsMerchant { get; set; }
        public MobileParty PartyBelongedTo { get; set; }
        public Settlement StayingInSettlement { get; set; }
        public Settlement CurrentSettlement { get { return PartyBelongedTo != null ? PartyBelongedTo.CurrentSettlement : StayingInSettlement; } }
        public Town GovernorOf { get; set; }
        public IFaction MapFaction { get { return Clan == null ? null : Clan.MapFaction; } }
        /// <summary>Relations between heroes, from the world file; unknown pairs are 0.</summary>
        public static readonly Dictionary<Tuple<string, string>, int> Relations = new Dictionary<Tuple<string, string>, int>();
        public int GetRelation(Hero otherHero) { return otherHero == null ? 0 : Relations.TryGetValue(Tuple.Create(StringId, otherHero.StringId), out int r) || Relations.TryGetValue(Tuple.Create(otherHero.StringId, StringId), out r) ? r : 0; }
        public static Hero OneToOneConversationHero { get; set; }
        public void ChangeHeroGold(int amount) { Gold = (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, (long)Gold + amount)); }
        public bool CanLeadParty() { return IsAlive && !IsPrisoner && !IsChild && PartyBelongedTo == null; }
        public static Hero MainHero { get { return Campaign.Current == null ? null : Campaign.Current.MainHero; } }
        public static MBReadOnlyList<Hero> AllAliveHeroes { get { return new MBReadOnlyList<Hero>(MBObjectManager.Instance.GetObjectTypeList<Hero>().Where(h => h.IsAlive)); } }
    }

    public sealed class Clan : MBObjectBase, IFaction
    {
        public TextObject Name { get; set; }
        public Kingdom Kingdom { get; set; }
        public Hero Leader { get; set; }
        public int Tier { get; set; } = 1;
        public bool IsEliminated { get; set; }
        public bool IsUnderMercenaryService { get; set; }
        public bool IsBandit { get; set; }
        public List<Hero> Companions { get; } = new List<Hero>();
        public IEnumerable<Hero> Heroes { get { return MBObjectManager.Instance.GetObjectTypeList<Hero>().Where(h => h.Clan == this && !Companions.Contains(h)); } }
        public IEnumerable<Settlement> Settlements { get { return Settlement.All.Where(s => s.OwnerClan == this); } }
        public IFaction MapFaction { get { return Kingdom != null ? (IFaction)Kingdom : this; } }
        public static Clan PlayerClan { get { return Campaign.Current == null ? null : Campaign.Current.PlayerClan; } }
        public static MBReadOnlyList<Clan> All { get { return MBObjectManager.Instance.GetObjectTypeList<Clan>(); } }
    }

    public sealed class Kingdom : MBObjectBase, IFaction
    {
        public TextObject Name { get; set; }
        public Clan RulingClan { get; set; }
        public Hero Leader { get { return RulingClan == null ? null : RulingClan.Leader; } }
        public bool IsEliminated { get; set; }
        public IEnumerable<Clan> Clans { get { return Clan.All.Where(c => c.Kingdom == this); } }
        public IEnumerable<Settlement> Settlements { get { return Settlement.All.Where(s => s.OwnerClan != null && s.OwnerClan.Kingdom == this); } }
        public static MBReadOnlyList<Kingdom> All { get { return MBObjectManager.Instance.GetObjectTypeList<Kingdom>(); } }
    }

    public abstract class QuestBase : MBObjectBase
    {
        public Hero QuestGiver { get; private set; }
        public CampaignTime QuestDueTime { get; private set; }
        public bool IsOngoing { get; private set; }
        public List<JournalLog> JournalEntries { get; private set; } = new List<JournalLog>();
        private List<object> _tracked = new List<object>();
        /// <summary>
        /// rewardGold is ignored in this stub; the game's QuestBase keeps it as RewardGold.
        /// </summary>
        protected QuestBase(string questId, Hero questGiver, CampaignTime duration, int rewardGold) { StringId = questId; QuestGiver = questGiver; QuestDueTime = duration; }
        public abstract TextObject Title { get; }
        public abstract bool IsRemainingTimeHidden { get; }
        protected abstract void SetDialogs();
        protected abstract void InitializeQuestOnGameLoad();
        protected abstract void RegisterEvents();
        public virtual void OnCanceled() { }
        public void StartQuest() { IsOngoing = true; Campaign.Current.QuestManager.Quests.Add(this); SetDialogs(); RegisterEvents(); }
        /// <summary>After a load the campaign calls this for every ongoing quest.</summary>
        public void InitializeOnLoad() { IsOngoing = true; InitializeQuestOnGameLoad(); SetDialogs(); RegisterEvents(); }
        /// <summary>A quest read from a save is made without its constructor; this gives it its saved base state.</summary>
        internal void Restore(string id, Hero giver, CampaignTime due, List<JournalLog> journal, List<object> tracked) { StringId = id; QuestGiver = giver; QuestDueTime = due; IsOngoing = true; JournalEntries = journal; _tracked = tracked; }
        internal IReadOnlyList<object> TrackedObjects { get { return _tracked; } }
        public JournalLog AddLog(TextObject text, bool hideInformation = false) { var log = new JournalLog(CampaignTime.Now, text); JournalEntries.Add(log); return log; }
        public void RemoveLog(JournalLog log) { JournalEntries.Remove(log); }
        public bool IsTracked(object target) { return _tracked.Contains(target); }
        public void RemoveTrackedObject(object target) { _tracked.Remove(target); }
        /// <summary>
        /// In this stub, success only clears IsOngoing, and the quest stays in QuestManager.Quests.
        /// The game also finalizes the quest and raises its quest-completed campaign event.
        /// </summary>
        public void CompleteQuestWithSuccess() { IsOngoing = false; }
        public void CompleteQuestWithFail(TextObject text = null) { if (text != null) AddLog(text); IsOngoing = false; }
    }

    public sealed class JournalLog
    {
        public CampaignTime LogTime { get; }
        public TextObject LogText { get; }
        public JournalLog(CampaignTime time, TextObject text) { LogTime = time; LogText = text; }
    }

    public sealed class QuestManager
    {
        public readonly List<QuestBase> Quests = new List<QuestBase>();
    }

    public sealed class VisualTrackerManager
    {
        public readonly List<object> TrackedObjects = new List<object>();
        public void RegisterObject(object obj) { if (!TrackedObjects.Contains(obj)) TrackedObjects.Add(obj); }
        public void RemoveTrackedObject(object obj, bool forceRemove = false) { TrackedObjects.Remove(obj); }
    }

    public sealed class GameModels
    {
        public PartyWageModel PartyWageModel { get; set; } = new GameComponents.DefaultPartyWageModel();
        public SettlementEconomyModel SettlementEconomyModel { get; set; } = new GameComponents.DefaultSettlementEconomyModel();
        public SettlementFoodModel SettlementFoodModel { get; set; } = new GameComponents.DefaultSettlementFoodModel();
        public SettlementProsperityModel SettlementProsperityModel { get; set; } = new GameComponents.DefaultSettlementProsperityModel();
        public PartySpeedModel PartySpeedCalculatingModel { get; set; } = new GameComponents.DefaultPartySpeedCalculatingModel();
        public MapDistanceModel MapDistanceModel { get; set; } = new GameComponents.DefaultMapDistanceModel();
        public ShipCostModel ShipCostModel { get; set; } = new GameComponents.DefaultShipCostModel();
    }
}

namespace TaleWorlds.SaveSystem
{
    /// <summary>
    /// The save id passed to SaveableField is discarded in this stub; the game's attribute keeps it
    /// as the field's local save id.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SaveableFieldAttribute : Attribute { public SaveableFieldAttribute(int localSaveId) { } }

    public abstract class SaveableTypeDefiner
    {
        public readonly int BaseId;
        public readonly Dictionary<Type, int> ClassTypes = new Dictionary<Type, int>();
        protected SaveableTypeDefiner(int saveBaseId) { BaseId = saveBaseId; }
        protected virtual void DefineClassTypes() { }
        protected void AddClassDefinition(Type type, int saveId) { ClassTypes[type] = BaseId + saveId; }
        public void Define() { DefineClassTypes(); }
    }
}

namespace TaleWorlds.SaveSystem.Save { public sealed class SaveContext { } }
namespace TaleWorlds.SaveSystem.Load { public sealed class LoadContext { } }
