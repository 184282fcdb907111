// Stand-in for the game's API: the campaign object, its world, its clock and host loop, and the module loader
// (the game's own launcher): the parts of the game that run a mod.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Newtonsoft.Json.Linq;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Conversation;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Workshops;
using TaleWorlds.Core;
using TaleWorlds.GauntletUI.PrefabSystem;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;
using TaleWorlds.ScreenSystem;

namespace TaleWorlds.CampaignSystem
{
    public sealed class MapScreen : ScreenBase { }


    public class Campaign : GameType
    {
        public static Campaign Current { get; private set; }
        public double ElapsedHours { get; set; }
        public CampaignTimeControlMode TimeControlMode { get; set; }
        public GameModels Models { get; } = new GameModels();
        public QuestManager QuestManager { get; } = new QuestManager();
        public VisualTrackerManager VisualTrackerManager { get; } = new VisualTrackerManager();
        public GameMenuManager GameMenuManager { get; } = new GameMenuManager();
        public ConversationManager ConversationManager { get; } = new ConversationManager();
        public List<CampaignBehaviorBase> CampaignBehaviors { get; } = new List<CampaignBehaviorBase>();
        public Hero MainHero { get; private set; }
        public Clan PlayerClan { get; private set; }
        public CampaignGameStarter Starter { get; } = new CampaignGameStarter();
        public T GetCampaignBehavior<T>() { return CampaignBehaviors.OfType<T>().FirstOrDefault(); }

        /// <summary>Builds the world from the data file and makes this the current campaign; behaviours are not started yet.</summary>
        public static Campaign Create(string worldFile)
        {
            CampaignEvents.Reset(); MobileParty.ClearAll(); CaravanPartyComponent.Reset(); MapEvent.Active.Clear(); FactionManager.Wars.Clear();
            // Every Create reseeds MBRandom.Random with the fixed seed 1, so each campaign started
            // here draws the same random sequence. The game does not reseed its random source with
            // a constant.
            MBObjectManager.Instance = new MBObjectManager(); MBRandom.Random = new Random(1);
            InformationManager.Messages.Clear(); InformationManager.Inquiries.Clear();
            var campaign = new Campaign();
            Current = campaign;
            Game.Current = new Game { GameType = campaign };
            Game.Current.GameStateManager.ActiveState = new GameState.MapState();
            JObject world = JObject.Parse(File.ReadAllText(worldFile));
            campaign.LoadWorld(world);
            var agreements = new TradeAgreementsCampaignBehavior();
            foreach (JToken a in world["tradeAgreements"] ?? new JArray()) agreements.MakeTradeAgreement(MBObjectManager.Instance.GetObject<Kingdom>((string)a[0]), MBObjectManager.Instance.GetObject<Kingdom>((string)a[1]));
            foreach (CampaignBehaviorBase b in new CampaignBehaviorBase[] { new ItemConsumptionBehavior(), new FoodConsumptionBehavior(), new PartyUpgraderCampaignBehavior(), new WorkshopsCampaignBehavior(), agreements })
                campaign.Starter.AddBehavior(b);
            return campaign;
        }

        /// <summary>Registers every behaviour's events, lets them read saved data, and launches the session.</summary>
        public void Launch(IDataStore loaded = null)
        {
            CampaignBehaviors.AddRange(Starter.Behaviors);
            foreach (CampaignBehaviorBase b in CampaignBehaviors) b.RegisterEvents();
            if (loaded != null) foreach (CampaignBehaviorBase b in CampaignBehaviors) b.SyncData(loaded);
            CampaignEvents.OnSessionLaunchedEvent.Invoke(Starter);
            foreach (QuestBase quest in QuestManager.Quests.Where(q => q.IsOngoing).ToList()) quest.InitializeOnLoad();
            ScreenManager.Clear(); ScreenManager.PushScreen(new MapScreen());
            if (MobileParty.MainParty.CurrentSettlement != null) GameMenu.ActivateGameMenu(MobileParty.MainParty.CurrentSettlement.IsTown ? "town" : "village");
        }

        public static void End() { ScreenManager.Clear(); Current = null; Game.Current = null; }

        /// <summary>Runs the clock in quarter hours: parties move, and after each quarter the host's frame runs;
        /// on the hour battles are fought, then the hourly and (at midnight) the daily events fire.</summary>
        public void AdvanceHours(int hours, Action frame = null)
        {
            // The game advances campaign time by frame time, scaled by TimeControlMode. Here time
            // moves only when this method is called, in fixed quarter-hour steps, and
            // TimeControlMode is never read. Because 0.25 is exact in binary, ElapsedHours lands
            // on whole hours: for example, 2 hours gives 8 steps, and the hour checks fire after
            // the 4th and 8th steps.
            for (int i = 0; i < hours * 4; i++)
            {
                ElapsedHours += 0.25;
                bool hour = ElapsedHours % 1 == 0;
                if (hour) foreach (MapEvent battle in MapEvent.Active.ToList()) battle.Resolve();
                // Escorts move after the parties they escort, so they keep beside them.
                foreach (MobileParty party in MobileParty.All.OrderBy(p => p.DefaultBehavior == AiBehavior.EscortParty).ToList()) party.Tick(0.25f);
                if (hour) CampaignEvents.HourlyTickEvent.Invoke();
                if (hour && (int)ElapsedHours % 24 == 0) DailyTick();
                frame?.Invoke();
            }
        }

        private void DailyTick()
        {
            // Villages produce, and their villagers sell what is beyond a few units of each good at the bound town's market.
            foreach (Settlement village in Settlement.All.Where(s => s.IsVillage && s.Village.VillageType != null && s.Village.VillageState == Village.VillageStates.Normal))
            {
                foreach (var production in village.Village.VillageType.Productions) village.ItemRoster.AddToCounts(production.Item1, (int)production.Item2);
                Town market = village.Village.Bound?.Town; if (market == null) continue;
                foreach (var e in village.ItemRoster.Where(e => e.Amount > 5))
                {
                    int price = market.GetItemPrice(e.EquipmentElement.Item, null, true), units = Math.Min(e.Amount - 5, market.Gold / price), paid = units * price;
                    village.ItemRoster.AddToCounts(e.EquipmentElement, -units); market.Settlement.ItemRoster.AddToCounts(e.EquipmentElement, units);
                    market.ChangeGold(-paid); village.Village.ChangeGold(paid);
                }
            }
            foreach (Town town in Town.AllTowns)
            {
                CampaignEvents.DailyTickTownEvent.Invoke(town);
                float food = Models.SettlementFoodModel.CalculateTownFoodStocksChange(town).ResultNumber;
                town.FoodChange = food; town.FoodStocks = Math.Max(0, town.FoodStocks + food);
                town.Prosperity = Math.Max(0, town.Prosperity + Models.SettlementProsperityModel.CalculateProsperityChange(town).ResultNumber);
            }
            foreach (MobileParty party in MobileParty.All.ToList())
            {
                CampaignEvents.DailyTickPartyEvent.Invoke(party);
                if (party == MobileParty.MainParty) MainHero.ChangeHeroGold(-party.TotalWage);
                else if (party.IsCaravan) party.PartyTradeGold = Math.Max(0, party.PartyTradeGold - party.TotalWage);
            }
            CampaignEvents.DailyTickEvent.Invoke();
        }

        /// <summary>
        /// The game builds its objects from module XML data through MBObjectManager. This stub
        /// reads every object from one JSON file instead. Get throws InvalidDataException for an id
        /// that is not registered and returns null only for a missing or JSON-null id.
        /// </summary>
        private void LoadWorld(JObject w)
        {
            var objects = MBObjectManager.Instance;
            T Get<T>(JToken id) where T : MBObjectBase { return id == null || id.Type == JTokenType.Null ? null : objects.GetObject<T>((string)id) ?? throw new InvalidDataException(typeof(T).Name + " not found: " + id); }
            TextObject Name(JToken o) { return new TextObject((string)o["name"] ?? (string)o["id"]); }
            foreach (JToken c in w["categories"])
                objects.RegisterObject(new ItemCategory { StringId = (string)c["id"], IsTradeGood = (bool?)c["tradeGood"] ?? true, IsAnimal = (bool?)c["animal"] ?? false, BaseDemand = (float?)c["demand"] ?? 1f,
                    Properties = (ItemCategory.Property)Enum.Parse(typeof(ItemCategory.Property), (string)c["property"] ?? "None") });
            foreach (JToken i in w["items"])
                objects.RegisterObject(new ItemObject { StringId = (string)i["id"], Name = Name(i), ItemCategory = Get<ItemCategory>(i["category"]), Value = (int)i["value"], Weight = (float)i["weight"],
                    IsFood = (bool?)i["food"] ?? false, HorseComponent = i["horse"] == null ? null : new HorseComponent { IsPackAnimal = (string)i["horse"] == "pack" }, HasWeaponComponent = (bool?)i["weapon"] ?? false, HasArmorComponent = (bool?)i["armor"] ?? false });
            foreach (JToken c in w["cultures"]) objects.RegisterObject(new CultureObject { StringId = (string)c["id"], Name = Name(c) });
            foreach (JToken t in w["troops"])
                objects.RegisterObject(new CharacterObject { StringId = (string)t["id"], Name = Name(t), Culture = Get<CultureObject>(t["culture"]), Tier = (int)t["tier"], IsMounted = (bool?)t["mounted"] ?? false, Occupation = Occupation.Soldier });
            foreach (JToken t in w["troops"]) Get<CharacterObject>(t["id"]).UpgradeTargets = (t["upgrades"] ?? new JArray()).Select(u => Get<CharacterObject>(u)).ToArray();
            foreach (JToken c in w["cultures"]) { Get<CultureObject>(c["id"]).CaravanGuard = Get<CharacterObject>(c["caravanGuard"]); Get<CultureObject>(c["id"]).BasicTroop = Get<CharacterObject>(c["basicTroop"]); }
            foreach (JToken t in w["templates"])
            {
                var template = objects.RegisterObject(new PartyTemplateObject { StringId = (string)t["id"] });
                foreach (JToken s in t["stacks"]) template.Stacks.Add(new PartyTemplateStack { Character = Get<CharacterObject>(s[0]), MinValue = (int)s[1], MaxValue = (int)s[1] });
                Get<CultureObject>(t["culture"]).CaravanPartyTemplates.Add(template);
            }
            foreach (JToken t in w["workshopTypes"])
            {
                var type = objects.RegisterObject(new WorkshopType { StringId = (string)t["id"], Name = Name(t) });
                foreach (JToken p in t["productions"])
                {
                    var production = new WorkshopType.Production();
                    foreach (JToken x in p["in"]) production.Inputs.Add((Get<ItemCategory>(x[0]), (int)x[1]));
                    foreach (JToken x in p["out"]) production.Outputs.Add((Get<ItemCategory>(x[0]), (int)x[1]));
                    type.Productions.Add(production);
                }
            }
            foreach (JToken t in w["villageTypes"])
            {
                var type = objects.RegisterObject(new VillageType { StringId = (string)t["id"] });
                foreach (JToken p in t["productions"]) type.Productions.Add((Get<ItemObject>(p[0]), (float)p[1]));
            }
            foreach (JToken k in w["kingdoms"]) objects.RegisterObject(new Kingdom { StringId = (string)k["id"], Name = Name(k) });
            foreach (JToken c in w["clans"]) objects.RegisterObject(new Clan { StringId = (string)c["id"], Name = Name(c), Kingdom = Get<Kingdom>(c["kingdom"]), Tier = (int?)c["tier"] ?? 1, IsBandit = (bool?)c["bandit"] ?? false });
            foreach (JToken k in w["kingdoms"]) Get<Kingdom>(k["id"]).RulingClan = Get<Clan>(k["rulingClan"]);
            foreach (JToken h in w["heroes"])
            {
                var hero = objects.RegisterObject(new Hero { StringId = (string)h["id"], Name = Name(h), Clan = Get<Clan>(h["clan"]), Gold = (int?)h["gold"] ?? 0, IsMerchant = (bool?)h["merchant"] ?? false });
                hero.CharacterObject = objects.RegisterObject(new CharacterObject { StringId = hero.StringId, Name = hero.Name, Culture = Get<CultureObject>(h["culture"]), Tier = 6, IsMounted = true, Occupation = hero.IsMerchant ? Occupation.Merchant : Occupation.Lord });
                hero.CharacterObject.HeroObject = hero;
                if ((bool?)h["companion"] == true) hero.Clan.Companions.Add(hero);
            }
            foreach (JToken c in w["clans"]) Get<Clan>(c["id"]).Leader = Get<Hero>(c["leader"]);
            foreach (JToken s in w["settlements"])
            {
                var settlement = objects.RegisterObject(new Settlement { StringId = (string)s["id"], Name = Name(s), Position = new CampaignVec2(new Vec2((float)s["x"], (float)s["y"])),
                    OwnerClan = Get<Clan>(s["owner"]), Culture = Get<CultureObject>(s["culture"]), HasPort = (bool?)s["port"] ?? false });
                if ((string)s["type"] == "town")
                {
                    var town = new Town { Settlement = settlement, Gold = (int)s["gold"], Prosperity = (float)s["prosperity"], FoodStocks = (float)s["food"] };
                    settlement.Town = town;
                    town.GarrisonParty = new MobileParty(settlement.StringId + "_garrison", new TextObject(settlement.Name + "守军")) { ActualClan = settlement.OwnerClan, HomeSettlement = settlement, Position = settlement.Position };
                    town.GarrisonParty.CurrentSettlement = settlement;
                    foreach (JToken g in s["garrison"] ?? new JArray()) town.GarrisonParty.MemberRoster.AddToCounts(Get<CharacterObject>(g[0]), (int)g[1]);
                    int n = 0;
                    foreach (JToken x in s["workshops"] ?? new JArray()) town.Workshops.Add(new Workshop(settlement, settlement.StringId + "_workshop_" + n++) { WorkshopType = Get<WorkshopType>(x[0]), Owner = Get<Hero>(x[1]) });
                }
                else settlement.Village = new Village { Settlement = settlement, Gold = (int?)s["gold"] ?? 0, VillageType = Get<VillageType>(s["villageType"]) };
                foreach (var m in (JObject)s["market"] ?? new JObject()) settlement.ItemRoster.AddToCounts(Get<ItemObject>(m.Key), (int)m.Value);
                foreach (JToken h in s["notables"] ?? new JArray()) { Hero notable = Get<Hero>(h); settlement.Notables.Add(notable); notable.StayingInSettlement = settlement; }
            }
            foreach (JToken s in w["settlements"].Where(s => s["bound"] != null)) Get<Settlement>(s["id"]).Village.Bound = Get<Settlement>(s["bound"]);
            foreach (JToken h in w["heroes"].Where(h => h["settlement"] != null)) Get<Hero>(h["id"]).StayingInSettlement = Get<Settlement>(h["settlement"]);
            Hero.Relations.Clear();
            foreach (JToken r in w["relations"] ?? new JArray()) Hero.Relations[Tuple.Create((string)r[0], (string)r[1])] = (int)r[2];
            foreach (JToken war in w["wars"] ?? new JArray()) FactionManager.DeclareWar(Get<Kingdom>(war[0]), Get<Kingdom>(war[1]));
            JToken player = w["player"];
            MainHero = Get<Hero>(player["hero"]); PlayerClan = MainHero.Clan;
            Settlement start = Get<Settlement>(player["settlement"]);
            var main = new MobileParty("player_party", MainHero.Name) { Owner = MainHero, ActualClan = PlayerClan, Position = start.Position };
            MobileParty.MainParty = main; main.MemberRoster.AddToCounts(MainHero.CharacterObject, 1, true); main.ChangePartyLeader(MainHero);
            foreach (JToken t in player["troops"] ?? new JArray()) main.MemberRoster.AddToCounts(Get<CharacterObject>(t[0]), (int)t[1]);
            foreach (JToken c in player["companions"] ?? new JArray()) { Hero companion = Get<Hero>(c); main.MemberRoster.AddToCounts(companion.CharacterObject, 1); companion.PartyBelongedTo = main; }
            foreach (var m in (JObject)player["items"] ?? new JObject()) main.ItemRoster.AddToCounts(Get<ItemObject>(m.Key), (int)m.Value);
            main.CurrentSettlement = start;
        }
    }
}

namespace TaleWorlds.Core
{
    public abstract class GameType { }
    public sealed partial class Game { public GameType GameType { get; set; } }
}

namespace TaleWorlds.MountAndBlade
{
    public abstract class MBSubModuleBase
    {
        protected internal virtual void OnSubModuleLoad() { }
        protected internal virtual void OnSubModuleUnloaded() { }
        protected internal virtual void OnBeforeInitialModuleScreenSetAsRoot() { }
        protected internal virtual void OnGameStart(Game game, CampaignSystem.IGameStarter gameStarterObject) { }
        protected internal virtual void OnApplicationTick(float dt) { }
        public virtual void OnGameEnd(Game game) { }
    }

    /// <summary>Loads modules the way the game does: SubModule.xml, then the DLLs it names from bin/Win64_Shipping_Client,
    /// then the named MBSubModuleBase classes, whose lifecycle methods it calls.</summary>
    public static class Module
    {
        public static readonly List<MBSubModuleBase> SubModules = new List<MBSubModuleBase>();

        public static void LoadModule(string moduleFolder)
        {
            var xml = new XmlDocument(); xml.Load(Path.Combine(moduleFolder, "SubModule.xml"));
            WidgetPrefab.ModuleFolders.Add(moduleFolder);
            foreach (XmlElement sub in xml.SelectNodes("/Module/SubModules/SubModule"))
            {
                // Of each SubModule entry, only DLLName and SubModuleClassType are read. The game
                // also honours other SubModule.xml data, such as tags and dependencies, none of
                // which are checked here.
                Assembly assembly = Assembly.LoadFrom(Path.Combine(moduleFolder, "bin", "Win64_Shipping_Client", sub["DLLName"].GetAttribute("value")));
                var subModule = (MBSubModuleBase)Activator.CreateInstance(assembly.GetType(sub["SubModuleClassType"].GetAttribute("value"), true));
                SubModules.Add(subModule);
                subModule.OnSubModuleLoad();
            }
        }

        public static void OnAllModulesLoaded() { foreach (MBSubModuleBase m in SubModules) m.OnBeforeInitialModuleScreenSetAsRoot(); }

        /// <summary>Starts a new campaign, or loads one from a save file, with every module's behaviours.</summary>
        public static CampaignSystem.Campaign StartCampaign(string worldFile, string saveFile = null)
        {
            if (CampaignSystem.Campaign.Current != null) EndGame();
            var campaign = CampaignSystem.Campaign.Create(worldFile);
            foreach (MBSubModuleBase m in SubModules) m.OnGameStart(Game.Current, campaign.Starter);
            campaign.Launch(saveFile == null ? null : CampaignSystem.SaveGame.Load(campaign, saveFile));
            return campaign;
        }

        /// <summary>One frame: the modules' application tick, then the screens.</summary>
        public static void Tick(float dt) { foreach (MBSubModuleBase m in SubModules) m.OnApplicationTick(dt); ScreenManager.Tick(dt); }

        public static void EndGame() { Game game = Game.Current; foreach (MBSubModuleBase m in SubModules) m.OnGameEnd(game); CampaignSystem.Campaign.End(); }

        public static void Unload() { foreach (MBSubModuleBase m in SubModules) m.OnSubModuleUnloaded(); SubModules.Clear(); WidgetPrefab.ModuleFolders.Clear(); }
    }
}
