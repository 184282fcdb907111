/*
 * Runs a player-led trade stop and turns what it changed into receipts. ExecutePlayerStopFeedback
 * and ExecuteCityStationFeedback take a snapshot of the ledger sequence and the trip's counters,
 * run the stop, and then gather this shipment's ledger entries that are newer than the snapshot.
 * From these they build a full receipt kept in _playerStopReceipts, a short message and a dialog.
 * If the stop is unfinished, a dialog offers ExecutePlayerAdjustment, which leaves the stop with
 * whatever was actually traded. All three methods share _playerStopExecuting to refuse re-entry,
 * and each clears it in a finally block. The remaining methods keep the map tracking markers in
 * line with the active shipment and cache supply rates and supply-window estimates by hour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Inventory;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.SaveSystem;

namespace CityTradeNetwork
{
    public sealed partial class TradeBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Leaves the current stop and keeps only the trade actually done. Trips with a CityEscort
        /// get an escort receipt. Other trips get a receipt showing how much accrued reward
        /// AdjustPlayerStop added. Both kinds of receipt overwrite the stored receipt for the trip
        /// and open an Alert.
        /// </summary>
        internal void ExecutePlayerAdjustment(Shipment trip)
        {
            // Refuses to run while another stop action holds the flag, for example when a dialog
            // callback fires during processing.
            if (_playerStopExecuting)
                throw new InvalidOperationException("本站交易正在执行，请稍候。");
            string error;
            if (!CanTradePlayerStop(trip, out error))
                throw new InvalidOperationException(error);
            // Read before AdjustPlayerStop runs, so the non-escort receipt names the settlement
            // being left.
            Settlement stopPlace = Settlement.CurrentSettlement;
            if (trip.CityEscort != null)
            {
                // The flag is set only after both checks pass, so a check that throws leaves it
                // unset and needs no finally.
                _playerStopExecuting = true;
                try
                {
                    AdjustPlayerStop(trip);
                    string escortReceipt = "本站已履约，按实际成交离站。\n" + CityEscortText(trip) + "\n下一站：" + PlaceName(NextStop(trip));
                    _playerStopReceipts[trip.Id] = escortReceipt;
                    Notice("本站已履约，下一站：" + PlaceName(NextStop(trip)));
                    // An escort stop is always reported as advanced here, so true is passed. When
                    // no continuation comes back, the Alert button reads as a plain close instead
                    // of continue.
                    Action continuation = CharterReceiptContinuation(trip, true);
                    Alert("本站已处理", escortReceipt, continuation, continuation == null ? "关闭" : "继续自动护送");
                }
                finally { _playerStopExecuting = false; }
                // The return sits inside the try, so the finally still clears the flag before
                // control leaves.
                return;
            }
            // Earned reward and next stop are recorded before the adjustment so the receipt can
            // show the difference. For example, 1,200 before and 1,500 after shows 300. Math.Max
            // turns a drop into 0.
            long earnedBefore = TaskRewards.Earned(trip);
            string nextBefore = NextStop(trip);
            _playerStopExecuting = true;
            try
            {
                AdjustPlayerStop(trip);
                string receipt = stopPlace.Name + " · 已离站\n\n已放弃未完成货量。\n本站新增应计报酬："
                                 + Math.Max(0, TaskRewards.Earned(trip) - earnedBefore).ToString("N0")
                                 + " 第纳尔\n本趟应计报酬：" + TaskRewards.Earned(trip).ToString("N0")
                                 + " 第纳尔；返城交接后统一结算。\n下一站：" + PlaceName(NextStop(trip));
                _playerStopReceipts[trip.Id] = receipt;
                InformationManager.DisplayMessage(new InformationMessage("本站已处理，下一站：" + PlaceName(NextStop(trip)) + "；报酬见结算回执。"));
                // The continuation is told whether the next stop actually changed, comparing the
                // id recorded before the adjustment with the one after it.
                Action receiptContinuation = CharterReceiptContinuation(trip, nextBefore != NextStop(trip));
                Alert("本站已处理", receipt, receiptContinuation, receiptContinuation == null ? "关闭" : "继续自动护送");
            }
            finally { _playerStopExecuting = false; }
        }

        /// <summary>
        /// Processes the stop at location and reports it three ways: a stored full receipt, an
        /// on-screen message, and either an Alert or a leave-stop inquiry. Returns a one-line
        /// status for the caller. Throws if another stop action is running, if the trip is null or
        /// closed, or if location is null.
        /// </summary>
        internal string ExecutePlayerStopFeedback(Shipment trip, Settlement location)
        {
            if (_playerStopExecuting)
                throw new InvalidOperationException("本站交易正在执行，请稍候。");
            if (trip == null || trip.Closed)
                throw new InvalidOperationException("本次委托已结束，请查看结算记录。");
            if (location == null)
                throw new InvalidOperationException("请先进入本次任务的交易城市。");
            // Everything ProcessStop writes is found afterwards by filtering the ledger to entries
            // with a sequence above this value and this shipment's id. The counts and amounts
            // recorded here are the baselines for the before-and-after differences.
            long sequence = State.Sequence;
            int beforeVisited = trip.Visited.Count;
            long beforeReward = trip.RewardPaid;
            long beforeEarned = TaskRewards.Earned(trip);
            // The refund comes from Charter if there is one, otherwise from TaskEscort, otherwise
            // it is 0. The same choice is repeated after ProcessStop, so the difference always
            // compares one source.
            int beforeRefund = trip.Charter != null ? trip.Charter.RefundPaid : trip.TaskEscort != null ? trip.TaskEscort.RefundPaid : 0;
            _playerStopExecuting = true;
            try
            {
                ProcessStop(trip, location);
                List<LedgerEntry> entries = State.Ledger.Where(e => e.Sequence > sequence && e.ShipmentId == trip.Id).ToList();
                // The kind shared with the handover list below is counted both in sales and in the
                // return-handover lines of a closed receipt.
                List<LedgerEntry> sales = entries.Where(e => e.Kind == "销售" || e.Kind == "返城需求收购").ToList();
                List<LedgerEntry> purchases = entries.Where(e => e.Kind == "采购").ToList();
                List<LedgerEntry> supplies = entries.Where(e => e.Kind == "本站补给").ToList();
                List<LedgerEntry> handovers = entries.Where(e => e.Kind == "返城委托收购" || e.Kind == "返城自运收购" || e.Kind == "返城需求收购").ToList();
                // Only sales and purchases count as trading. Supply entries alone do not set
                // didTrade.
                bool didTrade = sales.Count + purchases.Count > 0;
                // The stop counts as complete if the trip closed, the visited count grew, or the
                // next stop is no longer this town.
                bool completed = trip.Closed || trip.Visited.Count > beforeVisited || NextStop(trip) != location.StringId;
                // The status is chosen in this order: closed, then completed, then partial trade,
                // then untouched.
                string status = trip.Closed ? "返城交接已完成" : completed ? "本站已完成" : didTrade ? "部分成交 · 本站尚未完成" : "本站尚未完成";
                int refundPaidAfter = trip.Charter != null ? trip.Charter.RefundPaid : trip.TaskEscort != null ? trip.TaskEscort.RefundPaid : 0;
                string receiptBody = location.Name + " · " + status + "\n\n"
                                     + ReceiptLines("交货", sales) + "\n"
                                     + ReceiptLines("采购", purchases)
                                     + "\n售货收入：" + sales.Sum(e => e.Amount).ToString("N0")
                                     + "；采购支出：" + purchases.Sum(e => e.Amount).ToString("N0")
                                     + "\n本站补给：" + supplies.Sum(e => e.Quantity) + "件，费用 "
                                     + supplies.Sum(e => e.Amount).ToString("N0")
                                     + " 第纳尔\n商队账户余额：" + trip.Cash.ToString("N0")
                                     + " 第纳尔\n路线进度："
                                     + (trip.CityTask && trip.RewardVersion >= 3
                                         ? TaskRewards.ServedCount(trip)
                                         : trip.Visited.Count) + " / " + trip.Route.Count + " 站";
                string formalSummary;
                // A closed trip's receipt adds return handovers, the reward and refund paid during
                // this call (both clamped at 0), the reward totals, and charter people and deposit
                // figures when a charter exists.
                if (trip.Closed)
                {
                    formalSummary = receiptBody + "\n" + ReceiptLines("返城入库", handovers)
                                    + "\n本次到账报酬：" + Math.Max(0, trip.RewardPaid - beforeReward).ToString("N0")
                                    + "；本次退回押金：" + Math.Max(0, refundPaidAfter - beforeRefund).ToString("N0")
                                    + " 第纳尔\n任务报酬总计：应计 " + trip.RewardDue.ToString("N0")
                                    + "，实付 " + trip.RewardPaid.ToString("N0")
                                    + (trip.Charter == null ? "" :
                                       "\n受托人员：出发 " + trip.Charter.InitialPeople + "，损失 " + trip.Charter.LostPeople
                                       + "；押金扣款 " + trip.Charter.LossDue + "，应退 " + trip.Charter.RefundDue + "，已退 " + trip.Charter.RefundPaid)
                                    + "\n完整合同和资金明细可在商队详情、季度账本复查。";
                }
                else
                {
                    // An open trip's receipt shows the accrued reward added at this stop and the
                    // total for the trip. It then shows the next stop if the stop completed, or
                    // trip.Status as the reason it did not.
                    formalSummary = receiptBody + "\n本站新增应计报酬："
                                    + Math.Max(0L, TaskRewards.Earned(trip) - beforeEarned).ToString("N0")
                                    + "；本趟应计："
                                    + TaskRewards.Earned(trip).ToString("N0")
                                    + " 第纳尔\n"
                                    + (completed ? "下一站：" + PlaceName(NextStop(trip)) : "未完成原因：" + trip.Status)
                                    + "\n途中报酬为待结算金额，返城交接后才支付。";
                }
                // The full receipt replaces any earlier one for this trip id. The shorter body
                // built below is used only for the dialog.
                _playerStopReceipts[trip.Id] = formalSummary;
                string body = location.Name + " · " + status
                              + "\n交货 " + sales.Sum(e => e.Quantity) + " 件 · 采购 "
                              + purchases.Sum(e => e.Quantity) + " 件";
                if (trip.Closed)
                {
                    body += "\n本次到账报酬 " + Math.Max(0, trip.RewardPaid - beforeReward).ToString("N0")
                            + " · 退回押金 " + Math.Max(0, refundPaidAfter - beforeRefund).ToString("N0") + " 第纳尔";
                    if (trip.Charter != null)
                        body += "\n人员损失 " + trip.Charter.LostPeople + "/" + trip.Charter.InitialPeople
                                + " · 押金扣除 " + trip.Charter.LossDue;
                    if (trip.TaskEscort != null)
                        body += "\n借用护卫损失 " + trip.TaskEscort.Lost + " · 押金扣除 " + trip.TaskEscort.LossDue;
                    // The unpaid remainder is shown only for city tasks and only when the reward
                    // due exceeds the reward paid.
                    if (trip.CityTask && trip.RewardDue > trip.RewardPaid)
                        body += "\n报酬未支付部分 " + (trip.RewardDue - trip.RewardPaid).ToString("N0") + " 第纳尔（受公共资金或钱包额度限制）。";
                    // The outstanding refund is due minus paid, taken from the same
                    // Charter-then-TaskEscort choice. It is listed only when positive.
                    long refundDue = trip.Charter != null ? trip.Charter.RefundDue - trip.Charter.RefundPaid
                                                          : trip.TaskEscort != null ? trip.TaskEscort.RefundDue - trip.TaskEscort.RefundPaid : 0;
                    if (refundDue > 0)
                        body += "\n待退押金 " + refundDue.ToString("N0") + " 第纳尔。";
                }
                else
                {
                    if (trip.CityTask)
                        body += "\n本站新增报酬 "
                                + Math.Max(0L, TaskRewards.Earned(trip) - beforeEarned).ToString("N0")
                                + " · 本趟待结 " + TaskRewards.Earned(trip).ToString("N0") + " 第纳尔";
                    body += "\n" + (completed ? "下一站：" + PlaceName(NextStop(trip)) : "未完成原因：" + trip.Status);
                }
                InformationManager.DisplayMessage(new InformationMessage(
                    status + "：" + location.Name
                    + (trip.Closed ? "，报酬及押金见结算明细。" : completed ? "，下一站 " + PlaceName(NextStop(trip)) + "。" : "，请查看交易明细。")));
                // The coin sound plays when something was traded, or when closing paid out a
                // reward or refund. If the sound fails, the failure is logged and processing
                // continues.
                if (didTrade || (trip.Closed && (trip.RewardPaid > beforeReward || refundPaidAfter > beforeRefund)))
                {
                    try { SoundEvent.PlaySound2D("event:/ui/notification/coins_positive"); }
                    catch (Exception ex) { Log.Write("TASK RECEIPT sound unavailable: " + ex.Message); }
                }
                Action receiptContinuation = CharterReceiptContinuation(trip, completed);
                PlayerStopPlan plan = PlayerPlan(trip, location.StringId);
                // The leave-stop inquiry appears only for an unfinished outbound stop whose plan
                // for this town was attempted but not completed. Otherwise the plain Alert is
                // shown. The affirmative callback catches anything ExecutePlayerAdjustment throws,
                // such as the re-entry guard or a failed CanTradePlayerStop, and shows it as a
                // notice.
                if (!completed && !trip.Returning && plan != null && plan.Attempted && !plan.Completed)
                {
                    InformationManager.ShowInquiry(new InquiryData(
                        "本站交易未完成 · 确认离站",
                        body + "\n\n可放弃缺口，按实际成交离站；也可留城补货后重试。",
                        true,
                        true,
                        PlayerTaskRules.HasTrade(plan) ? "按实际成交离站" : "跳过本站",
                        "留城重试",
                        () => { try { ExecutePlayerAdjustment(trip); } catch (Exception ex) { Notice(ex.Message); } },
                        null), true, false);
                }
                else
                {
                    Alert(status, body, receiptContinuation, receiptContinuation == null ? "关闭" : "继续自动护送");
                }
                // The returned text follows the same three cases as the message: a closed trip
                // points to the task record, a completed stop names the next stop, and an
                // unfinished stop gives trip.Status.
                return status + (trip.Closed ? "；明细可在任务记录查看。"
                    : completed ? "；下一站：" + PlaceName(NextStop(trip)) : "：" + trip.Status);
            }
            finally { _playerStopExecuting = false; }
        }

        /// <summary>
        /// City-escort version of the stop feedback. It dereferences trip.CityEscort directly, so
        /// the trip must have one. It sets the flag before any other work, and a detected accident
        /// replaces normal stop processing. Completion is measured by growth in CompletedStops.
        /// </summary>
        private string ExecuteCityStationFeedback(Shipment trip)
        {
            if (_playerStopExecuting)
                throw new InvalidOperationException("本站交易正在执行，请稍候。");
            _playerStopExecuting = true;
            try
            {
                long sequence = State.Sequence;
                long beforePaid = trip.CityEscort.Paid;
                int beforeStops = trip.CityEscort.CompletedStops.Count;
                Settlement stopPlace = Settlement.CurrentSettlement;
                if (IsCityAccident(trip)) ReportCityAccident(trip);
                else ProcessStop(trip, stopPlace);
                List<LedgerEntry> entries = State.Ledger.Where(e => e.Sequence > sequence && e.ShipmentId == trip.Id).ToList();
                List<LedgerEntry> sales = entries.Where(e => e.Kind == "销售" || e.Kind == "返城需求收购").ToList();
                List<LedgerEntry> purchases = entries.Where(e => e.Kind == "采购").ToList();
                // The count of escort CompletedStops, compared with the value recorded before,
                // decides whether this station was fulfilled.
                bool done = trip.Closed || trip.CityEscort.CompletedStops.Count > beforeStops;
                string status = trip.Closed ? "护送交接已完成" : done ? "本站已履约" : "部分成交 · 确认离站";
                string summary = stopPlace.Name + " · " + status + "\n" + ReceiptLines("交货", sales)
                                 + "\n" + ReceiptLines("采购", purchases)
                                 + "\n本次销售 " + sales.Sum(e => e.Amount).ToString("N0")
                                 + " · 采购 " + purchases.Sum(e => e.Amount).ToString("N0") + " 第纳尔\n"
                                 + CityEscortText(trip) + (trip.Closed ? "\n本次到账 " + (trip.CityEscort.Paid - beforePaid).ToString("N0") + " 第纳尔"
                                     : "\n下一站：" + PlaceName(NextStop(trip)));
                _playerStopReceipts[trip.Id] = summary;
                Notice(status + "：" + stopPlace.Name);
                // The sound also plays when the escort payment grew, even if nothing was traded.
                if (sales.Count > 0 || purchases.Count > 0 || trip.CityEscort.Paid > beforePaid)
                {
                    try { SoundEvent.PlaySound2D("event:/ui/notification/coins_positive"); }
                    catch (Exception ex) { Log.Write("CITY RECEIPT sound: " + ex.Message); }
                }
                // An unfinished outbound stop returns right after the inquiry, so the Alert and
                // continuation below are skipped.
                if (!done && !trip.Returning)
                {
                    InformationManager.ShowInquiry(new InquiryData(
                        status,
                        summary + "\n\n库存、资金、价格或运力不足。确认按实际成交离站仍算履约，不降信誉。",
                        true,
                        true,
                        "按实际成交离站",
                        "留城重试",
                        () => { try { ExecutePlayerAdjustment(trip); } catch (Exception ex) { Notice(ex.Message); } },
                        null), true, false);
                    return status;
                }
                Action receiptContinuation = CharterReceiptContinuation(trip, done);
                Alert(status, summary, receiptContinuation, receiptContinuation == null ? "关闭" : "继续自动护送");
                return status;
            }
            finally { _playerStopExecuting = false; }
        }

        /// <summary>
        /// Summarises entries with a positive quantity, grouped by item display name. Different
        /// item ids that share a name therefore merge. Up to 8 groups are named. With 10 groups, 8
        /// are listed and the total of 10 kinds is added. With no entries, a zero count is
        /// returned.
        /// </summary>
        private string ReceiptLines(string label, List<LedgerEntry> entries)
        {
            entries = entries.Where(e => e.Quantity > 0).ToList();
            if (entries.Count == 0) return label + "：0 件";
            var groups = entries.GroupBy(e => ItemName(e.ItemId)).ToList();
            string first = string.Join("、", groups.Take(8).Select(g => g.Key + " × " + g.Sum(e => e.Quantity))
                .ToArray());
            if (groups.Count > 8) first += "等 " + groups.Count + " 类";
            return label + "：" + entries.Sum(e => e.Quantity) + " 件（" + first + "）";
        }

        /// <summary>
        /// Describes the next step. Closed and returning trips get fixed text. Otherwise the text
        /// uses the first plan not yet completed, counting only lines with a positive target. Each
        /// figure is the target sum followed by the done sum. For example, targets 30 and 20 with
        /// 10 and 20 done give "50/30".
        /// </summary>
        internal string CurrentPlayerStopText(Shipment trip)
        {
            if (trip.Closed) return "本趟已结束。";
            if (trip.Returning) return "下一步：返回" + PlaceName(NextStop(trip)) + "，与商队共同进城交接。";
            PlayerStopPlan plan = trip.PlayerStops.FirstOrDefault(p => !p.Completed);
            if (plan == null) return "下一站：" + PlaceName(NextStop(trip));
            return "下一站：" + PlaceName(plan.TownId) + "\n本站交货 " + plan.Deliveries.Where(l => l.Target > 0).Sum(l => l.Target)
                   + "/" + plan.Deliveries.Where(l => l.Target > 0).Sum(l => l.Done)
                   + " 件 · 采购 " + plan.Purchases.Where(l => l.Target > 0).Sum(l => l.Target)
                   + "/" + plan.Purchases.Where(l => l.Target > 0).Sum(l => l.Done) + " 件";
        }

        /// <summary>
        /// Keeps two tracked markers: the charter party and the player's next settlement. Each is
        /// removed and re-registered only when the reference changes, so repeated calls with the
        /// same state do nothing. A null or closed trip clears both. Returns early if there is no
        /// campaign or tracker manager.
        /// </summary>
        internal void RefreshPlayerTaskMarker(Shipment trip)
        {
            if (Campaign.Current == null || Campaign.Current.VisualTrackerManager == null) return;
            // A settlement is marked only for open player-led trips. The party is marked only for
            // open trips that have a Charter.
            Settlement next = trip == null || trip.Closed || !trip.PlayerLed
                              ? null : Place(NextStop(trip));
            MobileParty party = trip == null || trip.Closed || trip.Charter == null
                ? null : Party(trip);
            if (!ReferenceEquals(_charterTaskMarker, party))
            {
                if (_charterTaskMarker != null)
                    Campaign.Current.VisualTrackerManager.RemoveTrackedObject(_charterTaskMarker, false);
                _charterTaskMarker = party;
                if (party != null)
                    Campaign.Current.VisualTrackerManager.RegisterObject(party);
            }
            if (ReferenceEquals(_playerTaskMarker, next)) return;
            if (_playerTaskMarker != null)
                Campaign.Current.VisualTrackerManager.RemoveTrackedObject(_playerTaskMarker, false);
            _playerTaskMarker = next;
            if (next != null)
                Campaign.Current.VisualTrackerManager.RegisterObject(next);
        }

        /// <summary>
        /// Uses the first open player-led shipment. If there is none, the null argument clears both
        /// markers.
        /// </summary>
        private void RestorePlayerTaskMarker()
        {
            RefreshPlayerTaskMarker(State.Shipments.FirstOrDefault(s => s.PlayerLed && !s.Closed));
        }

        /// <summary>
        /// Estimates daily food use. The rate is cached under a key that also includes the item
        /// roster version and the current settlement, or "field" when there is none. A second
        /// high-water cache, keyed only by party and roster versions, makes the method return the
        /// larger of the stored high and the new rate. For example, with a stored high of 5, a rate
        /// of 3 returns 5, while a rate of 7 is stored and returned.
        /// </summary>
        private double SupplyDaily(MobileParty p)
        {
            string exactKey = p.StringId + "|" + p.MemberRoster.VersionNo + "|" + p.PrisonRoster.VersionNo;
            string dynamicKey = exactKey + "|" + p.ItemRoster.VersionNo
                + "|" + (p.CurrentSettlement == null ? "field" : p.CurrentSettlement.StringId);
            double rate;
            if (!_supplyRates.TryGet(dynamicKey, Hour, 1.0, out rate))
            {
                // Math.Abs keeps the rate as a size whatever the sign of FoodChange. The
                // measurement is timed under the "supply-model" label.
                using (_performance.Measure("supply-model"))
                    rate = Math.Abs(p.FoodChange);
                // A NaN or infinite value falls back to one unit per ten men, with a minimum of 1.
                // So 45 men give 4.5, and 6 men give 1.0.
                if (double.IsNaN(rate) || double.IsInfinity(rate))
                    rate = Math.Max(1.0, p.MemberRoster.TotalManCount / 10.0);
                _supplyRates.Put(dynamicKey, rate, Hour);
            }
            double high;
            if (_supplyHighWater.TryGet(exactKey, Hour, 24.0, out high) && rate <= high)
                return high;
            _supplyHighWater.Put(exactKey, rate, Hour);
            return rate;
        }

        /// <summary>
        /// Returns a default of 10 days when the current or home settlement is missing. Otherwise
        /// the result is cached under a key covering party, places, start index, direction, roster
        /// version, ship count and the whole route. It is computed by TravelSupplyRules.WindowDays,
        /// which receives a town check and a route-distance function.
        /// </summary>
        private int SupplyWindowDays(MobileParty p, Settlement at, IList<string> route, int start,
                                     bool returning, Settlement home)
        {
            if (at == null || home == null) return 10;
            string key = p.StringId + "|" + at.StringId + "|" + home.StringId + "|" + start + "|"
                + returning + "|" + p.MemberRoster.VersionNo + "|" + p.Ships.Count + "|"
                + string.Join(",", route.ToArray());
            int cached;
            if (_supplyWindows.TryGet(key, Hour, 1.0, out cached)) return cached;
            cached = TravelSupplyRules.WindowDays(route, start, returning, at.StringId, home.StringId,
                p.Speed, id => Place(id) != null && Place(id).IsTown,
                (a, b) => RouteDistance(Place(a), Place(b)));
            _supplyWindows.Put(key, cached, Hour);
            return cached;
        }

        /// <summary>
        /// Finds home from the trip's depot town. A forced-return city escort uses the handover
        /// town instead, falling back to the depot town when that lookup returns null.
        /// </summary>
        private int SupplyWindowDays(Shipment trip, MobileParty p, Settlement at)
        {
            Settlement home = Place(State.FindDepot(trip.DepotId).TownId);
            if (trip.Returning && trip.CityEscort != null && trip.CityEscort.ForcedReturn)
                home = Place(trip.CityEscort.HandoverTownId) ?? home;
            int start = Math.Max(0, trip.Stop);
            // When outbound and already standing at the current route stop, the window starts at
            // the stop after it. For example, Stop 2 with Route[2] equal to the current place
            // gives start 3. A negative Stop is treated as 0.
            if (!trip.Returning && start < trip.Route.Count && at.StringId == trip.Route[start]) start++;
            return SupplyWindowDays(p, at, trip.Route, start, trip.Returning, home);
        }
    }
}
