using System.Linq;
using HarmonyLib;
using TaleWorlds.CampaignSystem.Roster;
using Xunit;

namespace CityTradeNetwork.Tests
{
    public class StartTests : Game
    {
        [Fact]
        public void ModuleStartPatchesGameAddsBehaviourAndMenus()
        {
            Assert.NotNull(Trade);
            Assert.True(Trade.SessionReady);
            Assert.Contains("CityTradeNetwork.v1", Harmony.GetPatchInfo(AccessTools.Method(typeof(TroopRoster), "AddToCounts")).Owners);
            Assert.Contains("ctn_open", Run("menu"));
            Assert.Equal(5, Trade.State.Depots.Count);
        }

        [Fact]
        public void TownMenuOpensDashboardOverlay()
        {
            Run("choose ctn_open");
            string screen = Run("screen");
            Assert.Contains("movie CityTradeDashboard", screen);
            Assert.Contains("Label = 商路与商队", screen);
            Run("click ExecuteClose");
            Assert.Equal("(map)", Run("screen"));
        }
    }
}
