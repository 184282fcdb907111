// Stand-in for the game's API: saving and loading a campaign (the game's save system and its data store).
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TaleWorlds.CampaignSystem;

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

    public static class SaveGame
    {
        public static void Save(Campaign campaign, string path)
        {
            var store = new DataStore(true);
            foreach (CampaignBehaviorBase b in campaign.CampaignBehaviors) b.SyncData(store);
            var file = new JObject { ["hours"] = campaign.ElapsedHours, ["behaviours"] = JObject.FromObject(store.Values) };
            File.WriteAllText(path, file.ToString(Formatting.Indented));
        }

        public static IDataStore Load(Campaign campaign, string path)
        {
            JObject file = JObject.Parse(File.ReadAllText(path));
            campaign.ElapsedHours = (double)file["hours"];
            return new DataStore(false, file["behaviours"].ToObject<Dictionary<string, JToken>>());
        }
    }
}
