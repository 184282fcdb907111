/*
 * Drives a campaign from typed text, the way a player would. Start loads the libraries and the
 * CityTradeNetwork module once per process, then starts a campaign from world.json or a save. Run
 * splits each line into a verb and its arguments, dispatches it through Command, ticks two frames
 * so frame-driven code can react, and appends any game messages not yet shown. Most commands
 * answer by rendering the current state as text: the clock and position, the open menu, the first
 * queued inquiry, the conversation, and the top screen's view model read by reflection. Time
 * passes either by campaign hours or by wall-clock frames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using MCM.Abstractions.Base.Global;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.ClanFinance;
using TaleWorlds.CampaignSystem.ViewModelCollection.KingdomManagement;
using TaleWorlds.Core;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ScreenSystem;
using Module = TaleWorlds.MountAndBlade.Module;

namespace CityTradeNetwork.Example
{
    /// <summary>
    /// Plays the game's part: loads the module folder as the game does, starts a campaign on the stand-in's
    /// world file, and turns typed commands into the player's moves, picks and clicks.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Read from an AssemblyMetadata attribute with the key "ModulesDir"; First throws if that
        /// attribute is absent, so the type cannot initialise without it.
        /// </summary>
        public static readonly string ModulesDir = typeof(Host).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ModulesDir").Value;
        public static readonly string WorldFile = Path.Combine(AppContext.BaseDirectory, "world.json");
        /// <summary>
        /// Static, so every Host shares it. Module loading happens once per process, even across
        /// Stop, and later Start calls only begin a new campaign.
        /// </summary>
        private static bool _loaded;
        /// <summary>
        /// Only matters on the first Start in a process, because loading is skipped once _loaded is
        /// set.
        /// </summary>
        private readonly bool _withLibraries;
        /// <summary>
        /// How many entries of InformationManager.Messages NewMessages has already returned. The
        /// "messages" command resets it to 0, so the next command replays them all.
        /// </summary>
        private int _messagesShown;

        /// <summary>The game's platform always has a documents folder, where the mod keeps its settings and logs.</summary>
        public Host(bool withLibraries = true) { _withLibraries = withLibraries; Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create); }

        /// <summary>Loads the libraries and the module (once per process), then starts a new campaign.</summary>
        public string Start(string saveFile = null)
        {
            if (!_loaded)
            {
                // A player's documents folder, where the mod keeps its settings and logs.
                Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify));
                // The library replacements load first, like the modules they stand for.
                if (_withLibraries) { Assembly.Load("MCMv5"); Assembly.Load("Bannerlord.UIExtenderEx"); }
                // The module must be loaded before OnAllModulesLoaded tells every loaded module
                // that loading is done.
                Module.LoadModule(Path.Combine(ModulesDir, "CityTradeNetwork"));
                Module.OnAllModulesLoaded();
                // Set only after both loading steps succeed, so if one throws, the next Start
                // tries again.
                _loaded = true;
            }
            // A null saveFile starts a fresh campaign from the world file; the "load" command
            // passes a file name instead.
            Module.StartCampaign(WorldFile, saveFile);
            // Two ticks of 0.016 s let tick-driven code settle before the position is reported.
            Frames(2);
            return Where();
        }

        /// <summary>
        /// Does nothing when no campaign is running, so calling it twice is harmless.
        /// </summary>
        public void Stop() { if (Campaign.Current != null) Module.EndGame(); }

        public string Run(string line)
        {
            // Runs of spaces count as one separator. An empty line gives an empty array, so a[0]
            // throws inside the try and comes back as an error line.
            string[] a = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // The raw text after the verb, with inner spacing kept: for "type  my  name", rest is
            // "my  name".
            string rest = a.Length > 1 ? line.Trim().Substring(a[0].Length).Trim() : "";
            // Calls that go through reflection wrap failures in TargetInvocationException, so the
            // catch unwraps one level to report the real message.
            try
            {
                string result = Command(a[0], a.Skip(1).ToArray(), rest);
                // Runs after every command, successful or not, before the new messages are
                // collected.
                Frames(2);
                return result + NewMessages();
            }
            catch (Exception e) { return "error: " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e).Message; }
        }

        /// <summary>
        /// a holds the words after the verb, and rest holds the same text unsplit. Lookups use
        /// First or Find, so an unknown id throws and is reported by Run as an error line.
        /// </summary>
        private string Command(string verb, string[] a, string rest)
        {
            Campaign c = Campaign.Current;
            switch (verb)
            {
                case "where": return Where();
                // Matches an id or a display name, but only a single word, so a name containing
                // spaces can never match here.
                case "goto": return GoTo(Settlement.All.First(s => s.StringId == a[0] || s.Name.ToString() == a[0]));
                case "leave": LeaveSettlementAction.ApplyForParty(MobileParty.MainParty); return Where();
                case "wait": return Wait(int.Parse(a[0]));
                // Days become hours: "days 3" waits 72 hours.
                case "days": return Wait(24 * int.Parse(a[0]));
                case "idle": return Idle(int.Parse(a[0]));
                case "menu": return Menu();
                // The menu manager reports whether the option exists. After a successful choice,
                // two frames let its consequences run before the new menu and any inquiry are
                // shown.
                case "choose": if (!c.GameMenuManager.Choose(a[0])) return "no such option: " + a[0]; Frames(2); return Menu() + Inquiry();
                case "inquiry": return Inquiry();
                case "pick": return Pick(a.Select(int.Parse).ToArray());
                case "accept": return Answer(true, null);
                case "decline": return Answer(false, null);
                case "type": return Answer(true, rest);
                case "talk": return Talk(a[0]);
                // Chooses a player line by id; the transcript shown afterwards includes the reply.
                case "say": if (!c.ConversationManager.Choose(a[0])) return "no such line: " + a[0]; return Conversation() + Inquiry();
                case "screen": return Screen();
                case "click": return Click(a[0]);
                // The first word names the property and the rest is the text: "set NameText New
                // Town" assigns "New Town".
                case "set": SetText(a[0], a.Length > 1 ? rest.Substring(a[0].Length).Trim() : ""); return Screen();
                // The key name must match an InputKey member exactly, case included. When no layer
                // has focus the press is skipped, but frames still run.
                case "key": ScreenManager.FocusedLayer?.Input.Press((TaleWorlds.InputSystem.InputKey)Enum.Parse(typeof(TaleWorlds.InputSystem.InputKey), a[0])); Frames(2); return Screen();
                // PopScreen is handed in as the view model's close callback, so closing it pops
                // the screen that OpenGameScreen pushes.
                case "kingdom": return OpenGameScreen("KingdomManagement", new KingdomManagementVM(ScreenManager.PopScreen));
                // The workshop index defaults to 0 when only the town is given.
                case "workshop": return OpenGameScreen("ClanIncomeWorkshop", new ClanFinanceWorkshopItemVM(Settlement.All.First(s => s.StringId == a[0]).Town.Workshops[a.Length > 1 ? int.Parse(a[1]) : 0]));
                case "close": ScreenManager.PopScreen(); return Screen();
                case "mcm": return Mcm(a);
                // The raiding party has 30 men unless a second number is given.
                case "attack": return Attack(a[0], a.Length > 1 ? int.Parse(a[1]) : 30);
                // Any argument other than "attacker", including none, joins the defending side.
                case "join": PlayerEncounter.JoinBattle(a.Length > 0 && a[0] == "attacker" ? BattleSideEnum.Attacker : BattleSideEnum.Defender); return "joined " + PlayerEncounter.EncounteredBattle;
                case "owner": ChangeOwnerOfSettlementAction.ApplyByDefault(Hero.AllAliveHeroes.First(h => h.StringId == a[1]), Settlement.Find(a[0])); return Settlement.Find(a[0]).Name + " owner " + a[1];
                case "eliminate": DestroyKingdomAction.Apply(Kingdom.All.First(k => k.StringId == a[0])); return a[0] + " eliminated";
                // Garrison parties are filtered out by their id suffix. A party outside a
                // settlement shows its map position instead.
                case "parties": return string.Join("\n", MobileParty.All.Where(p => !p.StringId.EndsWith("_garrison")).Select(p => p.StringId + " " + p.Name + " at " + (p.CurrentSettlement?.StringId ?? p.GetPosition2D.ToString()) + " men " + p.MemberRoster.TotalManCount + " gold " + p.PartyTradeGold + " goods " + string.Join(",", p.ItemRoster.Select(e => e.EquipmentElement.Item.StringId + "x" + e.Amount))));
                case "market": return string.Join(" ", Settlement.Find(a[0]).ItemRoster.Select(e => e.EquipmentElement.Item.StringId + "x" + e.Amount + "@" + Settlement.Find(a[0]).SettlementComponent.GetItemPrice(e.EquipmentElement.Item)));
                // If a[1] is an item id, that many goods go to settlement a[0]'s market. Otherwise
                // a[1] is taken as a troop id and added to the main party when a[0] is "main", or
                // to the town's garrison: "add main looter 5".
                case "add": var item = TaleWorlds.ObjectSystem.MBObjectManager.Instance.GetObject<ItemObject>(a[1]); if (item != null) Settlement.Find(a[0]).ItemRoster.AddToCounts(item, int.Parse(a[2])); else (a[0] == "main" ? MobileParty.MainParty : Settlement.Find(a[0]).Town.GarrisonParty).MemberRoster.AddToCounts(CharacterObject.All.First(t => t.StringId == a[1]), int.Parse(a[2])); return a[0] + " +" + a[2] + " " + a[1];
                case "save": SaveGame.Save(c, a[0]); return "saved " + a[0];
                // Goes through Start, which after the first load only starts the campaign from the
                // save file.
                case "load": Start(a[0]); return "loaded " + a[0] + "\n" + Where();
                case "messages": _messagesShown = 0; return "";
                // The log folder is read by reflection from the mod's Log type, found by name. The
                // last n lines are returned, 15 by default; Reverse, Take, Reverse keeps them in
                // file order.
                case "log": string log = Path.Combine((string)Type.GetType("CityTradeNetwork.Log, CityTradeNetwork").GetProperty("DirectoryPath").GetValue(null), "CityTradeNetwork.log"); return File.Exists(log) ? string.Join("\n", File.ReadAllLines(log).Reverse().Take(a.Length > 0 ? int.Parse(a[0]) : 15).Reverse()) : "no log";
                default: return "commands: where, goto <settlement>, leave, wait <hours>, days <n>, idle <ms>, menu, choose <option>, inquiry, pick <i..>, accept, decline, type <text>, talk <party|hero>, say <line>, screen, click <command|List.i.command>, set <property> <text>, key <key>, kingdom, workshop <town> [i], close, mcm [set <id> <value>|save], attack <party> [men], join [attacker], owner <town> <hero>, eliminate <kingdom>, parties, market <settlement>, add <settlement|main> <item|troop> <n>, save <file>, load <file>, messages, log [n]";
            }
        }

        /// <summary>One frame of the game: the modules' tick and the screens.</summary>
        private static void Frames(int n) { for (int i = 0; i < n; i++) Module.Tick(0.016f); }

        /// <summary>
        /// The day and hour come from ElapsedHours. The cast applies before the modulo, so 50.5
        /// hours reads "day 2 hour 2".
        /// </summary>
        private static string Where()
        {
            MobileParty p = MobileParty.MainParty;
            return "day " + (int)(Campaign.Current.ElapsedHours / 24) + " hour " + (int)Campaign.Current.ElapsedHours % 24 + " | " + Hero.MainHero.Name + " gold " + Hero.MainHero.Gold + " men " + p.MemberRoster.TotalManCount
                + " | at " + (p.CurrentSettlement == null ? p.GetPosition2D.ToString() : p.CurrentSettlement.Name + " (" + p.CurrentSettlement.StringId + ")");
        }

        /// <summary>
        /// Gives the move order, then advances at most 240 hours. It stops early on arrival, when
        /// the main party enters a map event, when an encounter begins, or when an inquiry opens,
        /// so the interruption is shown to the player.
        /// </summary>
        private string GoTo(Settlement target)
        {
            MobileParty.MainParty.SetMoveGoToSettlement(target, MobileParty.NavigationType.Default);
            for (int h = 0; h < 240 && MobileParty.MainParty.CurrentSettlement != target && MobileParty.MainParty.Party.MapEvent == null && PlayerEncounter.Current == null && !InformationManager.IsAnyInquiryActive(); h++) Hour();
            return Where() + "\n" + Menu() + Inquiry();
        }

        private string Wait(int hours)
        {
            // A pushed screen such as kingdom or workshop must be closed first.
            if (ScreenManager.FocusedLayer != null) return "time is stopped while a screen holds the focus (close it first)";
            // Unlike GoTo, this runs every hour asked for and does not stop when an inquiry or
            // encounter appears.
            for (int h = 0; h < hours; h++) Hour();
            return Where() + Inquiry();
        }

        /// <summary>Real time passes on the paused map, as while a player reads the screen: the game's frames keep running,
        /// so the mod's real-time polls (escort follow, defence offers, invitations) come due.</summary>
        private static string Idle(int milliseconds)
        {
            // Ticks one frame, then sleeps 16 ms, until the wall-clock time is used up. "idle 500"
            // gives roughly 30 frames, or fewer if the ticks themselves are slow.
            for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < milliseconds; Thread.Sleep(16)) Frames(1);
            return Where() + "\n" + Menu() + Inquiry();
        }

        /// <summary>An hour of play. While the player escorts a party, each quarter hour also lets real time pass,
        /// as the game's frames do, so the mod's real-time escort polls see every quarter.</summary>
        private static void Hour()
        {
            // The callback runs at each step AdvanceHours takes within the hour. The 110 ms sleep
            // while escorting lets wall-clock time pass between steps, so polls that measure real
            // time come due, and the extra frame lets them run.
            Campaign.Current.AdvanceHours(1, () => { Frames(2); if (MobileParty.MainParty.DefaultBehavior == AiBehavior.EscortParty) { Thread.Sleep(110); Frames(1); } });
        }

        private static string Menu()
        {
            var m = Campaign.Current.GameMenuManager;
            // No active menu, for example while travelling, gives a placeholder instead of an
            // option list.
            if (m.ActiveMenuId == null) return "(no menu)";
            // Every visible option is listed, and the disabled ones are marked rather than hidden.
            return "menu " + m.ActiveMenuId + ":\n" + string.Join("\n", m.VisibleOptions().Select(o => "  " + o.Item1.Id + ": " + o.Item1.Text + (o.Item2.IsEnabled ? "" : " [disabled]")));
        }

        private static string Inquiry()
        {
            // Only the first queued inquiry is shown; those behind it appear once it is answered.
            object q = InformationManager.Inquiries.FirstOrDefault();
            switch (q)
            {
                case InquiryData d: return "\n[inquiry] " + d.TitleText + "\n" + d.Text + "\n  accept: " + d.AffirmativeText + (d.IsNegativeOptionShown ? "  decline: " + d.NegativeText : "");
                case TextInquiryData t: return "\n[text inquiry] " + t.TitleText + "\n" + t.Text + "\n  type <text>  decline";
                // Rows are numbered from 0, and these numbers are the indexes that "pick" expects.
                case MultiSelectionInquiryData s: return "\n[choose " + s.MinSelectableOptionCount + ".." + s.MaxSelectableOptionCount + "] " + s.TitleText + "\n" + s.DescriptionText + "\n"
                        + string.Join("\n", s.InquiryElements.Select((e, i) => "  " + i + ": " + e.Title + (e.IsEnabled ? "" : " [disabled]") + (string.IsNullOrEmpty(e.Hint) ? "" : " — " + e.Hint)));
                // An inquiry of any other kind, or an empty queue, adds nothing.
                default: return "";
            }
        }

        private static string Pick(int[] indexes)
        {
            var s = InformationManager.Inquiries.FirstOrDefault() as MultiSelectionInquiryData ?? throw new InvalidOperationException("no selection open");
            // An index out of range throws, and Run turns that into an error line.
            var chosen = indexes.Select(i => s.InquiryElements[i]).ToList();
            // One disabled row refuses the whole pick and leaves the inquiry open.
            if (chosen.Any(e => !e.IsEnabled)) return "that row is disabled";
            // Removed before its callback runs, so an inquiry the callback queues becomes the
            // first one and is reported next.
            InformationManager.Inquiries.Remove(s);
            s.AffirmativeAction?.Invoke(chosen);
            Frames(2);
            return Menu() + Inquiry();
        }

        private static string Answer(bool yes, string text)
        {
            // Also removed before any callback runs, for the same reason as in Pick.
            object q = InformationManager.Inquiries.FirstOrDefault() ?? throw new InvalidOperationException("no inquiry open");
            InformationManager.Inquiries.Remove(q);
            switch (q)
            {
                case InquiryData d: (yes ? d.AffirmativeAction : d.NegativeAction)?.Invoke(); break;
                // "accept" on a text inquiry sends an empty string, while "type" sends the typed
                // text.
                case TextInquiryData t: if (yes) t.AffirmativeAction?.Invoke(text ?? ""); else t.NegativeAction?.Invoke(); break;
                // A selection answered with accept or decline passes an empty list of chosen rows.
                case MultiSelectionInquiryData s: if (yes) s.AffirmativeAction?.Invoke(new List<InquiryElement>()); else s.NegativeAction?.Invoke(new List<InquiryElement>()); break;
            }
            Frames(2);
            return Menu() + Inquiry();
        }

        private static string Talk(string who)
        {
            // A party id takes priority; otherwise the id must name a living hero, or First
            // throws.
            MobileParty party = MobileParty.All.FirstOrDefault(p => p.StringId == who);
            if (party != null) EncounterManager.StartPartyEncounter(MobileParty.MainParty.Party, party.Party);
            else Campaign.Current.ConversationManager.Begin(null, Hero.AllAliveHeroes.First(h => h.StringId == who));
            // An encounter that opens no conversation leaves a menu instead, so that menu is
            // shown.
            return Conversation() + (Campaign.Current.ConversationManager.IsActive ? "" : "\n" + Menu());
        }

        private static string Conversation()
        {
            var c = Campaign.Current.ConversationManager;
            // The whole transcript so far is shown, followed by the player's choices, or a closing
            // marker once the conversation ends.
            return string.Join("\n", c.Transcript) + (c.IsActive ? "\n" + string.Join("\n", c.PlayerOptions().Select(o => "  " + o.Id + ": " + o.Text)) : "\n(conversation over)");
        }

        private static string OpenGameScreen(string movie, ViewModel vm)
        {
            // A new screen is pushed for each call, so each one needs its own "close".
            var screen = new MapScreen();
            ScreenManager.PushScreen(screen);
            var layer = new GauntletLayer(movie, 100);
            layer.LoadMovie(movie, vm);
            // Focus goes to the new layer, which makes Wait refuse until the screen is closed.
            screen.AddLayer(layer); ScreenManager.TrySetFocus(layer);
            return Screen();
        }

        /// <summary>The top screen's layers: each movie's buttons, then its view model's bound values, lists and commands.</summary>
        private static string Screen()
        {
            ScreenBase top = ScreenManager.TopScreen;
            var movies = top == null ? new List<GauntletMovieIdentifier>() : top.Layers.OfType<GauntletLayer>().SelectMany(l => l.Movies).ToList();
            // Also covers a top screen whose layers hold no Gauntlet movie.
            if (movies.Count == 0) return "(map)";
            var sb = new StringBuilder();
            foreach (GauntletMovieIdentifier movie in movies)
            {
                // The XPath finds every element in the movie's layout with a Command.Click
                // attribute. Each command name is listed once.
                sb.Append("movie " + movie.MovieName + " buttons: " + string.Join(", ", movie.Document.SelectNodes("//*[@Command.Click]").Cast<System.Xml.XmlElement>().Select(e => e.GetAttribute("Command.Click")).Distinct()) + "\n");
                Describe(movie.DataSource, "", sb);
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Walks only the properties marked as data sources. Lists are described row by row, with
        /// names such as "Rows.2" that Click can follow back.
        /// </summary>
        private static void Describe(object vm, string indent, StringBuilder sb)
        {
            foreach (PropertyInfo p in vm.GetType().GetProperties().Where(p => p.GetCustomAttribute<DataSourceProperty>() != null))
            {
                object value = p.GetValue(vm);
                // A string is itself enumerable, so it is excluded here to print it as text rather
                // than as a list of characters.
                if (value is IEnumerable list && !(value is string))
                {
                    var rows = list.Cast<object>().ToList();
                    sb.Append(indent + p.Name + " [" + rows.Count + "]\n");
                    for (int i = 0; i < rows.Count; i++) { sb.Append(indent + "  " + p.Name + "." + i + ":\n"); Describe(rows[i], indent + "    ", sb); }
                }
                else if (value is bool b ? b || p.Name.StartsWith("Is") == false : value != null && value.ToString().Length > 0) sb.Append(indent + p.Name + " = " + value + "\n");
            }
        }

        /// <summary>Calls a command on the top screen's view model, or on a row: "ExecuteClose", "Rows.2.ExecuteSelect".</summary>
        private static string Click(string path)
        {
            // The path alternates a list property and a row index, and ends with the command:
            // "Rows.2.ExecuteSelect" selects row 2 of Rows, then runs ExecuteSelect on it.
            string[] parts = path.Split('.');
            ViewModel vm = TopViewModel();
            for (int i = 0; i + 1 < parts.Length; i += 2)
                vm = ((IEnumerable)vm.GetType().GetProperty(parts[i]).GetValue(vm)).Cast<ViewModel>().ElementAt(int.Parse(parts[i + 1]));
            // The command is called with no arguments.
            vm.ExecuteCommand(parts[parts.Length - 1], new object[0]);
            Frames(2);
            return Screen() + Inquiry();
        }

        /// <summary>
        /// The property must exist on the top view model and accept a string value; otherwise
        /// reflection throws.
        /// </summary>
        private static void SetText(string property, string text) { ViewModel vm = TopViewModel(); vm.GetType().GetProperty(property).SetValue(vm, text); }

        private static ViewModel TopViewModel()
        {
            // The last movie on the top screen is treated as the view model to work on.
            return ScreenManager.TopScreen?.Layers.OfType<GauntletLayer>().SelectMany(l => l.Movies).LastOrDefault()?.DataSource ?? throw new InvalidOperationException("no screen open");
        }

        private static string Mcm(string[] a)
        {
            // Only the first registered settings object is read or changed.
            FluentGlobalSettings settings = GlobalSettingsRegistry.All.FirstOrDefault() ?? throw new InvalidOperationException("no MCM settings registered");
            if (a.Length > 0 && a[0] == "set") settings.SetValue(a[1], a[2]);
            else if (a.Length > 0 && a[0] == "save") settings.Save();
            // Every group is printed with its option ids and current values, whether or not
            // anything was changed.
            return settings.DisplayName + "\n" + string.Join("\n", settings.Groups.Select(g => g.Name + ": " + string.Join(", ", g.Options.Select(o => o.Id + "=" + o.Value))));
        }

        /// <summary>Raiders appear beside a party and attack it.</summary>
        private static string Attack(string partyId, int men)
        {
            MobileParty target = MobileParty.All.First(p => p.StringId == partyId);
            // The id comes from the elapsed whole hours, so two attacks in the same hour produce
            // the same id. The raiders belong to the first bandit clan and appear at the target's
            // position.
            var raiders = new MobileParty("raiders_" + (int)Campaign.Current.ElapsedHours, new TextObject("劫掠者")) { ActualClan = Clan.All.First(k => k.IsBandit), Position = target.Position };
            // The raiders take the "looter" troop, so that troop must exist in the world.
            raiders.MemberRoster.AddToCounts(CharacterObject.All.First(t => t.StringId == "looter"), men);
            // A target inside a settlement is first put on the map, so the battle takes place
            // outside it.
            if (target.CurrentSettlement != null) LeaveSettlementAction.ApplyForParty(target);
            MapEvent battle = MapEvent.StartBattle(raiders.Party, target.Party);
            // Only when the player is on the map within 5 units of the target does an encounter
            // start, giving the player a menu to join the battle.
            if (MobileParty.MainParty.CurrentSettlement == null && (MobileParty.MainParty.GetPosition2D - target.GetPosition2D).Length < 5) EncounterManager.StartPartyEncounter(MobileParty.MainParty.Party, target.Party);
            Frames(2);
            return raiders.StringId + " attacks " + target.Name + "\n" + Menu() + Inquiry();
        }

        private string NewMessages()
        {
            // Only entries past the ones already shown are taken; the count is then moved to the
            // end of the list.
            var messages = InformationManager.Messages.Skip(_messagesShown).ToList();
            _messagesShown = InformationManager.Messages.Count;
            return messages.Count == 0 ? "" : "\n" + string.Join("\n", messages.Select(m => "* " + m));
        }
    }
}
