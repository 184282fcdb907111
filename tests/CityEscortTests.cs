using System;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;
using Xunit;

namespace CityTradeNetwork.Tests
{
    /// <summary>Player city escorts: signing, stops, hand-over, accidents, charter commands and defence, guard loans.</summary>
    public class CityEscortTests : Game
    {
        public CityEscortTests() { NoCityCaravans(); }

        private static Shipment Trip { get { return Trade.State.Shipments.FirstOrDefault(s => s.PlayerLed); } }
        private static MobileParty Convoy { get { return MobileParty.All.First(p => p.StringId == Trip.PartyId); } }
        /// <summary>The trip's planned stops, in order.</summary>
        private static string Stop(int i) { return Trip.PlayerStops[i].TownId; }

        /// <summary>Signs the supply escort (tool 3) or the profit escort (tool 4) on the starting town's dashboard.</summary>
        private static string Sign(int tool = 3)
        {
            Run("choose ctn_open"); Run("click Tools." + tool + ".Execute"); Run("accept");
            string screen = Run("screen"); Run("click ExecuteClose"); return screen;
        }

        /// <summary>Six days on, when the city's plan spreads over several towns, with what weeks of its own trade leave in its depot:
        /// over stocked markets a supply escort needs the fee, a full purchase budget, the trip's running costs and 1000 kept back.</summary>
        private static void Funded() { Run("days 6"); Trade.State.FindDepot("city:town_dawn").Cash += 10000; }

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
            Funded(); Run("choose ctn_open");
            Assert.Contains("Label = 接受保供采购护送", Run("screen"));
            Assert.Contains("受托统领商队 · 无押金", Run("click Tools.3.Execute"));
            Run("accept");
            Assert.Contains("已接单；下一站：" + Settlement.Find(Stop(0)).Name, Run("screen"));
            Assert.Equal("保供采购", Trip.CityEscort.Type);
            Assert.Equal(1000, Trip.CityEscort.ReservedCash);
            Assert.Equal("follow", Trip.Charter.Command);
        }

        [Fact]
        public void EscortsAreRefusedWithoutBudgetOrStock()
        {
            Assert.Contains("保供预算不足", Sign(3));
            Assert.Null(Trip);
            Funded();
            Assert.Contains("操作未完成", Sign(4));
            Assert.Null(Trip);
            // Stock worth selling along the route lets the profit escort be signed.
            Depot depot = Trade.State.FindDepot("city:town_dawn");
            Inventory.Put(depot.Stock, new Stock { ItemId = "velvet", Quantity = 40, Basis = 8000, Source = "工坊" });
            Inventory.Put(depot.Stock, new Stock { ItemId = "jewelry", Quantity = 20, Basis = 6000, Source = "工坊" });
            // 霜堡 has neither gold nor goods left, so it yields no stop on the four-town route.
            Settlement frost = Settlement.Find("town_frost"); frost.Town.ChangeGold(-frost.Town.Gold);
            foreach (var e in frost.ItemRoster.ToList()) frost.ItemRoster.AddToCounts(e.EquipmentElement.Item, -e.Amount);
            Assert.Contains("已签约：盈利贸易", Sign(4));
            Assert.Equal("盈利贸易", Trip.CityEscort.Type);
            Assert.NotEmpty(Trip.Cargo);
            // The later towns still take all the cargo, so the first stop's share is a quarter of it.
            Assert.All(Trip.PlayerStops[0].Deliveries, l => Assert.Equal((Inventory.Count(Trip.Cargo, l.ItemId) + 3) / 4, l.Target));
        }

        [Fact]
        public void StopIsTradedWhenBothAreInTownAndLeftWithActualTrades()
        {
            Funded(); Sign();
            string first = Stop(0);
            Run("goto " + first);
            Assert.Contains("商队尚未实际进入本站", Run("choose ctn_trade_order"));
            Run("accept");
            WaitFor(() => Convoy.CurrentSettlement?.StringId == first);
            Run("choose ctn_open");
            Run("click Tools.4.Execute"); Run("accept");
            Assert.Contains("请先执行本站交货与采购", Run("screen"));
            Run("click ExecuteClose");
            // Another buyer has just emptied the market of the stop's first planned purchase.
            var market = Settlement.Find(first).ItemRoster; var item = MBObjectManager.Instance.GetObject<ItemObject>(Trip.PlayerStops[0].Purchases[0].ItemId);
            market.AddToCounts(item, -market.GetItemNumber(item));
            Assert.Contains("部分成交 · 确认离站", Run("choose ctn_trade_order"));
            Assert.Contains("站点 1/" + Trip.PlayerStops.Count, Run("accept"));
            Assert.Contains(first, Trip.CityEscort.CompletedStops);
            Assert.Equal(Stop(1), Trade.NextStop(Trip));
            Assert.NotEmpty(Trip.Cargo);
        }

        [Fact]
        public void FullRunIsSettledOnReturnAndRaisesReputation()
        {
            Funded(); Sign();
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
            Funded(); Sign(); Serve();
            Run("choose ctn_open"); Run("click Tools.8.Execute"); Run("accept"); Run("click ExecuteClose");
            Assert.Equal("town_dawn", Trade.NextStop(Trip));
            Serve();
            Assert.Equal("early", Trip.CityEscort.Result);
            // One stop of the trip served: that share of the 1000 fee, and the unserved share of 8 off the reputation.
            int stops = Trip.CityEscort.Destinations.Count;
            Assert.Equal(1000 / stops, Trip.CityEscort.Paid);
            Assert.Equal(-(int)Math.Ceiling(8.0 * (stops - 1) / stops), Trip.CityEscort.ReputationChange);
            Assert.Contains("0/100", Run("choose ctn_city_reputation"));
        }

        [Fact]
        public void DestroyedConvoyIsReportedAtTheHandoverTown()
        {
            Funded(); Sign(); string first = Stop(0); Run("goto " + first);
            WaitFor(() => Convoy.CurrentSettlement?.StringId == first);
            Run("attack " + Trip.PartyId + " 300");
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
            Funded(); Sign();
            Run("attack " + Trip.PartyId + " 300"); Run("wait 1");
            Assert.True(Trip.CityEscort.Accident);
            Assert.Contains("事故逾期未报告", Run("days 11"));
            Assert.Equal("overdue", Trip.CityEscort.Result);
            Assert.Equal(0, Trip.CityEscort.Paid);
        }

        [Fact]
        public void CharterFollowsDialogAndDashboardCommands()
        {
            Funded(); Sign(); Run("leave");
            Assert.Contains("重新护送商队，由你们领路。", Run("talk " + Trip.PartyId));
            Run("say ctn_charter_resume");
            Assert.Equal("escort", Trip.Charter.Command);
            WaitFor(() => MobileParty.MainParty.CurrentSettlement != null);
            Assert.Equal(Stop(0), MobileParty.MainParty.CurrentSettlement.StringId);
            Assert.Equal(Stop(0), Convoy.CurrentSettlement.StringId);
            if (Run("choose ctn_trade_order").Contains("按实际成交离站")) Run("accept");
            Assert.Contains("继续自动护送", Run("inquiry"));
            Run("decline");
            // The convoy waits in town while the player goes on, then follows the next-stop order.
            Run("choose ctn_open"); Run("click Tools.7.Execute"); Run("click ExecuteClose");
            Assert.Equal("wait", Trip.Charter.Command);
            Run("goto " + Stop(1));
            Assert.Equal(Stop(0), Convoy.CurrentSettlement.StringId);
            Run("choose ctn_open"); Run("click Tools.6.Execute"); Run("click ExecuteClose");
            WaitFor(() => Convoy.CurrentSettlement?.StringId == Stop(1));
            Assert.Equal(Stop(1), Convoy.CurrentSettlement?.StringId);
        }

        [Fact]
        public void PlayerDefendsAttackedCharterAndMovesOnAfterTheBattle()
        {
            Funded(); Sign(); Run("leave");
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
            Assert.Contains("at " + Settlement.Find(Stop(0)).Name, Run("goto " + Stop(0)));
        }

        [Fact]
        public void CharterCargoIsNotCountedAsFood()
        {
            Funded(); Sign();
            Func<int> cargoFood = () => Trip.Cargo.Where(c => c.ItemId == "grain" || c.ItemId == "fish").Sum(c => c.Quantity);
            // Stops are served until the convoy carries the grain or fish bought for the city.
            for (int i = 0; i < Trip.PlayerStops.Count && cargoFood() == 0; i++) Serve();
            Assert.True(cargoFood() > 0);
            Assert.Equal(Convoy.ItemRoster.TotalFood - cargoFood(), Convoy.TotalFoodAtInventory);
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
