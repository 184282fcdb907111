using System;
using System.IO;
using System.Linq;
using CityTradeNetwork.Example;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Library;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CityTradeNetwork.Tests
{
    /// <summary>Starts each test on a new campaign through the host example, with its own documents folder.</summary>
    public abstract class Game : IDisposable
    {
        protected static readonly Host Host;
        protected static readonly string Home = Path.Combine(Path.GetTempPath(), "ctn-tests-" + Environment.ProcessId);

        static Game()
        {
            Environment.SetEnvironmentVariable("HOME", Home);
            Host = new Host();
        }

        protected Game() { Host.Start(); }
        /// <summary>Settings are kept for the whole process, so each test leaves the defaults behind.</summary>
        public void Dispose() { ModConfiguration.Store.TrySave(new Settings(), out _); Host.Stop(); }

        /// <summary>The cities recruit no caravan of their own: their operating funds stay in their depots, and no city buyers
        /// compete in the markets the player's tasks trade in.</summary>
        protected static void NoCityCaravans() { Settings s = Trade.Config.Copy(); s.MaxAiCaravansPerCity = 0; Trade.ApplyConfiguration(s); }
        protected static TradeBehavior Trade { get { return TradeBehavior.Instance; } }
        protected static string Run(string line) { return Host.Run(line); }
        protected static string LastMessage { get { return InformationManager.Messages.LastOrDefault(); } }
    }
}
