// Stand-in for the game's API: saving and loading a campaign whole (the game's save system and its data store).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;
using TaleWorlds.SaveSystem;

namespace TaleWorlds.CampaignSystem
{
    /// <summary>Behaviour data by key, written to and read from a save file.</summary>
    public sealed class DataStore : IDataStore
    {
        public readonly Dictionary<string, JToken> Values;
        public bool IsSaving { get; }
        public bool IsLoading { get { return !IsSaving; } }
        public DataStore(bool saving, Dictionary<string, JToken> values = null) { IsSaving = saving; Values = values ?? new Dictionary<string, JToken>(); }
        public bool SyncData<T>(string key, ref T data)
        {
            if (IsSaving) { Values[key] = data == null ? JValue.CreateNull() : JToken.FromObject(data); return true; }
            if (!Values.TryGetValue(key, out JToken value)) return false;
            data = value.ToObject<T>(); return true;
        }
    }

    /// <summary>Saves a campaign whole to one JSON file: the clock, the world's changing state (factions, heroes, settlements with
    /// their markets, every party with its rosters and orders), wars, map trackers, the ongoing quests of the types that a
    /// SaveableTypeDefiner registers (their [SaveableField] fields and journal), and the behaviours' data. Loading puts that
    /// state onto a freshly built world and hands back the behaviours' data.</summary>
    public static class SaveGame
    {
        /// <summary>
        /// Only the properties named here and in PartyState are saved and restored, so any other
        /// change to a hero or party is lost on load, whereas the game's save system stores the
        /// whole object graph of fields and properties marked as saveable.
        /// </summary>
        private static readonly string[] HeroState = { "Gold", "IsAlive", "IsPrisoner", "PartyBelongedTo", "StayingInSettlement" };
        private static readonly string[] PartyState = { "Name", "Owner", "ActualClan", "HomeSettlement", "LeaderHero", "Position", "CurrentSettlement", "TargetSettlement",
            "TargetParty", "DefaultBehavior", "DesiredAiNavigationType", "IsTargetingPort", "IsUsedByQuest", "PartyTradeGold" };

        public static void Save(Campaign campaign, string path)
        {
            var store = new DataStore(true);
            foreach (CampaignBehaviorBase b in campaign.CampaignBehaviors) b.SyncData(store);
            HashSet<Type> saveable = SaveableTypes();
            var file = new JObject
            {
                ["hours"] = campaign.ElapsedHours, ["caravans"] = CaravanPartyComponent._next,
                ["wars"] = new JArray(FactionManager.Wars.Select(w => new JArray(w.Item1, w.Item2))),
                ["kingdoms"] = Each(Kingdom.All, k => State(k, "IsEliminated")), ["clans"] = Each(Clan.All, c => State(c, "Kingdom")),
                ["heroes"] = Each(MBObjectManager.Instance.GetObjectTypeList<Hero>(), h => State(h, HeroState)),
                ["settlements"] = Each(Settlement.All, s => new JObject { ["owner"] = Write(s.OwnerClan), ["market"] = Items(s.ItemRoster),
                    ["component"] = State(s.SettlementComponent, s.IsTown ? new[] { "Gold", "Prosperity", "FoodStocks" } : new[] { "Gold" }) }),
                ["parties"] = new JArray(MobileParty.All.Select(p => new JObject { ["id"] = p.StringId, ["kind"] = p == MobileParty.MainParty ? "player" : p.IsCaravan ? "caravan" : "other",
                    ["home"] = Write((p.PartyComponent as CaravanPartyComponent)?.HomeSettlement), ["state"] = State(p, PartyState), ["ai"] = p.Ai.DoNotMakeNewDecisions,
                    ["members"] = Troops(p.MemberRoster), ["prisoners"] = Troops(p.PrisonRoster), ["items"] = Items(p.ItemRoster) })),
                ["trackers"] = new JArray(campaign.VisualTrackerManager.TrackedObjects.OfType<MBObjectBase>().Select(Write)),
                ["quests"] = new JArray(campaign.QuestManager.Quests.Where(q => q.IsOngoing && saveable.Contains(q.GetType())).Select(q => new JObject { ["type"] = q.GetType().FullName,
                    ["id"] = q.StringId, ["giver"] = Write(q.QuestGiver), ["due"] = q.QuestDueTime.ToHours, ["tracked"] = new JArray(q.TrackedObjects.OfType<MBObjectBase>().Select(Write)),
                    ["journal"] = new JArray(q.JournalEntries.Select(l => new JArray(l.LogTime.ToHours, l.LogText.ToString()))),
                    ["fields"] = new JObject(SaveableFields(q.GetType()).Select(f => new JProperty(f.Name, Write(f.GetValue(q))))) })),
                ["behaviours"] = JObject.FromObject(store.Values)
            };
            File.WriteAllText(path, file.ToString(Formatting.Indented));
        }

        /// <summary>Puts the saved state onto the campaign's freshly built world; the campaign is launched with the returned store.</summary>
        public static IDataStore Load(Campaign campaign, string path)
        {
            JObject file = JObject.Parse(File.ReadAllText(path));
            campaign.ElapsedHours = (double)file["hours"];
            CaravanPartyComponent._next = (int)file["caravans"];
            FactionManager.Wars.Clear();
            foreach (JToken w in file["wars"]) FactionManager.Wars.Add(Tuple.Create((string)w[0], (string)w[1]));
            var parties = file["parties"].ToDictionary(p => (string)p["id"]);
            foreach (MobileParty p in MobileParty.All.Where(p => !parties.ContainsKey(p.StringId)).ToList()) p.Remove();
            foreach (JToken p in parties.Values)
            {
                MobileParty party = MBObjectManager.Instance.GetObject<MobileParty>((string)p["id"])
                    ?? new MobileParty((string)p["id"], null, (string)p["kind"] == "caravan" ? new CaravanPartyComponent { HomeSettlement = (Settlement)Read(p["home"], typeof(Settlement)) } : null);
                if ((string)p["kind"] == "player") MobileParty.MainParty = party;
            }
            foreach (JToken p in parties.Values)
            {
                MobileParty party = MBObjectManager.Instance.GetObject<MobileParty>((string)p["id"]);
                SetState(party, p["state"]); party.Ai.SetDoNotMakeNewDecisions((bool)p["ai"]);
                Troops(party.MemberRoster, p["members"]); Troops(party.PrisonRoster, p["prisoners"]); Items(party.ItemRoster, p["items"]);
            }
            foreach (Kingdom k in Kingdom.All) SetState(k, file["kingdoms"][k.StringId]);
            foreach (Clan c in Clan.All) SetState(c, file["clans"][c.StringId]);
            foreach (Hero h in MBObjectManager.Instance.GetObjectTypeList<Hero>()) SetState(h, file["heroes"][h.StringId]);
            foreach (Settlement s in Settlement.All)
            {
                JToken saved = file["settlements"][s.StringId];
                s.OwnerClan = (Clan)Read(saved["owner"], typeof(Clan)); SetState(s.SettlementComponent, saved["component"]); Items(s.ItemRoster, saved["market"]);
            }
            // Saved trackers are added to whatever trackers the freshly built world already has
            // and are not cleared first, so a tracker that was saved and is also registered on
            // build may be registered twice.
            foreach (JToken t in file["trackers"]) campaign.VisualTrackerManager.RegisterObject(Read(t, typeof(object)));
            Dictionary<string, Type> types = SaveableTypes().ToDictionary(t => t.FullName);
            foreach (JToken q in file["quests"])
            {
                Type type = types[(string)q["type"]];
#pragma warning disable SYSLIB0050
                var quest = (QuestBase)FormatterServices.GetUninitializedObject(type);
#pragma warning restore SYSLIB0050
                quest.Restore((string)q["id"], (Hero)Read(q["giver"], typeof(Hero)), CampaignTime.Hours((double)q["due"]),
                    q["journal"].Select(l => new JournalLog(CampaignTime.Hours((double)l[0]), new TextObject((string)l[1]))).ToList(), q["tracked"].Select(t => Read(t, typeof(object))).ToList());
                foreach (FieldInfo f in SaveableFields(type)) f.SetValue(quest, Read(q["fields"][f.Name], f.FieldType));
                campaign.QuestManager.Quests.Add(quest);
            }
            return new DataStore(false, file["behaviours"].ToObject<Dictionary<string, JToken>>());
        }

        /// <summary>The classes registered by the SaveableTypeDefiners of the loaded assemblies.</summary>
        private static HashSet<Type> SaveableTypes()
        {
            var types = new HashSet<Type>();
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
            {
                Type[] all;
                try { all = assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { all = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type t in all.Where(t => t.IsSubclassOf(typeof(SaveableTypeDefiner)) && !t.IsAbstract))
                { var definer = (SaveableTypeDefiner)Activator.CreateInstance(t, true); definer.Define(); types.UnionWith(definer.ClassTypes.Keys); }
            }
            return types;
        }

        private static IEnumerable<FieldInfo> SaveableFields(Type type)
        {
            for (Type t = type; t != typeof(QuestBase); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(f => f.IsDefined(typeof(SaveableFieldAttribute), false))) yield return f;
        }

        /// <summary>A value as JSON: world objects as [type, id], texts as strings, map points as [x, y, on land].</summary>
        private static JToken Write(object value)
        {
            switch (value)
            {
                case null: return JValue.CreateNull();
                case MBObjectBase o: return new JArray(o.GetType().Name, o.StringId);
                case TextObject t: return t.ToString();
                case CampaignVec2 p: return new JArray(p.Vec.x, p.Vec.y, p.IsOnLand);
                default: return JToken.FromObject(value);
            }
        }

        private static object Read(JToken value, Type type)
        {
            if (value.Type == JTokenType.Null) return null;
            if (type == typeof(TextObject)) return new TextObject((string)value);
            if (type == typeof(CampaignVec2)) return new CampaignVec2(new Vec2((float)value[0], (float)value[1]), (bool)value[2]);
            if (type == typeof(object) || typeof(MBObjectBase).IsAssignableFrom(type))
                return MBObjectManager.Instance.GetObjectTypeList<MBObjectBase>().FirstOrDefault(o => o.GetType().Name == (string)value[0] && o.StringId == (string)value[1]);
            return value.ToObject(type);
        }

        /// <summary>Named properties read and, on load, written back through their (also non-public) setters.</summary>
        private static JObject State(object o, params string[] names) { return new JObject(names.Select(n => new JProperty(n, Write(o.GetType().GetProperty(n).GetValue(o))))); }
        private static void SetState(object o, JToken state) { foreach (JProperty p in ((JObject)state).Properties()) { PropertyInfo info = o.GetType().GetProperty(p.Name); info.SetValue(o, Read(p.Value, info.PropertyType)); } }
        private static JObject Each<T>(IEnumerable<T> all, Func<T, JToken> state) where T : MBObjectBase { return new JObject(all.Select(o => new JProperty(o.StringId, state(o)))); }

        private static JArray Troops(TroopRoster roster) { return new JArray(roster.GetTroopRoster().Select(e => new JArray(e.Character.StringId, e.Number, e.WoundedNumber, e.Xp))); }
        private static void Troops(TroopRoster roster, JToken saved)
        { roster.Clear(); foreach (JToken e in saved) roster.AddToCounts(MBObjectManager.Instance.GetObject<CharacterObject>((string)e[0]), (int)e[1], false, (int)e[2], (int)e[3]); }
        private static JArray Items(ItemRoster roster) { return new JArray(roster.Select(e => new JArray(e.EquipmentElement.Item.StringId, e.Amount))); }
        private static void Items(ItemRoster roster, JToken saved) { roster.Clear(); foreach (JToken e in saved) roster.AddToCounts(MBObjectManager.Instance.GetObject<ItemObject>((string)e[0]), (int)e[1]); }
    }
}
