/*
 * Covers three jobs for the trade behavior. It saves and applies mod settings, then recalls open
 * shipments that the new settings no longer allow and trims each public depot's AI caravans to the
 * city limit. It runs a management status menu that can recall the player's caravans, list managed
 * depots or export a JSON diagnostic. It also runs the full loan cycle for borrowed task guards:
 * an eligibility check, the loan with a deposit, watching the roster, returning the guards and
 * retrying the refund. The parts share State, Config and the _faulted flag, and the
 * _changingTaskGuards flag keeps ObserveTaskGuards quiet while this code edits the roster itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;
using Newtonsoft.Json;

namespace CityTradeNetwork
{
    public sealed partial class TradeBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Applies ModConfiguration.Store.Current after a successful save, not the argument.
        /// PendingApply is cleared only on success. On failure the error is logged and shown, and
        /// the alert's callback reopens the settings page.
        /// </summary>
        void SaveModSettings(Settings next)
        {
            string error;
            if (!ModConfiguration.Store.TrySave(next, out error))
            {
                Log.Write(error);
                Alert("设置保存失败", error, OpenModSettings, "关闭");
                return;
            }
            ApplyConfiguration(ModConfiguration.Store.Current);
            ModConfiguration.PendingApply = false;
            InformationManager.DisplayMessage(new InformationMessage("城市商路设置已保存。"));
            OpenModSettings();
        }

        /// <summary>
        /// Runs a menu action so that any exception is logged with a MANAGEMENT UI prefix and shown
        /// as a red message instead of propagating into the UI.
        /// </summary>
        void SettingsUiAction(Action action)
        {
            try { action(); }
            catch (Exception ex)
            {
                Log.Write("MANAGEMENT UI: " + ex);
                InformationManager.DisplayMessage(new InformationMessage("管理操作未完成，请查看模组日志。", Colors.Red));
            }
        }

        /// <summary>
        /// Config is replaced by the normalized Copy() result and planning is invalidated on every
        /// call. The world-level recall and refresh runs only once State is initialized and the
        /// behavior is not faulted, and it runs inside Safe under the "ApplySettings" label.
        /// </summary>
        public void ApplyConfiguration(Settings settings)
        {
            Config = settings.Copy();
            Config.Normalize();
            InvalidatePlanning();
            if (!State.Initialized || _faulted) return;
            Safe("ApplySettings", delegate
            {
                IndexWorld();
                foreach (var s in State.Shipments.Where(delegate(Shipment x) { return !x.Closed; }))
                {
                    Depot d = State.FindDepot(s.DepotId);
                    // Because && binds tighter than ||, every open trip is recalled when the
                    // system is disabled. Otherwise only non-player-led trips from public depots
                    // are recalled, and only when the depot is unpurchased with the AI economy
                    // off, or when the city limit is 0. For example, with the system enabled, AI
                    // off, limit 3 and a purchased public depot, the trip stays.
                    if (!Config.Enabled || !s.PlayerLed && d.IsPublic && (!d.IsPurchased && !Config.AiEconomyEnabled || Config.MaxAiCaravansPerCity == 0))
                        RecallForSettings(s);
                }
                foreach (Depot d in State.Depots)
                {
                    // Needs and the automatic route are refreshed for every depot, public or not,
                    // before any trimming or idle handling.
                    RefreshNeeds(d);
                    RefreshAutomaticRoute(d);
                    if (d.IsPublic)
                    {
                        // Keeps the earliest-started MaxAiCaravansPerCity open AI trips and
                        // recalls the rest. With a limit of 2 and 5 open trips, the 3 with the
                        // latest StartHour are recalled. Trips recalled in the loop above are
                        // still not Closed, so they still count here.
                        List<Shipment> extra = State.Shipments.Where(delegate(Shipment s) { return !s.Closed && !s.PlayerLed && s.DepotId == d.Id; })
                            .OrderBy(delegate(Shipment s) { return s.StartHour; }).Skip(Config.MaxAiCaravansPerCity).ToList();
                        foreach (Shipment e in extra) RecallForSettings(e);
                    }
                    // Idle caravans are handled last, after this depot's trips have been recalled.
                    ManageIdleCaravans(d);
                }
                Log.Write("SETTINGS APPLIED enabled=" + Config.Enabled + " ai=" + Config.AiEconomyEnabled + " cityLimit=" + Config.MaxAiCaravansPerCity);
            });
        }

        /// <summary>
        /// For a chartered trip, the charter escort is stopped before the charter command is set to
        /// "return". The trip is then marked Returning and unpaused. Only non-player-led trips are
        /// flagged NeedsDispatch. The quest text names the home depot's town.
        /// </summary>
        void RecallForSettings(Shipment trip)
        {
            if (trip.Charter != null)
            {
                StopCharterEscort(trip);
                trip.Charter.Command = "return";
            }
            trip.Returning = true;
            trip.Paused = false;
            trip.Status = trip.PlayerLed ? "设置已变更，请返城交付" : "设置已变更，返城清算";
            if (!trip.PlayerLed) trip.NeedsDispatch = true;
            UpdateQuest(trip, "贸易设置已变更，请返回 " + PlaceName(State.FindDepot(trip.DepotId).TownId) + " 清点货物并结算。");
        }

        /// <summary>
        /// The header line shows the faulted state first, then whether the system is enabled,
        /// followed by counts of public depots, open shipments, ledger entries and the sum of
        /// TotalTrips settled across all depots.
        /// </summary>
        void OpenManagementStatus()
        {
            int open = State.Shipments.Count(delegate(Shipment s) { return !s.Closed; });
            string text = (_faulted ? "异常暂停" : Config.Enabled ? "系统已启用" : "系统已停用") +
                " · 公共商栈 " + State.Depots.Count(delegate(Depot d) { return d.IsPublic; }) +
                " · 在途订单 " + open + "\n账本 " + State.Ledger.Count + " 笔 · 已结算 " + State.Depots.Sum(delegate(Depot d) { return d.TotalTrips; }) + " 趟\n" +
                "MCM 入口：" + (OptionalMcm.Available ? "已注册" : "未加载，可继续使用本页") +
                "\n个人设置：" + ModConfiguration.Store.UserPath;
            // The final true argument and OpenModSettings are passed to Choose along with the
            // three rows; any other selection value ends the handler without action.
            Choose("城市商路 · 运行状态", text,
                new[] { Row("export", "导出运行诊断", "保存状态计数和设置，便于排查问题"), Row("recall", "召回我的全部商队", "保留货物和账目；暂停这些商栈的自动派遣"), Row("owned", "查看我管理的商栈") },
                delegate(object value)
                {
                    string choice = (string)value;
                    if (choice == "export") { ExportManagementReport(); return; }
                    if (choice == "recall")
                    {
                        // Recall is refused while faulted, so caravans are not changed until
                        // diagnostics are exported.
                        if (_faulted) { Alert("异常暂停", "请先导出诊断并保留存档，当前不修改商队。", OpenManagementStatus, "关闭"); return; }
                        // AutoDispatch is turned off on every depot the player can manage and also
                        // on the depot of each open PlayerOwned trip, even if that depot is not in
                        // the managed set.
                        foreach (Depot d in State.Depots.Where(CanManage)) d.AutoDispatch = false;
                        foreach (Shipment s in State.Shipments.Where(delegate(Shipment x) { return !x.Closed && x.PlayerOwned; }))
                        {
                            State.FindDepot(s.DepotId).AutoDispatch = false; RecallForSettings(s);
                        }
                        // The world is re-indexed before idle caravans are managed on every depot.
                        // The status page then reopens so its counts reflect the recall.
                        IndexWorld();
                        foreach (Depot d in State.Depots) ManageIdleCaravans(d);
                        OpenManagementStatus();
                        return;
                    }
                    if (choice != "owned") return;
                    if (_faulted) { Alert("异常暂停", "商栈操作已暂停，请先导出诊断。", OpenManagementStatus, "关闭"); return; }
                    // Lists every managed depot, wherever the player is.
                    Choose("我管理的商栈", "异地可查看资料；资金和货物存取需要亲自到当地。",
                        State.Depots.Where(delegate(Depot d) { return CanManage(d); })
                        .Select(delegate(Depot d) { return Row(d, PlaceName(d.TownId) + " · 城市商栈"); }),
                        delegate(object selected) { OpenDepot((Depot)selected); }, OpenManagementStatus);
                }, OpenModSettings, true);
        }

        /// <summary>
        /// Builds an anonymous object and serializes it with Newtonsoft as indented JSON. It holds
        /// overall counts, the stored config and its last error, performance and compatibility
        /// reports, several State collections, every shipment with a city escort, and a detailed
        /// snapshot of each open trip.
        /// </summary>
        void ExportManagementReport()
        {
            var report = new
            {
                Generated = DateTime.Now.ToString("s"), Target = "v1.4.8 / 119303", Faulted = _faulted,
                Config = ModConfiguration.Store.Current, ConfigError = ModConfiguration.Store.LastError,
                PublicDepots = State.Depots.Count(d => d.IsPublic), PlayerDepots = State.Depots.Count(d => !d.IsPublic),
                ActiveTrips = State.Shipments.Count(s => !s.Closed), ClosedTrips = State.Shipments.Count(s => s.Closed),
                LedgerEntries = State.Ledger.Count, PrunedEntries = State.PrunedEntries,
                McmRegistered = OptionalMcm.Available, Build = "eight-stage-20261024.36-dev",
                Performance = PerformanceReport(),
                PlayerProtection = PlayerProtectionCompatibility.Report(),
                Houses = State.Houses, NationalOrders = State.NationalOrders, Logistics = State.Logistics,
                NationalMarkets = State.NationalMarkets, CityConsumption = State.CityConsumption,
                ConsumptionStartedHour = State.ConsumptionStartedHour, NationalDemands = State.NationalDemands,
                CityEscortReputation = State.CityEscortReputation, CityEscortReputationByKingdom = State.CityEscortReputationByKingdom,
                CityEscortContracts = State.Shipments.Where(s => s.CityEscort != null).Select(s => new { s.Id, s.DepotId, s.PartyId, s.Closed, s.Cash, s.CityEscort }).ToList(),
                Trips = State.Shipments.Where(s => !s.Closed).Select(s => {
                    // Party, depot or arrival settlement may be null. Every derived field checks
                    // for this and yields null, and Battle yields false. Supply is built only when
                    // both party and depot exist, and its day window uses the party's current
                    // settlement, or the home town when it is in none.
                    MobileParty party = Party(s); Depot depot = State.FindDepot(s.DepotId);
                    Settlement arrival = Place(s.ArrivalLocationId);
                    return new { s.Id, s.PartyId, s.DepotId, s.Status, s.PlayerLed, s.CityTask, s.QuestCancelled,
                        s.Paused, s.Returning, s.Stop, RewardVersion = s.RewardVersion, StopRewards = s.StopRewards,
                        CargoRewardPercent = s.CargoRewardPercent, RewardCarryover = s.RewardCarryover,
                        RewardCargoValue = s.RewardCargoValue, RewardLostValue = s.RewardLostValue,
                        RewardTradedValue = s.RewardTradedValue, RewardDue = s.RewardDue, RewardPaid = s.RewardPaid,
                        RewardSettled = s.RewardSettled, PlayerStops = s.PlayerStops,
                        TaskEscort = s.TaskEscort, Charter = s.Charter, OperatingReserve = s.OperatingReserve,
                        Cash = s.Cash, PrivateCash = s.PrivateCash,
                        ResupplyTargetId = s.ResupplyTargetId, ResupplyArrivalId = s.ResupplyArrivalId,
                        ResupplyLastAttempt = s.ResupplyLastAttempt, ResupplyFailedId = s.ResupplyFailedId,
                        ResupplyRetryAfter = s.ResupplyRetryAfter, ResupplyGoal = s.ResupplyGoal,
                        SupplyPrepared = s.SupplyPrepared,
                        Supply = party == null || depot == null ? null : new { AvailableFood = AvailableFood(party),
                            DailyFood = SupplyDaily(party), Days = SupplyWindowDays(s, party, party.CurrentSettlement ?? Place(depot.TownId)),
                            Capacity = party.InventoryCapacity, Weight = CargoWeight(party) },
                        MapName = party == null ? null : party.Name.ToString(), Route = s.Route, Visited = s.Visited,
                        ArrivalLocationId = s.ArrivalLocationId, LastArrival = s.LastArrival, NeedsDispatch = s.NeedsDispatch,
                        DwellHours = Hour - s.LastArrival,
                        GateDistance = party == null || arrival == null ? (double?)null : (party.GetPosition2D - arrival.GatePosition.ToVec2()).Length,
                        Position = party == null ? null : party.GetPosition2D.ToString(),
                        TradingStop = party == null || depot == null || ResolveTradingStop(s, party) == null ? null : ResolveTradingStop(s, party).StringId,
                        Home = depot == null ? null : depot.TownId,
                        Location = party == null || party.CurrentSettlement == null ? null : party.CurrentSettlement.StringId,
                        Target = party == null || party.TargetSettlement == null ? null : party.TargetSettlement.StringId,
                        Behavior = party == null ? null : party.DefaultBehavior.ToString(),
                        ShortBehavior = party == null ? null : party.ShortTermBehavior.ToString(),
                        Battle = party != null && party.Party.MapEvent != null };
                }).ToList() };
            try {
                // The log directory is created if missing. The timestamp in the file name goes
                // down to milliseconds, so repeated exports get separate files. UTF8Encoding(true)
                // writes a byte-order mark.
                Directory.CreateDirectory(Log.DirectoryPath);
                string path = Path.Combine(Log.DirectoryPath, "management-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".json");
                File.WriteAllText(path, JsonConvert.SerializeObject(report, Formatting.Indented), new System.Text.UTF8Encoding(true));
                // The alert shows the written path. Any failure in these steps is logged and its
                // message shown instead.
                Alert("诊断已导出", path, OpenManagementStatus, "关闭");
            } catch (Exception ex) { Log.Write("MANAGEMENT EXPORT: " + ex); Alert("导出失败", ex.Message, OpenManagementStatus, "关闭"); }
        }

        /// <summary>
        /// Returns null when the depot is null, its town cannot be resolved or the town has no
        /// culture. Otherwise it returns that culture's CaravanGuard.
        /// </summary>
        CharacterObject TaskGuardType(Depot depot)
        {
            Settlement town = depot == null ? null : Place(depot.TownId);
            return town == null || town.Culture == null ? null : town.Culture.CaravanGuard;
        }

        /// <summary>
        /// Returns true with no reason when the player can manage the depot or there is no main
        /// party. Otherwise checks run in order: an escort still out on any shipment blocks the
        /// loan, a party already at MinimumPeople passes, and then gold, guard type and party size
        /// limit are checked in turn.
        /// </summary>
        internal bool CanStartTaskEscort(Depot depot, out string reason)
        {
            reason = null;
            MobileParty party = MobileParty.MainParty;
            if (CanManage(depot) || party == null) return true;
            if (State.Shipments.Any(delegate(Shipment s) { return s.TaskEscort != null && !s.TaskEscort.ReturnedToDepot; }))
                reason = "请先返还上次任务仍在队的商栈护卫。";
            else if (party.MemberRoster.TotalManCount >= TaskEscortRules.MinimumPeople) return true;
            else if (Hero.MainHero.Gold < TaskEscortRules.DepositAmount) reason = "队伍不足20人，借20名护卫需要800第纳尔押金。";
            else if (TaskGuardType(depot) == null) reason = "本城可用护卫兵种尚未载入。";
            else if (party.MemberRoster.TotalManCount + TaskEscortRules.LoanPeople > party.Party.PartySizeLimit)
                reason = "借用整队20名护卫会超过部队人数上限，请先腾出名额或自行补足20人。";
            // Only the branch where the party is already large enough returns true early; every
            // other path passes when no reason was set.
            return reason == null;
        }

        void StartTaskEscort(Shipment trip)
        {
            // Returns without a loan for non-city tasks, trips that already have an escort, or
            // parties already at MinimumPeople. A failed eligibility check throws with its reason.
            if (!trip.CityTask || trip.TaskEscort != null || MobileParty.MainParty.MemberRoster.TotalManCount >= TaskEscortRules.MinimumPeople) return;
            Depot depot = State.FindDepot(trip.DepotId);
            string reason; if (!CanStartTaskEscort(depot, out reason)) throw new InvalidOperationException(reason);
            CharacterObject type = TaskGuardType(depot);
            TroopRoster roster = MobileParty.MainParty.MemberRoster;
            int goldBefore = Hero.MainHero.Gold;
            // The contract is created from the guard troop id and a local copy of the hero's gold
            // passed by reference. The real gold is changed only further down.
            TaskEscortContract escort = TaskEscortRules.Begin(type.StringId, ref goldBefore);
            // While the flag is set, ObserveTaskGuards returns at once, so the loan's own roster
            // addition is not seen as a guard change. The finally block clears the flag even if
            // AddToCounts throws.
            _changingTaskGuards = true;
            try { roster.AddToCounts(type, TaskEscortRules.LoanPeople, false, 0, 0, true, -1); }
            finally { _changingTaskGuards = false; }
            // The deposit is taken only after the guards are in the roster.
            Hero.MainHero.ChangeHeroGold(-TaskEscortRules.DepositAmount);
            // The baseline counts every troop of that type in the roster, including any of the
            // same type the player already had.
            escort.ObservedCount = roster.GetTroopCount(type);
            trip.TaskEscort = escort;
            Log.Write("TASK ESCORT issued trip=" + trip.Id + " troop=" + type.StringId + " borrowed=20 observed=" + escort.ObservedCount);
            Record(depot, trip, Place(depot.TownId), null, "护卫押金托管", TaskEscortRules.LoanPeople, TaskEscortRules.CostPerGuard, TaskEscortRules.DepositAmount, 0, 0, "玩家交押金；独立托管，不进入商栈可花资金。");
        }

        /// <summary>
        /// For each escort not yet returned, resolves the troop by id and passes its current count
        /// in the main roster to Observe. Escorts whose troop type cannot be resolved are skipped.
        /// Nothing runs while the roster is being edited or before the session is ready.
        /// </summary>
        internal void ObserveTaskGuards()
        {
            if (_changingTaskGuards || !SessionReady || MobileParty.MainParty == null) return;
            foreach (Shipment trip in State.Shipments.Where(delegate(Shipment t) { return t.TaskEscort != null && !t.TaskEscort.ReturnedToDepot; }))
            {
                CharacterObject type = MBObjectManager.Instance.GetObject<CharacterObject>(trip.TaskEscort.TroopId);
                if (type != null) TaskEscortRules.Observe(trip.TaskEscort, MobileParty.MainParty.MemberRoster.GetTroopCount(type));
            }
        }

        void FinishTaskEscort(Shipment trip)
        {
            TaskEscortContract escort = trip.TaskEscort;
            if (escort == null || escort.ReturnedToDepot) return;
            // Observes first so that losses since the last observation are recorded before the
            // count taken below. A missing troop type throws and leaves the deposit and contract
            // untouched.
            ObserveTaskGuards();
            TroopRoster roster = MobileParty.MainParty.MemberRoster;
            CharacterObject type = MBObjectManager.Instance.GetObject<CharacterObject>(escort.TroopId);
            if (type == null) throw new InvalidOperationException("护卫兵种缺失，保留押金和合同，请恢复对应兵种后返城。");
            // Returns no more than the contract's active count, nor more than are present. With 20
            // active and 14 of that troop in the roster, 14 go back.
            int guardsReturned = Math.Min(escort.ActiveCount, roster.GetTroopCount(type));
            int troopIndex = roster.FindIndexOfTroop(type);
            // Wounded are part of the total, so the wounded removed are capped at guardsReturned. With
            // guardsReturned 5 and 8 wounded, 5 wounded go. If the troop is not in the roster, none are
            // removed.
            int woundedRemoved = troopIndex < 0 ? 0 : Math.Min(guardsReturned, roster.GetElementCopyAtIndex(troopIndex).WoundedNumber);
            _changingTaskGuards = true;
            // Negative counts remove the guards along with their share of the wounded. Nothing is
            // removed when none are left, but Return and the refund attempt still run.
            try { if (guardsReturned > 0) roster.AddToCounts(type, -guardsReturned, false, -woundedRemoved, 0, true, -1); }
            finally { _changingTaskGuards = false; }
            TaskEscortRules.Return(escort, guardsReturned);
            RetryTaskEscortRefund(trip);
            Notice("护卫已离队：归还" + guardsReturned + "，损失" + escort.Lost + "，扣押金" + escort.LossDue + "，应退" + escort.RefundDue + "第纳尔。");
        }

        /// <summary>
        /// Acts only on an escort that has been returned but not yet settled, and needs the depot
        /// and main hero. Refund works on local copies by reference. Depot cash is written back
        /// every time, while the player receives gold only if the refund raised it.
        /// </summary>
        void RetryTaskEscortRefund(Shipment trip)
        {
            TaskEscortContract escort = trip.TaskEscort;
            if (escort == null || !escort.ReturnedToDepot || escort.Settled) return;
            Depot depot = State.FindDepot(trip.DepotId);
            if (depot == null || Hero.MainHero == null) return;
            int playerGold = Hero.MainHero.Gold, originalGold = playerGold, depotCash = depot.Cash;
            int cityLossBefore = escort.LossPaidToCity;
            TaskEscortRules.Refund(escort, ref playerGold, ref depotCash);
            depot.Cash = depotCash;
            if (playerGold > originalGold)
            {
                Hero.MainHero.ChangeHeroGold(playerGold - originalGold);
                Record(depot, trip, Place(depot.TownId), null, "退还护卫押金", 0, 0, playerGold - originalGold, 0, 0, "独立押金返还，不扣经营资金；满额余额保留待退。");
            }
            // Only the increase from this call is recorded. If LossPaidToCity goes from 0 to 120,
            // a 120 compensation entry is written.
            if (escort.LossPaidToCity > cityLossBefore)
                Record(depot, trip, Place(depot.TownId), null, "护卫损失赔偿", escort.Lost, TaskEscortRules.CostPerGuard, escort.LossPaidToCity - cityLossBefore, 0, 0, "押金中实际扣除，归城市公共资金。");
        }

        /// <summary>
        /// Also visits unsettled escorts that were never returned; the single-trip method exits
        /// early for those.
        /// </summary>
        void RetryTaskEscortRefunds()
        {
            foreach (Shipment trip in State.Shipments.Where(delegate(Shipment s) { return s.TaskEscort != null && !s.TaskEscort.Settled; }))
                RetryTaskEscortRefund(trip);
        }

        /// <summary>
        /// True only in a ready session with the player inside the depot's home town, allowed
        /// there, and with at least one closed trip of this depot whose escort is still out.
        /// </summary>
        internal bool CanReturnClosedTaskEscort(Depot depot)
        {
            Settlement home = depot == null ? null : Place(depot.TownId);
            return SessionReady && home != null && MobileParty.MainParty != null &&
                   Settlement.CurrentSettlement == home && IsAllowed(home, MobileParty.MainParty, home) &&
                   State.Shipments.Any(delegate(Shipment s)
                   { return s.Closed && s.DepotId == depot.Id && s.TaskEscort != null && !s.TaskEscort.ReturnedToDepot; });
        }

        internal void ReturnClosedTaskEscort(Depot depot)
        {
            if (!CanReturnClosedTaskEscort(depot)) throw new InvalidOperationException("请本人返回原城市商栈归还未结清的借用护卫。");
            // ToList snapshots the matches first, because FinishTaskEscort sets ReturnedToDepot,
            // which is one of this filter's conditions.
            foreach (Shipment trip in State.Shipments.Where(delegate(Shipment s)
            { return s.Closed && s.DepotId == depot.Id && s.TaskEscort != null && !s.TaskEscort.ReturnedToDepot; }).ToList())
                FinishTaskEscort(trip);
        }

        /// <summary>
        /// A trip with no escort gets a plain notice. Otherwise the text shows returned and lost
        /// counts, or the count still in the party, plus the refund paid and the amount still held.
        /// </summary>
        internal string TaskEscortText(Shipment trip)
        {
            TaskEscortContract escort = trip.TaskEscort;
            return escort == null ? "未借护卫，个人队伍照常保留并计薪。" :
                "商栈借用护卫（免玩家每日工资）：" + (escort.ReturnedToDepot ? "已归还" + escort.Returned + "，损失" + escort.Lost : "在队" + escort.ActiveCount + "/20") + "；押金800，已退" + escort.RefundPaid + "，独立托管余额" + escort.Held + "。";
        }

        /// <summary>
        /// Receipts live only in the per-session dictionary keyed by trip id, so after loading a
        /// save the fallback text is shown.
        /// </summary>
        internal string LastPlayerStopReceipt(Shipment trip)
        {
            string receipt;
            return trip != null && _playerStopReceipts.TryGetValue(trip.Id, out receipt)
                ? receipt : "本次会话暂无交易回执；已保存的结算金额见任务详情。";
        }

        /// <summary>
        /// Throws the reason when trading is not allowed at this stop. City-escort trips use the
        /// city station path, and all others trade at the player's current settlement.
        /// </summary>
        internal string ExecutePlayerStation(Shipment trip)
        {
            string reason;
            if (!CanTradePlayerStop(trip, out reason))
                throw new InvalidOperationException(reason);
            if (trip.CityEscort != null)
                return ExecuteCityStationFeedback(trip);
            return ExecutePlayerStopFeedback(trip, Settlement.CurrentSettlement);
        }
    }
}
