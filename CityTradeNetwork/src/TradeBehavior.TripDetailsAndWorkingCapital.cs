/*
 * Builds the in-game screens for a single trip, the list of cities and the list of native
 * caravans, exports ledger entries to CSV, and moves gold from a town treasury into a depot's
 * cash. OpenTrip assembles a text body and option rows and hands them to Choose, which routes the
 * picked string id to DashboardTripOption. MaintainWorkingCapital and EnsureCityContractFloat each
 * take gold from the town treasury and add it to depot cash. Each also writes a ledger record and
 * appends a CapitalGrant, so that later calls can enforce daily and weekly limits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using System.Text;
using System.Reflection;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using CharacterObject = TaleWorlds.CampaignSystem.CharacterObject;


namespace CityTradeNetwork
{
    public sealed partial class TradeBehavior : CampaignBehaviorBase
    {
        private static readonly string[] ConsumptionIds = new[] { "salt", "pottery", "linen", "felt", "leather", "wine", "beer", "velvet", "jewelry", "tools" };
        /// <summary>
        /// Resolved once through Harmony's AccessTools when the type initializes; AccessTools
        /// returns null if no such method exists.
        /// </summary>
        private static readonly MethodBase ConsumptionMethod = AccessTools.Method(typeof(ItemConsumptionBehavior), "MakeConsumption");
        /// <summary>
        /// Only player-owned trips show a cargo count and management options. The route text is a
        /// loop that starts and ends at the depot town. Hours since the last report are clamped at
        /// 0, so a LastSeen later than Hour shows as 0.
        /// </summary>
        public void OpenTrip(Shipment trip)
        {
            var depot = State.FindDepot(trip.DepotId);
            bool manage = trip.PlayerOwned;
            // The cargo count adds quantities as long and counts only trade item ids.
            string body =
                "所属：" + PlaceName(depot.TownId) + " · 首领：" + trip.LeaderName + "\n" +
                "状态：" + trip.Status + "\n" +
                "路线：" + PlaceName(depot.TownId) + " → " + string.Join(" → ", trip.Route.Select(PlaceName).ToArray()) + " → " + PlaceName(depot.TownId) + "\n" +
                "下一站：" + PlaceName(NextStop(trip)) + "\n" +
                "最近消息：" + PlaceName(trip.LastSeenAt) + "，" + Math.Max(0, (int)(Hour - trip.LastSeen)) + " 小时前\n" +
                (manage ? "随队货物 " + trip.Cargo.Where(c => IsTradeItemId(c.ItemId)).Sum(c => (long)c.Quantity) + " 件" : "商队公开信息");
            var options = new List<InquiryElement>
            {
                Row("track","在地图追踪下一站","",true),
                Row("detail","查看采购进度","",true),
                Row("stations","各站任务清单","",true),
                Row("receipt","最近交易回执","",true)
            };
            // Charter text is added after the body is built, so it always comes last.
            if (trip.Charter != null) body += "\n" + TaskContractText(trip);
            // Management rows are added only for player-owned trips that are still open.
            if (manage && !trip.Closed)
            {
                if (trip.PlayerLed)
                {
                    options.Add(Row("trade", "在当前地点执行订单交易 / 交付", "", true));
                }
                options.Add(Row("recall","提前返城 / 部分完成","",true));
                if (!trip.PlayerLed) options.Add(Row("pause",trip.Paused ? "恢复运行" : "暂停商队","",true));
                // Unchartered trips get a leader handoff. Chartered trips get the escort, follow,
                // next-stop and wait controls instead.
                if (trip.Charter == null) options.Add(Row("handoff","在同城交接首领","",true));
                else
                {
                    options.Add(Row("escort","我跟随护送商队","",true));
                    options.Add(Row("follow","商队跟随我","",true));
                    options.Add(Row("next","商队前往下一站","",true));
                    options.Add(Row("wait","商队在城内等待","",true));
                }
            }
            // Every row id in this list is a string, so the cast is safe. Cancelling does nothing.
            Choose("商队详情", body, options,
                   selected => DashboardTripOption(trip, manage, (string)selected),
                   () => { });
        }
        private void TrackRoute(Shipment trip)
        {
            // Player-led trips refresh their task marker instead of registering the next stop with
            // the tracker.
            if (trip.PlayerLed)
            {
                RefreshPlayerTaskMarker(trip);
                Notice("已更新任务商队及下一站标记。");
                return;
            }
            var stop = Place(NextStop(trip));
            // If the next stop cannot be resolved, nothing is tracked and no notice is shown.
            if (stop == null) return;
            Campaign.Current.VisualTrackerManager.RegisterObject(stop);
            Notice("已追踪下一站：" + stop.Name + "。离开城镇后在地图查看标记。");
        }
        private void OpenWorld()
        {
            // Lists public depots sorted by town name, with a count of their open shipments. Row
            // ids are Depot objects and are cast back on selection.
            Choose("各城市贸易", "登记路线、公开首领信息；账目按权限开放。",
                   State.Depots.Where(d => d.IsPublic).OrderBy(d => PlaceName(d.TownId)).Select(d => Row(d,
                       PlaceName(d.TownId) + " · " + State.Shipments.Count(s => !s.Closed && s.DepotId == d.Id) + " 支商队",
                       "登记商路：" + string.Join(" → ", d.Route.Select(PlaceName).ToArray()), true)),
                   id => OpenDepot((Depot)id), null);
        }
        private void OpenNativeCaravans(Settlement city)
        {
            // Includes caravans that either belong to this city or are currently inside it.
            Choose("本城与来访商队", "登记归属本城或当前停靠本城的原版商队。",
                   MobileParty.AllCaravanParties.Where(p => p.HomeSettlement == city || p.CurrentSettlement == city)
                        .Select(p => Row(p, p.Name.ToString(), "所属 " + (p.HomeSettlement == null ? "未知" : p.HomeSettlement.Name.ToString()), true)),
                   id =>
                   {
                       var party = (MobileParty)id;
                       // Caravans are matched by StringId. Unregistered ones only get an
                       // informational alert.
                       var registered = State.FindParty(party.StringId);
                       if (registered != null) OpenTrip(registered);
                       else Alert("原版商队", party.Name + "\n没有登记本模组订单。", null, "关闭");
                   }, null);
        }
        /// <summary>
        /// Creating the log directory first is harmless if it already exists. An existing file with
        /// the same name is overwritten.
        /// </summary>
        public void ExportEntries(IEnumerable<LedgerEntry> entries, string filename)
        {
            Directory.CreateDirectory(Log.DirectoryPath);
            var text = new StringBuilder("序号,季度,日期小时,商栈,订单,首领,地点,商品,方向,数量,单价,金额,成本,利润,备注\r\n");
            // Hour is formatted with InvariantCulture, so its decimal point can never be a comma
            // that splits the field. Every field then passes through Csv.
            foreach (var e in entries) text.AppendLine(string.Join(",", new[] { e.Sequence.ToString(), e.Quarter.ToString(), e.Hour.ToString("F2", CultureInfo.InvariantCulture), e.DepotId, e.ShipmentId, e.Leader, PlaceName(e.LocationId), ItemName(e.ItemId), e.Kind, e.Quantity.ToString(), e.UnitPrice.ToString(), e.Amount.ToString(), e.Cost.ToString(), e.Profit.ToString(), e.Note }.Select(Csv).ToArray()));
            // UTF8Encoding(true) writes a byte order mark ahead of the text.
            File.WriteAllText(Path.Combine(Log.DirectoryPath, filename), text.ToString(), new UTF8Encoding(true));
        }
        /// <summary>
        /// A null value becomes an empty quoted field, and embedded quotes are doubled: a"b becomes
        /// "a""b".
        /// </summary>
        private static string Csv(string value) { return "\"" + (value ?? "").Replace("\"", "\"\"") + "\""; }

        /// <summary>
        /// Adds up the amounts of four cost kinds booked for this depot in the last 168 hours
        /// (seven days). That total and the non-charter dispatch budget are passed to Suggest.
        /// </summary>
        internal int WorkingCapitalTarget(Depot depot)
        {
            long weeklyCosts = State.Ledger.Where(e => e.DepotId == depot.Id && e.Hour >= Hour - 168 &&
                (e.Kind == "采购" || e.Kind == "运输开支" || e.Kind == "运输口粮" || e.Kind == "受托商队工资"))
                .Sum(e => e.Amount);
            return WorkingCapitalRules.Suggest(PlayerTaskRules.DispatchBudget(Config, false), weeklyCosts);
        }

        private void MaintainWorkingCapital(Depot depot)
        {
            // Purchased, non-public, missing or besieged towns get no grant.
            if (!depot.IsPublic || depot.IsPurchased) return;
            Settlement town = Place(depot.TownId);
            if (town == null || town.Town == null || town.IsUnderSiege) return;
            int day = (int)(Hour / 24d);
            // Keeps only the last seven days of grants: on day 20, entries from days 14 through 20
            // stay.
            depot.CapitalGrants.RemoveAll(g => g.Day < day - 6);
            var recent = State.Ledger.Where(e => e.DepotId == depot.Id && e.Hour >= Hour - 168).ToList();
            var activity = recent.Where(e =>
                e.Kind == "销售" || e.Kind == "返城需求收购" || e.Kind == "城市护送报酬" ||
                e.Kind == "运输开支" || e.Kind == "运输口粮" || e.Kind == "货物损失" ||
                e.Kind == "资金损失" || e.Kind == "受托商队工资" || e.Kind == "带队任务报酬").ToList();
            // Open shipments count their cash plus cargo value. Closed ones count their cash only
            // when the escort's return cash is detached. Any escort adds its reserved cash and
            // commission on top.
            long depotValue = Inventory.Value(depot.Stock) + State.Shipments.Where(s => s.DepotId == depot.Id)
                .Sum(s => (s.Closed
                    ? (s.CityEscort != null && s.CityEscort.ReturnCashDetached ? s.Cash : 0L)
                    : s.Cash + Inventory.Value(s.Cargo)) +
                    (s.CityEscort == null ? 0L : s.CityEscort.ReservedCash + s.CityEscort.CommissionReserved));
            int amount = WorkingCapitalRules.Grant(
                depot.Cash, depotValue, town.Town.Gold,
                CityModel.TreasuryFloor(Config.MinCityTreasury, town.Town.Gold),
                WorkingCapitalTarget(depot), day, Config.CitySeed,
                activity.Sum(e => e.Profit), activity.Where(e => e.Kind == "销售").Sum(e => e.Amount),
                depot.CapitalGrants);
            // A zero result means no gold moves. Otherwise the treasury, depot cash, grant list
            // and ledger are all updated together.
            if (amount == 0) return;
            town.Town.ChangeGold(-amount);
            depot.Cash += amount;
            depot.CapitalGrants.Add(new CapitalGrant { Day = day, Amount = amount });
            Record(depot, null, town, null, "城市周转投入", 0, 0, amount, 0, 0,
                "真实城市金库拨款；每日及近7日限额，个人份额不变");
        }

        /// <summary>
        /// Returns the amount added, or 0 when the feature is disabled or the depot or town does
        /// not qualify.
        /// </summary>
        internal int EnsureCityContractFloat(Depot depot)
        {
            if (!Config.Enabled || depot == null || !depot.IsPublic || depot.IsPurchased) return 0;
            // The list is created on demand so the rules below never receive null.
            if (depot.ContractFloats == null) depot.ContractFloats = new List<CapitalGrant>();
            Settlement town = Place(depot.TownId);
            if (town == null || town.Town == null || town.IsUnderSiege) return 0;
            int budget = PlayerTaskRules.DispatchBudget(Config, true);
            // Cash already owned by the player is excluded, and the result is floored at 0.
            long available = Math.Max(0L, (long)depot.Cash - depot.PlayerFunds);
            int day = (int)(Hour / 24d);
            int floor = CityModel.TreasuryFloor(Config.MinCityTreasury, town.Town.Gold);
            // With no idle charter party, the treasury floor is raised by the AI operating gold
            // plus 200. The checked addition throws OverflowException instead of wrapping.
            if (IdleCharterParty(depot) == null) floor = checked(floor + Config.AiOperatingGold + 200);
            int amount = WorkingCapitalRules.ContractFloat(available, budget, town.Town.Gold, floor,
                day, depot.ContractFloats);
            // Caps the amount so depot cash cannot pass int.MaxValue: with cash at int.MaxValue −
            // 50 and an amount of 80, the amount becomes 50.
            if (amount > int.MaxValue - depot.Cash) amount = int.MaxValue - depot.Cash;
            // Covers a zero or negative result from the rules as well as a depot already at the
            // cap.
            if (amount <= 0) return 0;
            town.Town.ChangeGold(-amount);
            depot.Cash = checked(depot.Cash + amount);
            depot.ContractFloats.Add(new CapitalGrant { Day = day, Amount = amount });
            Record(depot, null, town, null, "合同周转预支", 0, 0, amount, 0, 0,
                "城市金库为可接合同预拨；每三日一次、每周上限两倍预算，个人份额不变");
            Log.Write("CITY FLOAT depot=" + depot.Id + " amount=" + amount + " cash=" + depot.Cash +
                " treasury=" + town.Town.Gold + " target=" + budget);
            return amount;
        }

        /// <summary>
        /// Holds only public fields and has no behavior of its own.
        /// </summary>
        private sealed class MixedPlanLine
        {
            public NationalOrder Order;
            public CityAllocation Allocation;
            public int Quantity;
            public int Price;
            public int Payment;
            public bool FromMarket;
            public Stock Sold;
        }

        private sealed class CityOffer
        {
            public int Tier;
            public int Operating;
            public int Purchases;
            public long Sales;
            public long Basis;
            public string Type;
            /// <summary>
            /// Handoffs starts as an empty list, so a newly built offer never has it null.
            /// </summary>
            public List<string> Handoffs = new List<string>();
        }

        /// <summary>
        /// A plain holder of three fields with no logic.
        /// </summary>
        private sealed class AutomaticPlan
        {
            internal List<string> Route;
            internal string Signature;
            internal string Contents;
        }
    }
}
