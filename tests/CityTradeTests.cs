/*
 * Exercises the player's side of city trade through the town-menu dashboard: each test sends Run
 * commands that choose the menu entry, click tabs, tools and row buttons by index and set fields,
 * then checks the returned screen text and Trade.State. Buy and Recruit are fixed click paths that
 * the other tests build on, so their indexes must stay in step with the dashboard layout. Gold
 * figures chain from step to step: buying leaves the hero 190,000 and recruiting takes 15,000
 * more.
 */
using System.IO;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using Xunit;

namespace CityTradeNetwork.Tests
{
    /// <summary>The player's city trade through the town menu's dashboard (jobs 12–20).</summary>
    public class CityTradeTests : Game
    {
        /// <summary>
        /// Looked up on every access, so it reflects the depot as it stands after each command.
        /// </summary>
        private static Depot Dawn { get { return Trade.State.Depots.First(d => d.TownId == "town_dawn"); } }
        /// <summary>
        /// The first caravan party in the game; the recruit test checks that the open trip carries
        /// its id, which the other tests rely on.
        /// </summary>
        private static MobileParty Caravan { get { return MobileParty.AllCaravanParties.First(); } }

        /// <summary>Opens the dashboard in 晨曦城 and buys its depot (overview tool, clicked twice to confirm).</summary>
        private static void Buy() { Run("choose ctn_open"); Run("click Tabs.0.Execute"); Run("click Tools.0.Execute"); Run("click Tools.0.Execute"); }

        /// <summary>Recruits a caravan on the caravans tab; row 1 is a hired merchant, 2 and 3 the companions.</summary>
        private static void Recruit(int row = 1) { Run("click Tabs.1.Execute"); Run("click Tools.0.Execute"); Run("click Rows." + row + ".ExecutePrimary"); Run("accept"); }

        [Fact]
        public void DashboardOpensOnTownDepotWithTabsSearchPagingAndClose()
        {
            Run("choose ctn_open");
            Assert.Contains("Subtitle = 晨曦城 · 城市商栈", Run("screen"));
            Assert.Contains("PageText = 1 / 4 页 · 13 条", Run("click Tabs.2.Execute"));
            Assert.Contains("PageText = 2 / 4 页", Run("click ExecuteNext"));
            Run("set Search 啤");
            Assert.Contains("PageText = 1 / 1 页 · 1 条", Run("click ExecuteSearch"));
            Assert.Contains("13 条", Run("click ExecuteClearSearch"));
            Assert.Contains("已完成：已刷新", Run("click ExecuteRefresh"));
            Assert.Contains("Label = 显示全部商品", Run("click ExecutePrivate"));
            Assert.Equal("(map)", Run("click ExecuteClose"));
        }

        [Fact]
        public void BuyDepotThenDepositAndWithdrawFunds()
        {
            Buy();
            Assert.Equal(190000, Hero.MainHero.Gold);
            Assert.True(Dawn.IsPurchased);
            Run("click Tabs.2.Execute");
            Run("set DepositAmount 5000"); Run("click ExecuteDeposit");
            Run("set WithdrawAmount 2000"); Run("click ExecuteWithdraw");
            // Depositing 5,000 and withdrawing 2,000 gives 190,000 − 5,000 + 2,000 = 187,000 on
            // the hero and leaves 3,000 in the depot's player funds.
            Assert.Equal(187000, Hero.MainHero.Gold);
            Assert.Equal(3000, Dawn.PlayerFunds);
            Run("set WithdrawAmount 99999");
            // A withdrawal larger than the player's funds in the depot is refused with a message.
            Assert.Contains("操作未完成：可取用个人资金不足", Run("click ExecuteWithdraw"));
        }

        [Fact]
        public void RecruitCaravanThenAssignItAgainAfterRecall()
        {
            Buy(); Recruit();
            // Recruiting takes 15,000 of the 190,000 left after the purchase.
            Assert.Equal(175000, Hero.MainHero.Gold);
            Assert.Single(Trade.State.Shipments, s => !s.Closed && s.PartyId == Caravan.StringId);
            // A recall switches auto-dispatch off, so the settled caravan is handed back to the player.
            Run("click Rows.1.ExecuteSecondary"); Run("click ExecuteClose"); Run("wait 3");
            Run("choose ctn_open");
            Assert.Contains("Primary = 委派此商队", Run("click Tools.1.Execute"));
            Run("click Rows.1.ExecutePrimary");
            // Reassigning opens a second trip for the same party instead of reusing the settled
            // one, and the party goes back on the depot's caravan list.
            Assert.Equal(2, Trade.State.Shipments.Count(s => s.PartyId == Caravan.StringId));
            Assert.Contains(Caravan.StringId, Dawn.Caravans);
        }

        [Fact]
        public void EditRouteAndSwitchAutoDispatchAndDailyOperation()
        {
            Buy();
            Run("click Tabs.1.Execute"); Run("click Tools.4.Execute");
            string[] planned = Dawn.Route.ToArray();
            Run("click Rows.1.ExecutePrimary");
            Assert.Equal(new[] { planned[1], planned[0] }, Dawn.Route.Take(2));
            // From a planned route a, b, c, d: moving row 1 up gives b, a; moving row 0 down and
            // dropping row 3 gives a, b, c, which is Take(3) for a four-stop plan. The tool on
            // index 1 then puts the plan back.
            Run("click Rows.0.ExecuteSecondary"); Run("click Rows.3.ExecuteThird");
            Assert.Equal(planned.Take(3), Dawn.Route);
            Run("click Tools.1.Execute"); Run("click Rows.0.ExecutePrimary");
            Assert.Equal(planned, Dawn.Route);
            Run("click Tools.3.Execute");
            Assert.False(Dawn.AutoDispatch);
            Run("click Tabs.0.Execute");
            // Tools.6 on the overview tab toggles daily operation and clears Enabled, separately
            // from AutoDispatch on the caravans tab.
            Assert.Contains("日常经营：暂停", Run("click Tools.6.Execute"));
            Assert.False(Dawn.Enabled);
        }

        [Fact]
        public void TripControlsMarkAndLeaderHandoff()
        {
            Buy(); Recruit(2);
            // The first primary click pauses the trip, which turns the button into 继续; the second
            // click resumes it.
            Assert.Contains("Primary = 继续", Run("click Rows.1.ExecutePrimary"));
            Assert.Contains("恢复运行，等待调度", Run("click Rows.1.ExecutePrimary"));
            Assert.Contains("已标记商队与下一站", Run("click Rows.1.ExecuteThird"));
            // Marking the caravan and its next stop closes the dashboard back to the map.
            Assert.Equal("(map)", Run("screen"));
            // Another companion takes over from 阿川, who rejoins the player; each hero counts once.
            Hero chuan = Hero.AllAliveHeroes.First(h => h.StringId == "companion_chuan"), mei = Hero.AllAliveHeroes.First(h => h.StringId == "companion_mei");
            Run("choose ctn_open"); Run("click Rows.1.ExecuteSelect"); Run("click DetailTools.1.Execute"); Run("click Rows.2.ExecutePrimary");
            Assert.Equal(mei, Caravan.LeaderHero);
            Assert.Equal(MobileParty.MainParty, chuan.PartyBelongedTo);
            // After the handoff the caravan holds 11 men and the main party 26: the two leaders
            // change places and neither is counted twice.
            Assert.Equal(11, Caravan.MemberRoster.TotalManCount);
            Assert.Equal(26, MobileParty.MainParty.MemberRoster.TotalManCount);
            // Then the player takes the order over, and trades it at its first stop.
            Run("click Rows.1.ExecuteSelect"); Run("click DetailTools.1.Execute"); Run("click Rows.1.ExecutePrimary");
            // Single holds because this test dispatched only one trip, and that trip becomes
            // player-led.
            Shipment trip = Trade.State.Shipments.Single();
            Assert.True(trip.PlayerLed);
            Run("click ExecuteClose"); Run("goto town_harbor"); Run("choose ctn_open");
            // With the player leading, the depot's caravan isn't listed at the harbor, and trading
            // the stop records town_harbor as visited.
            Assert.DoesNotContain("望海港商队", Run("screen"));
            Assert.Contains("本站已完成", Run("click Tools.3.Execute"));
            Assert.Contains("town_harbor", trip.Visited);
        }

        [Fact]
        public void ReserveTargetsItemsAndConsumptionView()
        {
            Buy();
            Run("click Tabs.2.Execute"); Run("set Search 谷物"); Run("click ExecuteSearch");
            Run("click Rows.0.ExecutePrimary");
            // The row's primary button sets a reserve target of 25 grain under the 玩家储备 purpose;
            // the secondary then deposits all 10 grain the party carries.
            Assert.Contains(Dawn.Needs, n => n.ItemId == "grain" && n.Target == 25 && n.Purpose == "玩家储备");
            Assert.Contains("已存入 谷物 ×10", Run("click Rows.0.ExecuteSecondary"));
            Assert.Equal(0, MobileParty.MainParty.ItemRoster.Count(e => e.EquipmentElement.Item.StringId == "grain"));
            Run("click Rows.0.ExecuteSelect"); Run("click DetailTools.0.Execute");
            // Removing the reserve from the detail tools drops only the tagged need; the stock
            // stays for the third button to withdraw.
            Assert.DoesNotContain(Dawn.Needs, n => n.Purpose == "玩家储备");
            Assert.Contains("已取出 谷物 ×10", Run("click Rows.0.ExecuteThird"));
            Run("click ExecuteClearSearch");
            Assert.Contains("23 条", Run("click Tools.1.Execute"));
            Assert.Contains("日均需求参考", Run("click Tools.0.Execute"));
        }

        [Fact]
        public void QuarterLedgerReportNavigationFilterAndCsv()
        {
            Buy(); Recruit();
            Run("click Tabs.3.Execute");
            // The row's filter buttons put the item or the place into the search.
            Assert.Contains("Search = 谷物", Run("click Rows.1.ExecutePrimary"));
            Assert.Contains("Search = 晨曦城", Run("click Rows.0.ExecuteSecondary"));
            // The file name joins the town id and the current quarter; deleting it first means the
            // later read can only succeed if the export wrote it.
            string csv = Path.Combine(Log.DirectoryPath, "ledger-town_dawn-" + TradeBehavior.Quarter + ".csv");
            File.Delete(csv);
            Run("click Tools.4.Execute");
            Assert.Contains("建队费用", File.ReadAllText(csv));
            // After the caravan's first purchases the report counts what they and its wages cost.
            Run("click ExecuteClose"); Run("days 5"); Run("choose ctn_open"); Run("click Tabs.3.Execute");
            string report = Run("click Tools.0.Execute");
            // After five days the report lists the 10,000 founding cost on its own line with a
            // result of −10,000.
            Assert.Contains("\n建队费用：10,000 第纳尔；损益 -10,000", report);
            // Income counts the depot's local supply to its own town as well as sales elsewhere.
            var ledger = Trade.State.Ledger.Where(e => e.DepotId == Dawn.Id && e.Quarter == TradeBehavior.Quarter).ToList();
            Assert.Contains(ledger, e => e.Kind == "本地供货");
            // The income line must equal the quarter's sales, local supply and local sales for
            // this depot, summed and formatted N0 as the report formats it.
            Assert.Contains("销售收入  " + ledger.Where(e => e.Kind == "销售" || e.Kind == "本地供货" || e.Kind == "本地销售").Sum(e => e.Amount).ToString("N0") + " 第纳尔", report);
            Assert.DoesNotContain("采购支出  0 第纳尔", report);
            Assert.DoesNotContain("运营支出  0 第纳尔", report);
            Assert.Contains("ContextText = 1083 年 冬季 · 已实现损益 0 第纳尔", Run("click Tools.1.Execute"));
            Assert.Contains("ContextText = 1084 年 春季", Run("click Tools.3.Execute"));
        }

        [Fact]
        public void MountedUpgradeHoldSpeedAndRecruitPatches()
        {
            Buy();
            Run("click Tabs.2.Execute"); Run("set DepositAmount 30000"); Run("click ExecuteDeposit");
            Recruit();
            Run("click Tools.2.Execute"); Run("click Rows.1.ExecuteSecondary");
            Run("click Tools.2.Execute"); Run("click Rows.1.ExecuteSecondary"); Run("click ExecuteClose"); Run("wait 3");
            Run("choose ctn_open"); Run("click Tools.2.Execute");
            // Speed and depot cash are read before the upgrade, which charges 20,000 to the depot;
            // the 30,000 deposit covers it.
            float speed = Caravan.Speed; int cash = Dawn.Cash;
            Run("click Rows.1.ExecutePrimary"); Run("accept");
            MountedCaravan fleet = Dawn.Fleet.Single();
            Assert.True(fleet.Upgraded && fleet.Hold);
            Assert.Equal(cash - 20000, Dawn.Cash);
            Assert.Equal(10, Caravan.MemberRoster.TotalManCount);
            Assert.All(Caravan.MemberRoster.GetTroopRoster(), e => Assert.True(e.Character.IsMounted));
            Assert.True(Caravan.Speed > speed + 2);
            Caravan.MemberRoster.AddToCounts(CharacterObject.All.First(t => t.StringId == "dawn_footman"), 3);
            // Adding three footmen through AddToCounts can't take the upgraded, held caravan past
            // 10 men.
            Assert.Equal(10, Caravan.MemberRoster.TotalManCount);
            Run("click Rows.1.ExecuteSecondary");
            // The secondary button clears Hold again.
            Assert.False(fleet.Hold);
        }

        [Fact]
        public void LegacyButtonOpensInquiryMenusThatManageTheDepot()
        {
            Buy();
            Assert.Contains("[choose 1..1] 晨曦城 · 城市客栈", Run("click ExecuteLegacy"));
            Assert.Equal("(map)", Run("screen"));
            Run("pick 4"); Run("pick 0");
            // Menu 4 then 0 leads to the deposit prompt; the reply shows the depot balance after
            // 2,000 goes in.
            Assert.Contains("商栈余额 5800", Run("type 2000"));
            Run("pick 1");
            // Menu 1 then withdraws 500: 190,000 − 2,000 + 500 = 188,500.
            Assert.Contains("玩家金币 188500", Run("type 500"));
        }
    }
}
