using System;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;
using Xunit;

namespace CityTradeNetwork.Tests
{
    /// <summary>Player city escorts: signing, stops, hand-over, accidents, charter commands and defence, guard loans.</summary>
    public class CityEscortTests : Game
    {
        private static Shipment Trip { get { return Trade.State.Shipments.FirstOrDefault(s => s.PlayerLed); } }
        private static MobileParty Convoy { get { return MobileParty.All.First(p => p.StringId == Trip.PartyId); } }

        /// <summary>Signs the supply escort (tool 3) or the profit escort (tool 4) on the starting town's dashboard.</summary>
        private static string Sign(int tool = 3)
        {
            Run("choose ctn_open"); Run("click Tools." + tool + ".Execute"); Run("accept");
            string screen = Run("screen"); Run("click ExecuteClose"); return screen;
        }

        private static void WaitFor(Func<bool> done) { for (int h = 0; h < 48 && !done(); h++) Run("wait 1"); }

        /// <summary>Goes to the trip's next stop, waits for the convoy and trades there, leaving with what was traded.</summary>
        private static string Serve()
        {
            string town = Trade.NextStop(Trip);
            Run("goto " + town); WaitFor(() => Convoy.CurrentSettlement?.StringId == town);
            string receipt = Run("choose ctn_trade_order");
            if (receipt.Contains("按实际成交离站")) Run("accept");
            Run("accept"); return receipt;
        }

        [Fact]
        public void SupplyEscortIsSignedFromTheDashboard()
        {
            Run("days 3"); Run("choose ctn_open");
            Assert.Contains("Label = 接受保供采购护送", Run("screen"));
            Assert.Contains("受托统领商队 · 无押金", Run("click Tools.3.Execute"));
            Run("accept");
            Assert.Contains("已接单；下一站：望海港", Run("screen"));
            Assert.Equal("保供采购", Trip.CityEscort.Type);
            Assert.Equal(1000, Trip.CityEscort.ReservedCash);
            Assert.Equal("follow", Trip.Charter.Command);
        }

        [Fact]
        public void EscortsAreRefusedWithoutBudgetOrStock()
        {
            Assert.Contains("保供预算不足", Sign(3));
            Assert.Null(Trip);
            Run("days 5");
            Assert.Contains("操作未完成", Sign(4));
            Assert.Null(Trip);
            // Stock worth selling along the route lets the profit escort be signed.
            Depot depot = Trade.State.FindDepot("city:town_dawn");
            Inventory.Put(depot.Stock, new Stock { ItemId = "velvet", Quantity = 40, Basis = 8000, Source = "工坊" });
            Inventory.Put(depot.Stock, new Stock { ItemId = "jewelry", Quantity = 20, Basis = 6000, Source = "工坊" });
            Assert.Contains("已签约：盈利贸易", Sign(4));
            Assert.Equal("盈利贸易", Trip.CityEscort.Type);
            Assert.NotEmpty(Trip.Cargo);
        }

        [Fact]
        public void StopIsTradedWhenBothAreInTownAndLeftWithActualTrades()
        {
            Run("days 3"); Sign();
            Run("goto town_harbor");
            Assert.Contains("商队尚未实际进入本站", Run("choose ctn_trade_order"));
            Run("accept");
            WaitFor(() => Convoy.CurrentSettlement?.StringId == "town_harbor");
            Run("choose ctn_open");
            Run("click Tools.4.Execute"); Run("accept");
            Assert.Contains("请先执行本站交货与采购", Run("screen"));
            Run("click ExecuteClose");
            Assert.Contains("部分成交 · 确认离站", Run("choose ctn_trade_order"));
            Assert.Contains("站点 1/4", Run("accept"));
            Assert.Contains("town_harbor", Trip.CityEscort.CompletedStops);
            Assert.Equal("town_frost", Trade.NextStop(Trip));
            Assert.NotEmpty(Trip.Cargo);
        }

        [Fact]
        public void FullRunIsSettledOnReturnAndRaisesReputation()
        {
            Run("days 3"); Sign();
            for (int i = 0; i < 6 && !Trip.Returning; i++) Serve();
            string receipt = Serve();
            Assert.Contains("护送交接已完成", receipt);
            Assert.Equal("success", Trip.CityEscort.Result);
            Assert.True(Trip.Closed);
            Assert.Equal(Trip.CityEscort.TotalDue, Trip.CityEscort.Paid);
            Assert.True(Trip.CityEscort.Paid >= 1000);
            Assert.Contains("8/100", Run("choose ctn_city_reputation"));
        }

        [Fact]
        public void EarlyReturnPaysServedStopsAndCutsReputation()
        {
            Run("days 3"); Sign(); Serve();
            Run("choose ctn_open"); Run("click Tools.8.Execute"); Run("accept"); Run("click ExecuteClose");
            Assert.Equal("town_dawn", Trade.NextStop(Trip));
            Serve();
            Assert.Equal("early", Trip.CityEscort.Result);
            Assert.Equal(250, Trip.CityEscort.Paid);
            Assert.Equal(-6, Trip.CityEscort.ReputationChange);
            Assert.Contains("0/100", Run("choose ctn_city_reputation"));
        }

        [Fact]
        public void DestroyedConvoyIsReportedAtTheHandoverTown()
        {
            Run("days 3"); Sign(); Run("goto town_harbor");
            WaitFor(() => Convoy.CurrentSettlement?.StringId == "town_harbor");
            Run("attack " + Trip.PartyId + " 80");
            Assert.Contains("商队覆灭，已进入事故待交接", Run("wait 1"));
            Assert.Equal("town_dawn", Trip.CityEscort.HandoverTownId);
            Assert.Empty(Trip.Cargo);
            Run("choose ctn_open");
            Assert.Contains("请前往标记的事故交接城市", Run("screen"));
            Run("click ExecuteClose");
            Run("goto town_dawn");
            Assert.Contains("本次到账 100 第纳尔", Run("choose ctn_trade_order"));
            Assert.Equal("reported", Trip.CityEscort.Result);
        }

        [Fact]
        public void UnreportedAccidentGoesOverdue()
        {
            Run("days 3"); Sign();
            Run("attack " + Trip.PartyId + " 80"); Run("wait 1");
            Assert.True(Trip.CityEscort.Accident);
            Assert.Contains("事故逾期未报告", Run("days 11"));
            Assert.Equal("overdue", Trip.CityEscort.Result);
            Assert.Equal(0, Trip.CityEscort.Paid);
        }

        [Fact]
        public void CharterFollowsDialogAndDashboardCommands()
        {
            Run("days 3"); Sign(); Run("leave");
            Assert.Contains("重新护送商队，由你们领路。", Run("talk " + Trip.PartyId));
            Run("say ctn_charter_resume");
            Assert.Equal("escort", Trip.Charter.Command);
            WaitFor(() => MobileParty.MainParty.CurrentSettlement != null);
            Assert.Equal("town_harbor", MobileParty.MainParty.CurrentSettlement.StringId);
            Assert.Equal("town_harbor", Convoy.CurrentSettlement.StringId);
            Run("choose ctn_trade_order"); Run("accept");
            Assert.Contains("继续自动护送", Run("inquiry"));
            Run("decline");
            // The convoy waits in town while the player goes on, then follows the next-stop order.
            Run("choose ctn_open"); Run("click Tools.7.Execute"); Run("click ExecuteClose");
            Assert.Equal("wait", Trip.Charter.Command);
            Run("goto town_frost");
            Assert.Equal("town_harbor", Convoy.CurrentSettlement.StringId);
            Run("choose ctn_open"); Run("click Tools.6.Execute"); Run("click ExecuteClose");
            WaitFor(() => Convoy.CurrentSettlement?.StringId == "town_frost");
            Assert.Equal("town_frost", Convoy.CurrentSettlement?.StringId);
        }

        [Fact]
        public void PlayerDefendsAttackedCharterAndMovesOnAfterTheBattle()
        {
            Run("days 3"); Sign(); Run("leave");
            Run("talk " + Trip.PartyId); Run("say ctn_charter_resume"); Run("wait 3");
            Assert.Contains("ctn_defend_charter", Run("attack " + Trip.PartyId + " 30"));
            Run("choose ctn_defend_charter");
            // The same offer may also have popped up as an inquiry; the queued menu choice goes ahead once it is dismissed.
            if (InformationManager.IsAnyInquiryActive()) Run("decline");
            Assert.Equal(Convoy.Party.MapEvent, MobileParty.MainParty.Party.MapEvent);
            Run("wait 1");
            Assert.Null(MobileParty.MainParty.Party.MapEvent);
            Assert.Equal("(no menu)", Run("menu"));
            Assert.Equal("next", Trip.Charter.Command);
            Assert.Contains("at 望海港", Run("goto town_harbor"));
        }

        [Fact]
        public void CharterCargoIsNotCountedAsFood()
        {
            Run("days 3"); Sign(); Serve();
            int cargoFood = Trip.Cargo.Where(c => c.ItemId == "grain" || c.ItemId == "fish").Sum(c => c.Quantity);
            Assert.True(cargoFood > 0);
            Assert.Equal(Convoy.ItemRoster.TotalFood - cargoFood, Convoy.TotalFoodAtInventory);
        }

        [Fact]
        public void LentGuardsDrawNoWageAndAreReturnedForTheRefund()
        {
            // A contract from an earlier version lent 20 guards for the 800 deposit; its task is already closed.
            var rider = MBObjectManager.Instance.GetObject<CharacterObject>("dawn_rider");
            var roster = MobileParty.MainParty.MemberRoster;
            int wage = MobileParty.MainParty.TotalWage, own = roster.GetTroopCount(rider), deposit = 800;
            TaskEscortContract loan = TaskEscortRules.Begin("dawn_rider", ref deposit);
            Hero.MainHero.ChangeHeroGold(-800); int gold = Hero.MainHero.Gold;
            roster.AddToCounts(rider, 20); loan.ObservedCount = roster.GetTroopCount(rider);
            Trade.State.Shipments.Add(new Shipment { Id = "ctn_old", DepotId = "city:town_dawn", PartyId = "player_party", PlayerLed = true, CityTask = true, Closed = true, TaskEscort = loan });
            Assert.Equal(wage, MobileParty.MainParty.TotalWage);
            roster.AddToCounts(rider, -3);
            Run("choose ctn_open");
            Assert.Contains("暂不可接受：请先归还旧合同借用护卫", Run("screen"));
            Run("click ExecuteClose");
            Depot depot = Trade.State.FindDepot("city:town_dawn"); int cash = depot.Cash;
            Assert.Contains("归还17，损失3", Run("choose ctn_guard_return"));
            Assert.Equal(own, roster.GetTroopCount(rider));
            Assert.Equal(gold + 680, Hero.MainHero.Gold);
            Assert.Equal(cash + 120, depot.Cash);
            Assert.DoesNotContain("ctn_guard_return", Run("menu"));
        }
    }
}
