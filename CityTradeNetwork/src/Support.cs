using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CityTradeNetwork
{
    /// <summary>
    /// The mod's run log. Write is called from patches and catch blocks, so it never throws; a
    /// line that cannot be written is dropped.
    /// </summary>
    public static class Log
    {
        private static readonly object Gate = new object();
        /// <summary>Documents/Logs/CityTradeNetwork: the log, management exports and ledger CSVs.</summary>
        public static string DirectoryPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify), "Logs", "CityTradeNetwork"); } }
        public static void Write(string text)
        {
            try { lock (Gate) { Directory.CreateDirectory(DirectoryPath); File.AppendAllText(Path.Combine(DirectoryPath, "CityTradeNetwork.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + text + Environment.NewLine, Encoding.UTF8); } }
            catch { }
        }
    }

    /// <summary>
    /// Splits the saved state into parts for SyncData: the first part rides in the
    /// "CTN_STATE_V2|count|first" header, each further part under its own key.
    /// </summary>
    public static class StateStorage
    {
        private const string Header = "CTN_STATE_V2|";
        private const int PartLength = 256 * 1024;
        /// <summary>
        /// Always at least one part; a part never ends between the two halves of a surrogate pair.
        /// </summary>
        public static List<string> Split(string data)
        {
            var parts = new List<string>(); data = data ?? string.Empty;
            for (int start = 0; start < data.Length || parts.Count == 0;)
            {
                int length = Math.Min(PartLength, data.Length - start);
                if (length > 1 && start + length < data.Length && char.IsHighSurrogate(data[start + length - 1])) length--;
                parts.Add(data.Substring(start, length)); start += length;
            }
            return parts;
        }
        /// <summary>
        /// False for null and for a legacy value saved whole, which has no header.
        /// </summary>
        public static bool TryReadHeader(string value, out int count, out string first)
        {
            count = 0; first = null;
            if (value == null || !value.StartsWith(Header, StringComparison.Ordinal)) return false;
            int bar = value.IndexOf('|', Header.Length);
            if (bar < 0 || !int.TryParse(value.Substring(Header.Length, bar - Header.Length), out count) || count < 1) { count = 0; return false; }
            first = value.Substring(bar + 1); return true;
        }
    }

    /// <summary>Runs work from inside a Harmony patch; a fault is logged and never reaches the game.</summary>
    internal static class PatchSafe
    {
        internal static void Run(string name, Action action)
        {
            try { action(); }
            catch (Exception ex) { Log.Write("PATCH " + name + " FAILED: " + ex); }
        }
    }

    /// <summary>
    /// Installed at session start beside PlayerProtectionCompatibility. The finances of the
    /// parties the mod manages are kept by the mod itself: ReconcileCash books what the game
    /// takes from or adds to their trade gold, and charter and logistics wages are paid from trip
    /// cash. No game method is hooked for them, so there is nothing to install.
    /// </summary>
    internal static class ManagedFinanceCompatibility
    {
        internal static void Install() { }
    }

    /// <summary>Named by a using static in TradeBehavior.TripLoadingAndStops.cs; it holds no members.</summary>
    public static class Ui { }

    /// <summary>
    /// Guards lent by a depot for a city task (TaskEscortRules): 20 guards against an 800 deposit.
    /// </summary>
    public sealed class TaskEscortContract
    {
        public string TroopId;
        public int Issued, Deposit, ActiveCount, ObservedCount, Returned, Lost, RefundPaid, LossPaidToCity;
        public bool ReturnedToDepot;
        /// <summary>
        /// Owed only once the guards are returned: 40 for each guard not brought back, so 3 lost
        /// keep 120 of the deposit for the city and refund 680.
        /// </summary>
        public int LossDue { get { return ReturnedToDepot ? Lost * TaskEscortRules.CostPerGuard : 0; } }
        public int RefundDue { get { return ReturnedToDepot ? Deposit - LossDue : 0; } }
        /// <summary>The part of the deposit still held in escrow.</summary>
        public int Held { get { return Deposit - RefundPaid - LossPaidToCity; } }
        /// <summary>
        /// True only after the return, with refund and loss both paid in full.
        /// </summary>
        public bool Settled { get { return ReturnedToDepot && RefundPaid == RefundDue && LossPaidToCity == LossDue; } }
    }
}
