/*
 * Checks how the mod hooks into the game and its tools: module start (Harmony patches, menu
 * entries, the MCM registration, the kingdom button), saving and loading the trade state, the
 * in-game management menu and MCM settings, and buttons on other game screens. Save writes through
 * the "save" command and returns the file. Several tests then rewrite its "behaviours" object as
 * JSON to build other save layouts and load the result back.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using MCM.Abstractions.Base.Global;
using Newtonsoft.Json.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using Xunit;

namespace CityTradeNetwork.Tests
{
    /// <summary>Module start, save and load, the settings menus and the game-screen buttons.</summary>
    public class IntegrationTests : Game
    {
        private static string Save(string name) { string file = Path.Combine(Home, name + ".json"); Run("save " + file); return file; }

        /// <summary>Buys the starting town's depot from the dashboard, takes the steps on its caravans tab and closes it.</summary>
        private static void WithOwnDepot(params string[] steps)
        {
            // The first four steps buy the depot, clicking the overview tool twice to confirm; the
            // fifth opens the caravans tab, then the caller's steps run and the dashboard closes.
            foreach (string step in new[] { "choose ctn_open", "click Tabs.0.Execute", "click Tools.0.Execute", "click Tools.0.Execute", "click Tabs.1.Execute" }.Concat(steps).Append("click ExecuteClose")) Run(step);
        }

        [Fact]
        public void ModuleStartRegistersAdaptersAndPlayerProtection()
        {
            Assert.True(Trade.SessionReady);
            Assert.Contains("CityTradeNetwork.v1", Harmony.GetPatchInfo(AccessTools.Method(typeof(TroopRoster), "AddToCounts")).Owners);
            Assert.Contains("ctn_open", Run("menu"));
            Assert.NotNull(GlobalSettingsRegistry.Find("CityTradeNetwork.Management.v1"));
            Assert.Contains("ExecuteNationalTrade", Run("kingdom"));
            // The roster patch belongs to the mod's main Harmony id and the wage patch to a
            // separate player-protection id.
            Assert.Contains("CityTradeNetwork.playerProtection", Harmony.GetPatchInfo(AccessTools.Method(typeof(DefaultPartyWageModel), "GetTotalWage")).Owners);
        }

        [Fact]
        public void SavedCharterWithItsQuestComesBackWhole()
        {
            // Tools.3 plus accept gives the player a trip to lead; the wait gets it onto the map
            // before saving.
            WithOwnDepot("click Tools.3.Execute", "accept");
            Run("wait 3");
            Shipment trip = Trade.State.Shipments.Single();
            string parties = Run("parties"), where = Run("where"), file = Save("charter");
            Run("load " + file);
            // Party list and position must match across the load, and the quest, its giver,
            // journal text and map tracking must come back tied to the same trip id.
            Assert.Equal(parties, Run("parties"));
            Assert.Equal(where, Run("where"));
            Assert.True(Trade.State.Shipments.Single().PlayerLed);
            TradeQuest quest = Campaign.Current.QuestManager.Quests.OfType<TradeQuest>().Single();
            Assert.Equal(trip.Id, quest.ShipmentId);
            Assert.Equal("merchant_town_dawn", quest.QuestGiver.StringId);
            Assert.StartsWith("从 晨曦城 出发", quest.JournalEntries.Single().LogText.ToString());
            Assert.Contains(Campaign.Current.VisualTrackerManager.TrackedObjects, o => o is MobileParty p && p.StringId == trip.PartyId);
            Assert.Contains("ctn_trade_order", Run("goto town_harbor"));
        }

        [Fact]
        public void LargeStateIsSavedInChunksWithoutSplittingACharacterAndMissingChunkStopsTheLoad()
        {
            string note = string.Concat(Enumerable.Repeat("😀", 200000));
            Trade.State.Ledger.Add(new LedgerEntry { Kind = "备注", Note = note });
            // Shift the text by one where needed, so that the first part would end between the two halves of an emoji.
            while (!char.IsHighSurrogate(TradeState.Serialize(Trade.State)[256 * 1024 - 1])) Trade.State.Ledger[0].Kind += "x";
            // The note is 200,000 emoji of two UTF-16 chars each; the loop pads the first entry's
            // Kind until the serialized char at 256 × 1024 − 1 is a high surrogate, so a cut at
            // 262,144 chars would split a pair.
            string whole = TradeState.Serialize(Trade.State), file = Save("large");
            JObject saved = JObject.Parse(File.ReadAllText(file));
            Run("load " + file);
            Assert.Equal(note, Trade.State.Ledger.Single(e => e.Kind == "备注").Note);
            // A save holding the state whole, without the part header, still loads; a missing part stops the load.
            saved["behaviours"] = new JObject { ["ctn_state_v1"] = whole };
            // Only the base key holding the whole state stands for a save without chunk headers.
            File.WriteAllText(file, saved.ToString());
            Run("load " + file);
            Assert.Equal(note, Trade.State.Ledger.Single(e => e.Kind == "备注").Note);
            Save("large");
            saved = JObject.Parse(File.ReadAllText(file));
            ((JObject)saved["behaviours"]).Remove("ctn_state_v1_1");
            // With key ctn_state_v1_1 gone, the load reports the missing chunk index and stops.
            File.WriteAllText(file, saved.ToString());
            Assert.Contains("贸易存档分块缺失：1", Run("load " + file));
        }

        [Fact]
        public void SaveWithSeparateTownBooksLoadsMergedWithTheirFleetAndGrants()
        {
            // A save from before the city books kept a private book beside the public one, holding a mounted caravan and grants.
            TradeState old = TradeState.Deserialize(TradeState.Serialize(Trade.State));
            old.CityModel = 0;
            // CityModel 0 plus a separate private:town_dawn depot form the older layout; the load
            // must merge it into the one town_dawn depot, keeping the fleet, the 500 grant and the
            // 300 float.
            old.Depots.Add(new Depot { Id = "private:town_dawn", TownId = "town_dawn", Purchased = true, Fleet = { new MountedCaravan { PartyId = "caravan_1_town_dawn", Upgraded = true } },
                CapitalGrants = { new CapitalGrant { Day = 0, Amount = 500 } }, ContractFloats = { new CapitalGrant { Day = 0, Amount = 300 } } });
            string file = Save("books");
            JObject saved = JObject.Parse(File.ReadAllText(file));
            saved["behaviours"] = new JObject { ["ctn_state_v1"] = TradeState.Serialize(old) };
            File.WriteAllText(file, saved.ToString());
            Run("load " + file);
            Depot dawn = Trade.State.Depots.Single(d => d.TownId == "town_dawn");
            Assert.Equal("caravan_1_town_dawn", dawn.Fleet.Single().PartyId);
            Assert.Contains(dawn.CapitalGrants, g => g.Amount == 500);
            Assert.Contains(dawn.ContractFloats, g => g.Amount == 300);
        }

        [Fact]
        public void ManagementMenuEditsAnOptionAndRestoresDefaults()
        {
            // Item 15 takes the export fraction as a whole percent: typing 30 stores 0.3 and
            // writes it to the user store file; item 29 puts the default 0.5 back.
            Run("choose ctn_settings"); Run("pick 15");
            Assert.Contains("工坊产出收货比例：30%", Run("type 30"));
            Assert.Equal(0.3, Trade.Config.ExportFraction, 3);
            Assert.Contains("\"ExportFraction\": 0.3", File.ReadAllText(ModConfiguration.Store.UserPath));
            Run("pick 29");
            Assert.Contains("工坊产出收货比例：50%", Run("accept"));
            Assert.Equal(0.5, Trade.Config.ExportFraction, 3);
        }

        [Fact]
        public void ManagementRejectsOutOfRangeValueAndStatusPageExportsAndRecalls()
        {
            Run("choose ctn_settings"); Run("pick 15");
            // 101 is outside 0–100 and is refused, leaving 0.5 in place.
            Assert.Contains("请输入 0 到 100 之间的整数", Run("type 101"));
            Assert.Equal(0.5, Trade.Config.ExportFraction, 3);
            Run("accept"); Run("decline"); Run("decline");
            WithOwnDepot("click Tools.0.Execute", "click Rows.1.ExecutePrimary", "accept");
            Shipment caravan = Trade.State.Shipments.Single(s => s.PlayerOwned && !s.PlayerLed);
            Run("choose ctn_settings"); Run("pick 28");
            // The export's path is taken from the menu text, and its Trips array must hold the
            // caravan's trip under the same id.
            string export = Regex.Match(Run("pick 0"), @"\S+management-\S+\.json").Value;
            Assert.Equal(caravan.Id, (string)JObject.Parse(File.ReadAllText(export))["Trips"].Single(t => (bool)t["PlayerLed"] == false && (string)t["DepotId"] == "city:town_dawn")["Id"]);
            Run("accept"); Run("pick 1");
            // The recall item sends the caravan home and turns the depot's auto-dispatch off.
            Assert.True(caravan.Returning);
            Assert.False(Trade.State.FindDepot("city:town_dawn").AutoDispatch);
        }

        [Fact]
        public void McmMenuSaveWritesTheStoreAndTheCampaignTakesTheValues()
        {
            Run("mcm set ExportFraction 30"); Run("mcm set NationalEscortTolerancePercent 4");
            // mcm set alone changes nothing; save applies the values, and a tolerance of 4 arrives
            // as 40 in both the config and the store.
            Assert.Equal(0.5, Trade.Config.ExportFraction, 3);
            Run("mcm save");
            Assert.Equal(0.3, Trade.Config.ExportFraction, 3);
            Assert.Equal(40, Trade.Config.NationalEscortTolerancePercent);
            Assert.Contains("\"NationalEscortTolerancePercent\": 40", File.ReadAllText(ModConfiguration.Store.UserPath));
            Run("choose ctn_settings"); Run("pick 15"); Run("type 20");
            // An edit made in the in-game menu shows up in the MCM values as the percent 20.
            Assert.Contains("ExportFraction=20", Run("mcm"));
        }

        [Fact]
        public void WorkshopAndKingdomButtonsOpenTheDashboard()
        {
            Run("workshop town_dawn");
            foreach (var button in new[] { ("ExecuteCityTrade", "商路与商队"), ("ExecuteCityStock", "库存与订单"), ("ExecuteCityLedger", "季度账本") })
            {
                // Each workshop button opens the dashboard on its own tab, both enabled and
                // selected; the regex reads that tab's label.
                Assert.Equal(button.Item2, Regex.Match(Run("click " + button.Item1), @"Label = (\S+)\s+Enabled = True\s+Selected = True").Groups[1].Value);
                Run("click ExecuteClose");
            }
            Run("close");
            Run("kingdom");
            Assert.Contains("Title = 晨曦王国 · 贸易与物流", Run("click ExecuteNationalTrade"));
        }
    }
}
