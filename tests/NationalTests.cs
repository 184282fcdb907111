/*
 * Covers the kingdom-level trade house between the player's k_dawn and the computer-led k_north. A
 * city files a demand, the leader approves it into an order with escrow, and supplying cities
 * collect and load the goods. A convoy and a pickup carry them to the buyer's depot, while
 * escorts, recalls, owner changes and eliminations settle or refund the books. Tests move time
 * with days, wait and idle, then read orders, logistics trips, houses and the ledger.
 * FileGrainDemand submits a demand; ApprovedGrainImport adds approval plus the stock and garrison
 * a convoy needs to leave.
 */
using System;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.ObjectSystem;
using Xunit;

namespace CityTradeNetwork.Tests
{
    /// <summary>The national trade house: kingdom screen dashboard, demands, settings, logistics, escorts, exceptions.</summary>
    public class NationalTests : Game
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test.
        /// </summary>
        public NationalTests() { NoCityCaravans(); }

        /// <summary>
        /// Single expects exactly one national order; a second one in a test fails here.
        /// </summary>
        private static NationalOrder Order { get { return Trade.State.NationalOrders.Single(); } }
        private static NationalHouse House(string kingdom) { return Trade.State.Houses.Single(h => h.KingdomId == kingdom); }

        /// <summary>Opens the house from the kingdom screen's button.</summary>
        private static string OpenHouse() { Run("kingdom"); return Run("click ExecuteNationalTrade"); }
        private static void CloseHouse() { Run("click ExecuteClose"); Run("close"); }
        /// <summary>
        /// Waits one step at a time, at most 96 times, stopping once done holds; it never fails by
        /// itself, so the assertions after it must catch a condition that was never met.
        /// </summary>
        private static void WaitFor(Func<bool> done) { for (int h = 0; h < 96 && !done(); h++) Run("wait 1"); }

        /// <summary>Files a grain demand for 晨曦城 from 北境王国 at stage 1 and returns the screen after submitting.</summary>
        private static string FileGrainDemand(int quantity)
        {
            // The stage button and two row clicks reach the demand form; the grain search picks
            // the item and NationalInput1 sets the quantity before submitting.
            OpenHouse(); Run("click NationalStages.0.Execute"); Run("click Rows.0.ExecutePrimary"); Run("click Rows.0.ExecutePrimary");
            Run("set Search 谷物"); Run("click ExecuteSearch"); Run("click Rows.0.ExecutePrimary");
            Run("set NationalInput1 " + quantity); return Run("click ExecuteNationalAction");
        }

        /// <summary>A grain import the leader approved; the north has grain to spare and a garrison large enough for a convoy.</summary>
        private static void ApprovedGrainImport()
        {
            Run("days 1"); FileGrainDemand(200); Run("click Rows.0.ExecutePrimary"); CloseHouse();
            // 600 grain in each northern town gives the sellers stock, and 200 footmen give
            // town_frost enough garrison to leave its 50 behind.
            Run("add town_frost grain 600"); Run("add town_pine grain 600"); Run("add town_frost north_footman 200");
        }

        [Fact]
        public void KingdomScreenOpensNationalDashboardWithTabsAndStages()
        {
            string screen = OpenHouse();
            Assert.Contains("Title = 晨曦王国 · 贸易与物流", screen);
            Assert.Contains("Label = 城市供货与提货", screen);
            Assert.Contains("Label = 8 完成", screen);
            Assert.Contains("Name = 国家商行资产", Run("click Tabs.3.Execute"));
            Assert.Contains("ContextText = 本国在途运输", Run("click Tabs.2.Execute"));
            // Stage buttons count from zero, so NationalStages.1 is stage 2.
            Assert.Contains("Feedback = 已定位到阶段 2：2 审批", Run("click NationalStages.1.Execute"));
        }

        [Fact]
        public void LeaderApprovesCityDemandIntoAnImportOrder()
        {
            Run("days 1");
            Assert.Contains("Summary = 待审批", FileGrainDemand(200));
            Assert.Contains("Summary = 已批准", Run("click Rows.0.ExecutePrimary"));
            CloseHouse(); Run("add town_frost grain 600"); Run("wait 1");
            Assert.Equal("已汇总", Trade.State.NationalDemands.Single().Status);
            Assert.True(Order.Approved);
            // For 200 grain the order sells from k_north to k_dawn with 2,000 held in escrow.
            Assert.Equal(("k_north", "k_dawn", 2000), (Order.SellerId, Order.BuyerId, Order.Escrow));
        }

        [Fact]
        public void ComputerLedKingdomJoinsItsCitiesPendingDemandsIntoOneOrder()
        {
            Run("days 1");
            // Two pending demands from different northern towns for the same item, partner and
            // hour must end up in one order listing town_frost then town_pine.
            foreach (string town in new[] { "town_frost", "town_pine" })
                Trade.State.NationalDemands.Add(new NationalDemand { Id = "demand_" + town, KingdomId = "k_north", ClanId = Settlement.Find(town).OwnerClan.StringId, TownId = town, PartnerId = "k_dawn", ItemId = "grain", Quantity = 100, MaxUnitPrice = 20, CreatedHour = TradeBehavior.Hour });
            Run("wait 1");
            Assert.Equal(new[] { "town_frost", "town_pine" }, Order.Recipients.Select(a => a.TownId));
            Assert.All(Trade.State.NationalDemands, d => Assert.Equal(Order.Id, d.OrderId));
        }

        [Fact]
        public void WithdrawnRejectedAndUnaffordableDemandsMakeNoOrder()
        {
            Run("days 1");
            // 1,000 grain is more than the city's public funds cover and is refused; the same form
            // is then submitted with 100.
            Assert.Contains("本城可用公共资金不能覆盖", FileGrainDemand(1000));
            Run("set NationalInput1 100"); Run("click ExecuteNationalAction");
            Assert.Contains("Summary = 已撤回", Run("click Rows.0.ExecuteSecondary"));
            CloseHouse(); FileGrainDemand(100);
            // The withdrawn demand stays at row 0, so the new one is row 1, where it is rejected;
            // neither becomes an order.
            Assert.Contains("Summary = 已驳回", Run("click Rows.1.ExecuteThird"));
            CloseHouse(); Run("wait 2");
            Assert.Empty(Trade.State.NationalOrders);
        }

        [Fact]
        public void EscortContractToolOpensTheNationalEscortOffers()
        {
            OpenHouse();
            Assert.Contains("[inquiry] 国家物流护送", Run("click Tools.4.Execute"));
        }

        [Fact]
        public void LeaderSetsWeightsFundsMovesAndSwitchesTransport()
        {
            OpenHouse(); Run("click Tabs.1.Execute"); Run("click Tools.2.Execute"); Run("click Rows.0.ExecutePrimary");
            Run("set NationalInput1 500");
            Assert.Contains("Value = 权重 500", Run("click ExecuteNationalAction"));
            Run("click Tabs.3.Execute"); Run("set NationalInput1 5000"); Run("click ExecuteNationalAction");
            // The 5,000 moves from the hero's 200,000 to the house's 500,000, giving 505,000 and
            // 195,000.
            Assert.Equal((505000, 195000), (House("k_dawn").Cash, Hero.MainHero.Gold));
            Assert.Contains("新派遣：关", Run("click Tools.1.Execute"));
            Assert.Contains("Feedback = 后续新运输任务使用「陆路」", Run("click Tools.2.Execute"));
            Assert.Contains("[inquiry] 诊断已导出", Run("click Tools.3.Execute"));
            Run("click Tools.0.Execute");
            Assert.Contains("Subtitle = 驻地 望海港", Run("click Rows.1.ExecutePrimary"));
            // The seat is now town_harbor, dispatch is off and the transport is land, as the three
            // tools set them.
            Assert.Equal(("town_harbor", false, "陆路"), (House("k_dawn").TownId, House("k_dawn").DispatchEnabled, House("k_dawn").Transport));
        }

        [Fact]
        public void SettingsRefuseBadWeightAndFundsBeyondThePurse()
        {
            OpenHouse(); Run("click Tabs.1.Execute"); Run("click Tools.2.Execute"); Run("click Rows.0.ExecutePrimary");
            Run("set NationalInput1 20000");
            // A weight of 20,000 is outside 0–10,000 and 300,000 is more than the hero's 200,000;
            // both are refused, leaving cash, gold and weights unchanged.
            Assert.Contains("Feedback = 操作未完成：请先点击该城市的编辑权重，再输入0至10000。", Run("click ExecuteNationalAction"));
            Run("click Tabs.3.Execute"); Run("set NationalInput1 300000");
            Assert.Contains("Feedback = 操作未完成：个人金币不足。", Run("click ExecuteNationalAction"));
            Assert.Equal((500000, 200000), (House("k_dawn").Cash, Hero.MainHero.Gold));
            Assert.Empty(House("k_dawn").Weights);
        }

        [Fact]
        public void ImportRunsSupplyConvoyAndPickupIntoTheCityDepot()
        {
            ApprovedGrainImport();
            Run("days 4");
            Assert.True(Order.Closed);
            Assert.Equal((200, 200), (Order.Accepted, Order.Recipients.Single().Delivered));
            Assert.Contains(Trade.State.Ledger, e => e.Kind == "国家进口入库" && e.Quantity == 200);
            Assert.Contains(Trade.State.Logistics, t => t.Task == "国家运输" && t.Closed && t.HandoverDone);
            // The supplying cities, which bought the grain on their markets, are paid the order's price on acceptance.
            Assert.All(Order.Supply, a => Assert.Equal(a.Collected * Order.UnitPrice, a.SupplyPaid));
        }

        [Fact]
        public void ConvoyAndPickupKeepTheirBooksThroughALostLeaderSurplusCargoAndALostParty()
        {
            ApprovedGrainImport();
            WaitFor(() => Trade.State.Logistics.Any(t => t.Task == "国家运输" && t.Loaded));
            LogisticsTrip convoy = Trade.State.Logistics.Single(t => t.Task == "国家运输");
            MobileParty party = MobileParty.All.First(p => p.StringId == convoy.PartyId);
            // The convoy carries 50 more than the order needs, and its leader is gone while a merchant travels with it.
            Inventory.Put(convoy.Cargo, new Stock { ItemId = "grain", Quantity = 50, Source = "余货" });
            // The extra 50 goes into both the trip's Cargo record and the party's roster, so the
            // two agree.
            party.ItemRoster.AddToCounts(MBObjectManager.Instance.GetObject<ItemObject>("grain"), 50);
            Hero leader = party.LeaderHero, merchant = Hero.AllAliveHeroes.First(h => h.StringId == "merchant_town_frost");
            // The leader is removed and a merchant hero added; an hour later that merchant must
            // lead the convoy.
            party.RemovePartyLeader(); party.MemberRoster.AddToCounts(leader.CharacterObject, -1); party.MemberRoster.AddToCounts(merchant.CharacterObject, 1);
            Run("wait 1");
            Assert.Equal(merchant, party.LeaderHero);
            // The pickup hands its grain over at home, then holds for a stray lot it also carries, and is destroyed there.
            WaitFor(() => Trade.State.Logistics.Any(t => t.Task == "混装提货" && t.Returning && t.Loaded));
            LogisticsTrip pickup = Trade.State.Logistics.Single(t => t.Task == "混装提货");
            Inventory.Put(pickup.Cargo, new Stock { ItemId = "beer", Quantity = 5, Source = "余货" });
            MobileParty.All.First(p => p.StringId == pickup.PartyId).ItemRoster.AddToCounts(MBObjectManager.Instance.GetObject<ItemObject>("beer"), 5);
            WaitFor(() => pickup.Status.Contains("混装交付未完成"));
            Run("attack " + pickup.PartyId + " 300"); Run("wait 2");
            Assert.True(pickup.Closed);
            // The grain was handed over before the pickup was destroyed, so the share stays at 200
            // delivered and 0 lost.
            Assert.Equal((200, 0), (Order.Recipients.Single().Delivered, Order.Recipients.Single().Lost));
            WaitFor(() => convoy.Closed);
            Assert.Equal(200, Order.Accepted);
            // Once the convoy closes, the order has accepted all 200 and no imported units remain.
            Assert.Equal(0, Inventory.Units(Order.Imported));
        }

        [Fact]
        public void SupplyLoadDestroyedOnTheRoadReleasesItsShareAsLost()
        {
            ApprovedGrainImport();
            // A supply load counts as on the road when it is open, not returning and its party is
            // in no settlement.
            Func<LogisticsTrip> onRoad = () => Trade.State.Logistics.FirstOrDefault(t => t.Task == "混装供货" && !t.Closed && !t.Returning && MobileParty.All.First(p => p.StringId == t.PartyId).CurrentSettlement == null);
            WaitFor(() => onRoad() != null);
            LogisticsTrip load = onRoad();
            Run("attack " + load.PartyId + " 300"); Run("wait 1");
            CityAllocation share = Order.Supply.Single(a => a.TownId == load.OriginTownId);
            Assert.True(load.Closed);
            // The share's dispatched count drops to 0 and the manifest's reserved quantity is
            // booked as lost.
            Assert.Equal((0, load.Manifest.Single().Reserved), (share.Dispatched, share.Lost));
        }

        [Fact]
        public void ConvoyWaitsForGarrisonAndSupplyForSurplus()
        {
            // By the third day the north's towns have eaten the grain their markets started with.
            Run("days 3"); FileGrainDemand(200); Run("click Rows.0.ExecutePrimary"); CloseHouse();
            Run("wait 1");
            Assert.False(Order.Approved);
            // With no sellable grain in the north, the order stays unapproved and its status names
            // the missing supply.
            Assert.Contains("没有可供货的乙国城市份额", Order.Status);
            Run("add town_frost grain 600"); Run("add town_pine grain 600"); Run("days 2");
            Assert.Equal(200, Order.Collected);
            // With 200 collected, the convoy still waits, because town_frost must keep 50 healthy
            // men and lacks them.
            Assert.Equal("国家运输待出发：出发城健康守军不足，需留50人守城", Order.Status);
            Assert.DoesNotContain(Trade.State.Logistics, t => t.Task == "国家运输");
        }

        [Fact]
        public void ExportNeedsLeaderApprovalAndAssignedLeader()
        {
            OpenHouse(); Run("click Tabs.1.Execute"); Run("click Tools.2.Execute"); Run("click Rows.0.ExecutePrimary");
            Run("set NationalInput1 500"); Run("click ExecuteNationalAction"); CloseHouse();
            // A weight of 500 on the first city lets the campaign raise a grain export from k_dawn
            // within eight days, held until the seller approves.
            Run("days 8");
            NationalOrder grain = Trade.State.NationalOrders.First(o => o.ItemId == "grain" && o.SellerId == "k_dawn");
            Assert.False(grain.SellerApproved);
            Run("add town_dawn grain 1200"); Run("add town_dawn dawn_footman 200");
            OpenHouse(); Run("set Search 谷物"); Run("click ExecuteSearch");
            Assert.Contains("Primary = 批准供货", Run("screen"));
            Run("click Rows.0.ExecutePrimary");
            Assert.True(grain.Approved);
            CloseHouse(); Run("wait 2");
            // Approval isn't enough: the convoy needs an idle ruling-clan member or companion at
            // the seat, assigned through the row buttons; once assigned, player_sister leads it.
            Assert.Equal("国家运输待出发：需指派在驻地空闲的统治家族成员或同伴", grain.Status);
            OpenHouse(); Run("set Search 谷物"); Run("click ExecuteSearch"); Run("click Rows.0.ExecuteSecondary"); Run("click ExecuteClearSearch");
            Assert.Contains("Feedback = 已指派「林雪」", Run("click Rows.0.ExecutePrimary"));
            CloseHouse(); Run("wait 12");
            Assert.Contains(Trade.State.Logistics, t => t.Task == "国家运输" && t.OrderId == grain.Id && t.LeaderId == "player_sister");
        }

        [Fact]
        public void RecallStopsTheBatchAndRefundsTheEscrow()
        {
            ApprovedGrainImport(); Run("days 2");
            OpenHouse();
            Assert.Contains("[inquiry] 停止本批贸易", Run("click Rows.0.ExecuteThird"));
            Run("accept"); CloseHouse(); Run("days 3");
            Assert.True(Order.Recalled && Order.Closed);
            // Recalling refunds the full 2,000 escrow, which puts the house back at 500,000.
            Assert.Equal((0, 2000), (Order.Escrow, Order.Refunded));
            Assert.Equal(500000, House("k_dawn").Cash);
        }

        [Fact]
        public void PlayerEscortsTheConvoyDefendsItAndIsPaid()
        {
            ApprovedGrainImport(); Run("add main dawn_footman 200");
            Run("goto town_frost"); Run("wait 2");
            // The mod polls on real time, as the game's frames let it pass: the invitation every five seconds, the escort
            // and battle checks every tenth of a second.
            Assert.Contains("[inquiry] 国家护送邀请", Run("idle 5100"));
            Run("accept");
            Assert.Contains("* 国家护送合同已签署", Run("pick 0"));
            LogisticsTrip convoy = Trade.State.Logistics.Single(t => t.Task == "国家运输");
            Assert.Contains(convoy.PartyId + " 北境王国运输队", Run("parties"));
            // idle 5100 covered one five-second invitation poll; each 200 idle covers several
            // tenth-second escort and battle checks.
            Run("idle 200"); Run("wait 3");
            Assert.Equal(convoy.PartyId, MobileParty.MainParty.TargetParty?.StringId);
            Assert.Null(MobileParty.MainParty.CurrentSettlement);
            Run("attack " + convoy.PartyId + " 30");
            Assert.Contains("[inquiry] 国家运输队遭袭", Run("idle 200"));
            Run("accept"); Run("idle 200");
            Assert.Contains("* 国家运输队援护胜利", Run("wait 1"));
            Assert.Contains("这是您护送的国家运输队", Run("talk " + convoy.PartyId));
            Run("say ctn_national_resume"); Run("idle 200");
            string paid = "";
            // Up to six 12-step waits, stopping once the escort contract closes, collecting the
            // output to find the payout message.
            for (int i = 0; i < 6 && !convoy.Escort.Closed; i++) paid += Run("wait 12");
            Assert.Contains("* 国家护送：完整护送已结算", paid);
            // 11,000 of base and victory pay, plus 3 for each unit of escorted distance.
            Assert.Equal(("success", convoy.Escort.TotalDue), (convoy.Escort.Result, convoy.Escort.Paid));
            // At 11,000 plus 3 per unit of distance, the range 11,100 to 12,000 allows about 34 to
            // 333 units; success also brings reputation with k_north to 5.
            Assert.InRange(convoy.Escort.TotalDue, 11100L, 12000L);
            Assert.Equal(5, Trade.State.CityEscortReputationByKingdom["k_north"]);
        }

        [Fact]
        public void RulerOffersTheContractOnlyToAStrongEnoughParty()
        {
            Run("talk north_king");
            Assert.DoesNotContain("ctn_national_escort_ruler", Run("say lord_talk_speak_diplomacy_1"));
            Run("say lord_talk_speak_diplomacy_leave");
            ApprovedGrainImport(); Run("goto town_frost"); Run("wait 1");
            Run("talk north_king");
            Assert.Contains("ctn_national_escort_ruler", Run("say lord_talk_speak_diplomacy_1"));
            Run("say ctn_national_escort_ruler");
            // The contract is offered only with an approved import and the player at town_frost,
            // and signing stays disabled below 200 healthy men in the player's own party.
            Assert.Contains("签署国家护送合同 [disabled] — 需本人独立队伍至少200名健康人员", Run("pick 0"));
        }

        [Fact]
        public void CityChangingOwnerCancelsItsShareAndRefundsTheNewLord()
        {
            ApprovedGrainImport(); Run("wait 2");
            int before = Hero.AllAliveHeroes.First(h => h.StringId == "north_king").Gold;
            Run("owner town_dawn north_king"); Run("days 3");
            CityAllocation share = Order.Recipients.Single();
            Assert.True(share.Cancelled);
            // The new lord receives the cancelled share's 2,000 escrow.
            Assert.Equal(2000, Hero.AllAliveHeroes.First(h => h.StringId == "north_king").Gold - before);
            Run("decline");
            string screen = OpenHouse();
            // With town_dawn lost, the house's seat is shown as 望海港 and the town's leftover cargo
            // is listed; the row's secondary button sends it to market, where it sells.
            Assert.Contains("Subtitle = 驻地 望海港", screen);
            Assert.Contains("Name = 城市易主余货 · 晨曦城", screen);
            Run("click Rows.0.ExecuteSecondary"); CloseHouse(); Run("days 1");
            Assert.Equal("市场", share.Disposition);
            Assert.Contains(Trade.State.NationalMarkets, b => b.KingdomId == "k_dawn" && b.Sold > 0);
        }

        [Fact]
        public void EliminatedSellerLiquidatesItsConvoyAndEstate()
        {
            ApprovedGrainImport(); Run("days 2");
            Run("eliminate k_north"); Run("days 3");
            Assert.True(House("k_north").Liquidating);
            Assert.True(Order.Recalled && Order.Closed);
            Assert.Equal(500000, House("k_dawn").Cash);
            // The north's convoy is cleared at the city with its people left there; k_dawn's
            // escrow comes back to 500,000, the north's house drops to 0 and the town_frost depot
            // ends above 400,000.
            Assert.Contains(Trade.State.Logistics, t => t.Task == "国家运输" && t.Status == "灭国物流已到城清算，人员原地留存");
            Assert.Equal(0, House("k_north").Cash);
            Assert.True(Trade.State.Depots.First(d => d.TownId == "town_frost").Cash > 400000);
        }
    }
}
