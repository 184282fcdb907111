/*
 * Drives a scripted campaign through Run commands and checks the city trade economy in
 * Trade.State: a depot per town, daily funding and dispatch, workshop intake, caravan trips from
 * purchase to settlement, consumption sampling, quarter snapshots and ledger archiving. Each test
 * moves game time forward with "days" or "wait" before reading the ledger, shipments and depots,
 * so every asserted count depends on how much time has run. The fixed counts of 5 assume a
 * campaign with five towns and one depot each.
 */
using System.IO;
using System.Linq;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.ObjectSystem;
using Xunit;

namespace CityTradeNetwork.Tests
{
    public class CityEconomyTests : Game
    {
        /// <summary>
        /// Counts ledger entries of one kind; a null depot counts them across all depots, otherwise
        /// only entries booked to that depot id.
        /// </summary>
        private static int Entries(string kind, string depot = null) { return Trade.State.Ledger.Count(e => e.Kind == kind && (depot == null || e.DepotId == depot)); }

        [Fact]
        public void SessionStartOpensADepotPerTownAndLoadKeepsThem()
        {
            Assert.Equal(Settlement.All.Count(s => s.IsTown), Trade.State.Depots.Count);
            Assert.All(Trade.State.Depots, d => Assert.NotEmpty(d.Route));
            Run("days 1");
            // The sequence is read after a day of activity, so the load is checked to restore the
            // counter rather than start it over.
            long sequence = Trade.State.Sequence;
            string save = Path.Combine(Path.GetTempPath(), "ctn-economy.sav");
            Run("save " + save);
            Run("load " + save);
            Assert.Equal(5, Trade.State.Depots.Count);
            Assert.Equal(sequence, Trade.State.Sequence);
            Assert.Contains("restored=True", Run("log 3"));
        }

        [Fact]
        public void FirstDayFundsDepotsFromTreasuriesRecruitsAndDispatches()
        {
            int treasury = Settlement.Find("town_harbor").Town.Gold;
            Run("days 1");
            // One funding entry and one founding-cost entry per depot, five of each; the harbor
            // treasury falling shows the funding comes out of town gold.
            Assert.Equal(5, Entries("城市初始运营金"));
            Assert.Equal(5, Entries("建队费用"));
            Assert.True(Settlement.Find("town_harbor").Town.Gold < treasury);
            Assert.Contains(Trade.State.Shipments, s => s.DepotId == "city:town_harbor" && !s.Closed && s.Cash > 0);
            // The game names a caravan after its owner; the map shows the name the mod gives it.
            Assert.Contains("望海港商队", Run("parties"));
            // Out of the player's sight, with both on the open map, a caravan keeps the hour it was last seen.
            Shipment frost = Trade.State.FindParty("caravan_3_town_frost");
            // LastSeen is read before the player leaves, so the wait can be shown to leave it
            // unchanged.
            double seen = frost.LastSeen;
            Run("leave"); Run("wait 2");
            Assert.Null(MobileParty.All.First(p => p.StringId == frost.PartyId).CurrentSettlement);
            Assert.Equal(seen, frost.LastSeen);
        }

        [Fact]
        public void WorkshopOutputAboveTheTownsNeedGoesIntoTheDepot()
        {
            ItemObject beer = MBObjectManager.Instance.GetObject<ItemObject>("beer");
            // 100 beer on town_dawn's market lifts its stock above the town's need, so two days of
            // workshop output count as surplus.
            Settlement.Find("town_dawn").ItemRoster.AddToCounts(beer, 100);
            Run("days 2");
            // Only the player's brewery has an owner, so all intake is its beer, into the town's depot.
            var intake = Trade.State.Ledger.Where(e => e.Kind == "工坊收货").ToList();
            Assert.NotEmpty(intake);
            // Each intake entry must pair the town_dawn depot with beer; intake from another
            // workshop or of another item fails here.
            Assert.All(intake, e => Assert.Equal(("city:town_dawn", "beer"), (e.DepotId, e.ItemId)));
        }

        [Fact]
        public void AiCaravansBuyOnTheirRoutesSellRelayCargoReturnAndLeaveAgainLoaded()
        {
            Run("days 6");
            // Six days let at least one trip finish its cycle; the first settled trip's own
            // entries must show a purchase, a return to stock and a settlement.
            Shipment trip = Trade.State.Shipments.First(s => s.Status == "已结算");
            var kinds = Trade.State.Ledger.Where(e => e.ShipmentId == trip.Id).Select(e => e.Kind).ToList();
            Assert.Contains("采购", kinds);
            Assert.Contains("返城入库", kinds);
            Assert.Contains("订单结算", kinds);
            Assert.Contains(Trade.State.Ledger, e => e.Kind == "本地供货" && e.DepotId == trip.DepotId);
            // A depot id is "city:" plus its home town id, so a sale booked at a town other than
            // the depot's own shows cargo carried on to another city.
            Assert.Contains(Trade.State.Ledger, e => e.Kind == "销售" && Settlement.Find(e.LocationId).IsTown && e.DepotId != "city:" + e.LocationId);
            Assert.Contains(Trade.State.Ledger, e => e.Kind == "装货" && e.Quantity > 0);
            // A caravan stopped outside its village stop, a little over a map unit from the gate, trades there.
            var atGate = new Shipment { Route = { "village_wheat_farm" }, ArrivalLocationId = "village_wheat_farm" };
            // The village is both on the route and the arrival location, and 1.2 map units from
            // its gate still counts as being at that stop.
            Assert.Equal("village_wheat_farm", TradeCycle.TradingStop(atGate, "town_dawn", null, true, true, 1.2));
        }

        [Fact]
        public void SwitchingTheModOffBringsOpenTripsHomeToSettle()
        {
            Run("days 1");
            int open = Trade.State.Shipments.Count(s => !s.Closed);
            Settings off = Trade.Config.Copy(); off.Enabled = false;
            Trade.ApplyConfiguration(off);
            Run("days 3");
            Assert.All(Trade.State.Shipments, s => Assert.Equal("已结算", s.Status));
            // Each trip open at the switch gets exactly one settlement entry, and no purchase
            // entry exists at all.
            Assert.Equal(open, Entries("订单结算"));
            Assert.Equal(0, Entries("采购"));
        }

        [Fact]
        public void DestroyedCaravanWritesOffItsTripCash()
        {
            Run("days 2");
            Shipment trip = Trade.State.FindParty("caravan_3_town_frost");
            // The cash is read before the attack so the loss entry can be matched to the exact
            // amount written off.
            int cash = trip.Cash;
            Run("attack caravan_3_town_frost 60");
            Run("wait 2");
            Assert.True(trip.Closed);
            Assert.Equal(0, trip.Cash);
            Assert.Contains(Trade.State.Ledger, e => e.ShipmentId == trip.Id && e.Kind == "资金损失" && e.Amount == cash);
            Assert.DoesNotContain("caravan_3_town_frost", Trade.State.FindDepot("city:town_frost").Caravans);
        }

        [Fact]
        public void DailyConsumptionIsObservedAndSupplemented()
        {
            Run("days 1");
            var harbor = Trade.State.CityConsumption.First(c => c.TownId == "town_harbor");
            Assert.True(harbor.Budget > 0);
            Assert.Contains(harbor.Samples, s => s.SupplementBudget > 0 && s.Quantity > 0);
        }

        [Fact]
        public void RefillTargetsCountOnlyTheUseSinceTheSupplementStarted()
        {
            // Two Copy results: only observe gets strength 0, so applying supplement later
            // restores the configured strength.
            Settings observe = Trade.Config.Copy(), supplement = Trade.Config.Copy(); observe.CityConsumptionStrength = 0;
            Trade.ApplyConfiguration(observe);
            Run("days 3");
            // While only observed, the town used up 70 velvet a day; then the supplement starts.
            var dawn = Trade.State.CityConsumption.First(c => c.TownId == "town_dawn");
            // The injected day-2 sample falls in the observe-only days and reuses an existing
            // sample's group; 70 units at 100 each make the 7000 target value.
            dawn.Samples.Add(new CityConsumptionSample { Day = 2, ItemId = "velvet", Group = dawn.Samples[0].Group, Quantity = 70, TargetValue = 7000, UnitPrice = 100 });
            Trade.ApplyConfiguration(supplement);
            Run("days 1");
            Depot depot = Trade.State.FindDepot("city:town_dawn");
            Trade.RefreshNeeds(depot);
            // Had the observed day counted, the target would reach 70; staying below it shows only
            // use since the supplement started is counted.
            Assert.True(depot.Needs.Single(n => n.ItemId == "velvet").Target < 70);
        }

        [Fact]
        public void SeasonEndSnapshotsEveryDepot()
        {
            int quarter = TradeBehavior.Quarter;
            Run("days 21");
            // Twenty-one days cross one quarter boundary; each of the five depots gets a snapshot
            // stamped with the quarter that ended, while LastSnapshotQuarter moves on to the new
            // one.
            Assert.Equal(quarter + 1, TradeBehavior.Quarter);
            Assert.Equal(5, Trade.State.Snapshots.Count(s => s.Quarter == quarter));
            Assert.Equal(quarter + 1, Trade.State.LastSnapshotQuarter);
        }

        [Fact]
        public void LedgerBeyondItsLimitArchivesTheOldestQuarterToCsv()
        {
            int old = TradeBehavior.Quarter - 1;
            // MaxLedgerEntries + 1 entries, all in the previous quarter, put the ledger one over
            // its limit.
            for (int i = 0; i < Trade.Config.MaxLedgerEntries + 1; i++) Trade.State.Ledger.Add(new LedgerEntry { Sequence = i, Quarter = old, DepotId = "city:town_dawn", Kind = "销售" });
            Run("days 1");
            Assert.DoesNotContain(Trade.State.Ledger, e => e.Quarter == old);
            Assert.Equal(old, Trade.State.PrunedThroughQuarter);
            Assert.True(File.Exists(Path.Combine(Log.DirectoryPath, "archive-quarter-" + old + ".csv")));
        }
    }
}
