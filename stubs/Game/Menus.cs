// Stand-in for the game's API: game menus, conversations, encounters and the map state (GameMenus, Conversation, Encounters, GameState).
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.Conversation;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;

namespace TaleWorlds.CampaignSystem.GameMenus
{
    public sealed class MenuCallbackArgs
    {
        public GameMenuOption.LeaveType optionLeaveType;
        public bool IsEnabled = true;
    }

    public sealed class GameMenuOption
    {
        public enum LeaveType { Default, Mission, Submenu, BribeAndEscape, Escape, Craft, ForceToGiveGoods, ForceToGiveTroops, Bribe, LeaveTroopsAndFlee, OrderTroopsToAttack, Raid, HostileAction, Recruit, Trade, Wait, Leave, Continue, Manage, TroopSelection, WaitQuest, Surrender, Conversation, DefendAction, Devastate, Pillage, ShowMercy, Leaderboard, OpenStash, ManageGarrison, StagePrisoners, ManagePrisoners, Ransom, PracticeFight, BesiegeTown, SneakIn, LeadAssault, DonateTroops, DonatePrisoners, SiegeAmbush, Warehouse, VisitStash }
        public delegate bool OnConditionDelegate(MenuCallbackArgs args);
        public delegate void OnConsequenceDelegate(MenuCallbackArgs args);
        public string Id { get; }
        public string Text { get; }
        public int Index { get; }
        public OnConditionDelegate Condition { get; }
        public OnConsequenceDelegate Consequence { get; }
        /// <summary>
        /// The isLeave argument is ignored and not stored in this stub, unlike the game's
        /// GameMenuOption, which keeps whether the option is a leave option.
        /// </summary>
        public GameMenuOption(string id, string text, OnConditionDelegate condition, OnConsequenceDelegate consequence, bool isLeave, int index)
        { Id = id; Text = text; Condition = condition; Consequence = consequence; Index = index; }
    }

    /// <summary>The menus and their options; the host shows the active menu and runs the option it picks.</summary>
    public sealed class GameMenuManager
    {
        public readonly Dictionary<string, List<GameMenuOption>> Menus = new Dictionary<string, List<GameMenuOption>>();
        public string ActiveMenuId { get; set; }
        public void AddOption(string menuId, GameMenuOption option)
        {
            if (!Menus.TryGetValue(menuId, out var options)) Menus[menuId] = options = new List<GameMenuOption>();
            int at = option.Index < 0 || option.Index > options.Count ? options.Count : option.Index;
            options.Insert(at, option);
        }
        /// <summary>The active menu's options whose condition holds, with their enabled state.</summary>
        public List<Tuple<GameMenuOption, MenuCallbackArgs>> VisibleOptions()
        {
            var result = new List<Tuple<GameMenuOption, MenuCallbackArgs>>();
            if (ActiveMenuId == null || !Menus.TryGetValue(ActiveMenuId, out var options)) return result;
            foreach (GameMenuOption option in options.ToList())
            {
                var args = new MenuCallbackArgs();
                if (option.Condition == null || option.Condition(args)) result.Add(Tuple.Create(option, args));
            }
            return result;
        }
        public bool Choose(string optionId)
        {
            var found = VisibleOptions().FirstOrDefault(o => o.Item1.Id == optionId);
            if (found == null || !found.Item2.IsEnabled) return false;
            found.Item1.Consequence?.Invoke(found.Item2);
            return true;
        }
    }

    public static class GameMenu
    {
        public static void ActivateGameMenu(string menuId) { Campaign.Current.GameMenuManager.ActiveMenuId = menuId; }
        public static void ExitToLast() { Campaign.Current.GameMenuManager.ActiveMenuId = Settlement.CurrentSettlement == null ? null : Settlement.CurrentSettlement.IsTown ? "town" : "village"; }
    }
}

namespace TaleWorlds.CampaignSystem.Conversation
{
    public sealed class ConversationSentence
    {
        public delegate bool OnConditionDelegate();
        public delegate void OnConsequenceDelegate();
        public delegate bool OnClickableConditionDelegate(out TaleWorlds.Localization.TextObject explanation);
        public delegate object OnPersuasionOptionDelegate();
        public string Id, InputToken, OutputToken, Text; public int Priority; public bool IsPlayer;
        public OnConditionDelegate Condition; public OnConsequenceDelegate Consequence;
        public ConversationSentence(string id, string inputToken, string outputToken, string text, OnConditionDelegate condition, OnConsequenceDelegate consequence, int priority, bool isPlayer)
        { Id = id; InputToken = inputToken; OutputToken = outputToken; Text = text; Condition = condition; Consequence = consequence; Priority = priority; IsPlayer = isPlayer; }
    }

    /// <summary>Dialog lines by token. A conversation starts at "start"; the other side speaks the first line whose
    /// condition holds, then the player picks among the player lines of the token it leads to.</summary>
    public sealed class ConversationManager
    {
        public readonly List<ConversationSentence> Sentences = new List<ConversationSentence>();
        public readonly List<string> Transcript = new List<string>();
        public string CurrentToken { get; private set; }
        public bool IsActive { get { return CurrentToken != null; } }
        public ConversationSentence Add(ConversationSentence sentence) { Sentences.Add(sentence); return sentence; }

        /// <summary>The game's own lord talk: a greeting, then the diplomacy topic whose token other lines join.</summary>
        public ConversationManager()
        {
            Add(new ConversationSentence("lord_start", "start", "hero_main_options", "幸会。", () => Hero.OneToOneConversationHero?.Clan?.Kingdom != null && Hero.OneToOneConversationHero != Hero.MainHero, null, 1, false));
            Add(new ConversationSentence("lord_talk_speak_diplomacy_1", "hero_main_options", "lord_talk_speak_diplomacy_2", "我想谈谈国事。", null, null, 100, true));
            Add(new ConversationSentence("main_option_discussions_leave", "hero_main_options", "close_window", "告辞。", null, null, 1, true));
            Add(new ConversationSentence("lord_talk_speak_diplomacy_leave", "lord_talk_speak_diplomacy_2", "close_window", "没什么了。", null, null, 1, true));
        }

        public List<ConversationSentence> PlayerOptions()
        {
            return CurrentToken == null ? new List<ConversationSentence>() : Sentences.Where(s => s.IsPlayer && s.InputToken == CurrentToken && (s.Condition == null || s.Condition()))
                .OrderByDescending(s => s.Priority).ToList();
        }

        public bool Choose(string id)
        {
            var line = PlayerOptions().FirstOrDefault(s => s.Id == id);
            if (line == null) return false;
            Transcript.Add("> " + line.Text);
            Move(line);
            return true;
        }

        /// <summary>Talks to a party's leader, or to a hero alone when the party is null.</summary>
        public void Begin(MobileParty party, Hero hero) { MobileParty.ConversationParty = party; Hero.OneToOneConversationHero = hero ?? party?.LeaderHero; Transcript.Clear(); CurrentToken = "start"; Speak(); }

        public void End()
        {
            CurrentToken = null; MobileParty.ConversationParty = null; Hero.OneToOneConversationHero = null;
            if (Encounters.PlayerEncounter.Current != null && (Encounters.PlayerEncounter.Current.IsConversation || Encounters.PlayerEncounter.LeaveEncounter)) Encounters.PlayerEncounter.Finish();
            Encounters.PlayerEncounter.LeaveEncounter = false;
        }

        private void Move(ConversationSentence line)
        {
            line.Consequence?.Invoke();
            if (line.OutputToken == "close_window" || CurrentToken == null) { End(); return; }
            CurrentToken = line.OutputToken;
            if (!line.IsPlayer) return;
            Speak();
        }

        private void Speak()
        {
            var line = Sentences.Where(s => !s.IsPlayer && s.InputToken == CurrentToken && (s.Condition == null || s.Condition())).OrderByDescending(s => s.Priority).FirstOrDefault();
            if (line == null) { if (!PlayerOptions().Any()) End(); return; }
            Transcript.Add(line.Text);
            Move(line);
        }
    }
}

namespace TaleWorlds.CampaignSystem.Encounters
{
    public sealed class PlayerEncounter
    {
        public static PlayerEncounter Current { get; private set; }
        public static MapEvent EncounteredBattle { get { return Current == null ? null : Current.Battle; } }
        public PartyBase EncounteredParty { get; private set; }
        public MapEvent Battle { get; private set; }
        public bool IsConversation { get; internal set; }

        internal static PlayerEncounter Start(PartyBase encountered)
        {
            Current = new PlayerEncounter { EncounteredParty = encountered, Battle = encountered.MapEvent };
            return Current;
        }

        /// <summary>
        /// The forcePlayerOutFromSettlement argument is ignored here, so the player's party never
        /// leaves a settlement through this call. The game's Finish can move the player party out
        /// of its settlement when the flag is set.
        /// </summary>
        public static void Finish(bool forcePlayerOutFromSettlement = true) { Current = null; if (Campaign.Current.ConversationManager.IsActive) Campaign.Current.ConversationManager.End(); GameMenus.GameMenu.ExitToLast(); }
        /// <summary>Set by a dialog line: the encounter ends when the conversation does.</summary>
        public static bool LeaveEncounter { get; set; }
        public static void LeaveSettlement() { if (MobileParty.MainParty.CurrentSettlement != null) Actions.LeaveSettlementAction.ApplyForParty(MobileParty.MainParty); }

        /// <summary>The player's party joins the encountered battle on the given side.</summary>
        public static void JoinBattle(BattleSideEnum side)
        {
            MapEvent battle = EncounteredBattle; if (battle == null) return;
            battle.AddParty(MobileParty.MainParty.Party, side);
        }
    }

    public static class EncounterManager
    {
        /// <summary>The player meets a party: a battle it is in opens the encounter menu, otherwise a conversation starts.</summary>
        public static void StartPartyEncounter(PartyBase attackerParty, PartyBase defenderParty)
        {
            PartyBase other = attackerParty == MobileParty.MainParty.Party ? defenderParty : attackerParty;
            PlayerEncounter encounter = PlayerEncounter.Start(other);
            if (other.MapEvent != null) { GameMenus.GameMenu.ActivateGameMenu("join_encounter"); return; }
            encounter.IsConversation = true;
            Campaign.Current.ConversationManager.Begin(other.MobileParty, null);
        }
    }
}

namespace TaleWorlds.CampaignSystem.GameState
{
    public sealed class MapState : TaleWorlds.Core.GameState
    {
        public bool MapConversationActive { get { return Campaign.Current != null && Campaign.Current.ConversationManager.IsActive; } }
        public bool AtMenu { get { return Campaign.Current != null && Campaign.Current.GameMenuManager.ActiveMenuId != null; } }
        public void ExitMenuMode() { Campaign.Current.GameMenuManager.ActiveMenuId = null; }
    }
}
