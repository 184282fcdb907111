/*
 * Drives city-escort charters, from a map dialog that offers to restart the escort through
 * quoting, starting, crediting and settling the escort contract. TickCharterTravel is the poll
 * entry point: it takes the first open shipment whose charter command is "escort", runs a one-time
 * departure out of the current town when one is pending, and then calls TickCharterEscort at most
 * every 0.1 game hour to steer the player and the convoy. The fields _escortDeparturePending,
 * _escortFollowingIssued, _escortEntryTarget, _escortArrivedAt and _escortResumePending carry
 * escort state between ticks. PauseCharterEscort and StopCharterEscort reset that state.
 * QuoteCityEscort picks a contract tier, StartCityEscort reserves its fee, RecordCitySale credits
 * sales, and RetryCityEscortClaim pays out a closed contract.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Buildings;
using TaleWorlds.Core;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;
using TaleWorlds.SaveSystem;
using TaleWorlds.CampaignSystem.Naval;
using SaveSystemLoadContext = TaleWorlds.SaveSystem.Load.LoadContext;
using SaveSystemSaveContext = TaleWorlds.SaveSystem.Save.SaveContext;

namespace CityTradeNetwork {
    public sealed partial class TradeBehavior : CampaignBehaviorBase {
        /// <summary>
        /// Adds a greeting, a resume line and a leave line that appear only while
        /// ConversationCharter returns a charter. The greeting and resume lines use priority 220
        /// and the leave line uses 100.
        /// </summary>
        void RegisterCharterDialogs(CampaignGameStarter starter) {
            starter.AddDialogLine("ctn_charter_greeting", "start", "ctn_charter_orders",
                "这是您受托护送的城市商队。是否重新开始护送？",
                () => ConversationCharter() != null, null, 220);
            starter.AddPlayerLine("ctn_charter_resume", "ctn_charter_orders", "close_window",
                "重新护送商队，由你们领路。", () => ConversationCharter() != null,
                QueueConversationEscort, 220);
            starter.AddPlayerLine("ctn_charter_leave", "ctn_charter_orders", "close_window",
                "暂时保持原指令。", null,
                delegate {
					// Leaving only flags the encounter to close, so the charter command stays as
					// it was.
					if (PlayerEncounter.Current != null) PlayerEncounter.LeaveEncounter = true;
				}, 100);
        }

        // Once the receipt completes, close the dashboard and let the next
        // travel tick start the escorted departure.
        internal Action CharterReceiptContinuation(Shipment trip, bool completed) {
            // Gives no continuation unless the receipt completed on an open trip whose charter is
            // in escort mode.
            if (!completed || trip == null || trip.Closed || trip.Charter == null ||
                trip.Charter.Command != "escort") return null;
            return delegate {
                // Checked again when the continuation runs, because the trip may have closed or
                // left escort mode after the continuation was made.
                if (trip.Closed || trip.Charter.Command != "escort") return;
                // The pending flag makes TickCharterTravel skip its poll interval and take the
                // departure branch next call. Clearing the following flag keeps the
                // manual-override checks from firing before a new escort order is issued.
                _escortDeparturePending = true;
                _escortFollowingIssued = false;
                if (TradeDashboardScreen.Current != null) TradeDashboardScreen.Current.RequestClose();
            };
        }

        /// <summary>
        /// The player is halted only when outside a map event and still heading for the convoy or
        /// for the auto-entry town, so a manual order given by the player is kept. All four escort
        /// fields are reset in every case.
        /// </summary>
        internal void StopCharterEscort(Shipment trip) {
            var player = MobileParty.MainParty;
            var convoy = trip == null ? null : Party(trip);
            if (player != null && player.Party.MapEvent == null &&
                ((convoy != null && player.TargetParty == convoy) ||
                 (_escortEntryTarget != null && player.TargetSettlement == _escortEntryTarget &&
                  player.DefaultBehavior == AiBehavior.GoToSettlement)))
                player.SetMoveModeHold();
            _escortDeparturePending = false;
            _escortArrivedAt = null;
            _escortFollowingIssued = false;
            _escortEntryTarget = null;
        }

        void TickCharterEscort(Shipment trip, bool maintained = false) {
            // A trip with a city escort contract lets MaintainCityEscort act first, and a true
            // result ends this tick. Callers pass maintained=true to skip that step.
            if (!maintained && trip.CityEscort != null && MaintainCityEscort(trip)) return;
            // Nothing is steered while a departure is pending, the dashboard is open or an inquiry
            // is showing.
            if (_escortDeparturePending || TradeDashboardScreen.Current != null ||
                InformationManager.IsAnyInquiryActive()) return;
            var convoy = Party(trip); var player = MobileParty.MainParty;
            if (convoy == null || player == null || player.Party.MapEvent != null ||
                convoy.Party.MapEvent != null) return;
            var d = State.FindDepot(trip.DepotId);
            if (trip.Paused || !Config.Enabled || d == null || !d.Enabled) {
                PauseCharterEscort(trip, "商栈或任务已暂停，自动护送已停止。"); return;
            }
            if (player.Army != null) {
                PauseCharterEscort(trip, "加入军团后自动护送已暂停，请脱离军团后重新开启。"); return;
            }
            // The player was sent into a town but is neither inside it nor still moving there by
            // GoToSettlement. That means they took manual control, so the escort pauses.
            if (_escortEntryTarget != null && player.CurrentSettlement != _escortEntryTarget &&
                (player.TargetSettlement != _escortEntryTarget ||
                 player.DefaultBehavior != AiBehavior.GoToSettlement)) {
                PauseCharterEscort(trip, "已取消自动进城，切回手动行军。"); return;
            }
            // The same check applies to following: once an escort order has gone out, any other
            // target or behaviour outside a town counts as manual control.
            if (_escortFollowingIssued && _escortEntryTarget == null && player.CurrentSettlement == null &&
                (player.TargetParty != convoy || player.DefaultBehavior != AiBehavior.EscortParty)) {
                PauseCharterEscort(trip, "已切回手动行军；自动护送可在商栈任务页重新开启。"); return;
            }
            // While TickTravelResupply reports it is handling the trip, the player only keeps
            // following the convoy, and only when both are on the same surface. Navigation is All
            // at sea and Default on land.
            if (TickTravelResupply(trip)) {
                if (player.CurrentSettlement == null && PlayerEncounter.Current == null &&
                    player.IsCurrentlyAtSea == convoy.IsCurrentlyAtSea) {
                    EscortIfNeeded(player, convoy, convoy.IsCurrentlyAtSea ?
                        MobileParty.NavigationType.All : MobileParty.NavigationType.Default);
                    _escortFollowingIssued = true;
                }
                return;
            }
            var dest = Place(NextStop(trip));
            if (dest == null) return;
            string reason;
            MobileParty.NavigationType navigation;
            // The convoy is already in the next stop. It holds there, and the player's position
            // decides what happens next.
            if (convoy.CurrentSettlement == dest) {
                convoy.SetMoveModeHold();
                // Both parties are inside, so time stops. _escortArrivedAt lets the arrival notice
                // appear once per destination while the status is refreshed on every tick.
                if (player.CurrentSettlement == dest) {
                    player.SetMoveModeHold(); _escortFollowingIssued = false; _escortEntryTarget = null;
                    trip.Status = trip.Returning ? "已护送返城，等待一键交接" :
                        "护送到站，等待一键交易"; Campaign.Current.TimeControlMode = CampaignTimeControlMode.Stop;
                    if (_escortArrivedAt != dest.StringId) {
                        _escortArrivedAt = dest.StringId;
                        Notice("护送到站：" + dest.Name + "，双方已抵达，请一键交易；缺货可确认按实际成交离站或跳过。");
                    }
                }
                else if (player.CurrentSettlement == null) {
                    // The player is outside and is sent in when allowed and navigable.
                    if (!IsAllowed(dest, player, null)) {
                        PauseCharterEscort(trip, "玩家无法进入下一站，自动护送已暂停；请调整路线或提前返城。");
                    }
                    else if (!TryNavigation(player, dest, "自动", out navigation, out reason)) {
                        PauseCharterEscort(trip, "自动进城已暂停：" + reason);
                    }
                    else {
                        // The move order is reissued only when the entry target changes, so the
                        // path is not restarted every tick.
                        if (_escortEntryTarget != dest) player.SetMoveGoToSettlement(dest, navigation, false);
                        _escortEntryTarget = dest; _escortFollowingIssued = false;
                        trip.Status = "商队已到站，玩家自动进城";
                    }
                }
                return;
            }
            // The convoy is not in the next stop, so the arrival and entry markers no longer
            // apply.
            _escortArrivedAt = null; _escortEntryTarget = null;
            if (player.CurrentSettlement != null || PlayerEncounter.Current != null) return;
            if (_escortFollowingIssued && (player.TargetParty != convoy ||
                player.DefaultBehavior != AiBehavior.EscortParty)) {
                PauseCharterEscort(trip, "已切回手动行军；商队前往下一站，自动护送可在商栈任务页重新开启。"); return;
            }
            // On the outbound leg, a convoy inside a settlement with no food stays put. Returning
            // trips are not held for food.
            if (!trip.Returning && convoy.CurrentSettlement != null && AvailableFood(convoy) == 0) {
                convoy.SetMoveModeHold(); trip.Status = "运营口粮不足，留城等待补给；可提前返城";
                return;
            }
            // Hold the convoy on the map while the player is more than 10 units behind.
            if (convoy.CurrentSettlement == null && (player.GetPosition2D - convoy.GetPosition2D).Length > 10f) {
                // The convoy waits while the player is ordered to escort it and close the gap.
                convoy.SetMoveModeHold(); EscortIfNeeded(player, convoy, convoy.IsCurrentlyAtSea ?
                    MobileParty.NavigationType.All : MobileParty.NavigationType.Default);
                _escortFollowingIssued = true;
                trip.Status = "商队等待玩家跟上"; return;
            }
            // When MoveNext returns false, its trip.Status becomes the pause reason.
            if (!MoveNext(trip, true)) {
                PauseCharterEscort(trip, "自动护送已暂停：" + trip.Status); return;
            }
            // The destination is read again because MoveNext may have changed the next stop.
            dest = Place(NextStop(trip));
            // The convoy is checked against the depot town, the player against no home town. Both
            // must be on the same surface, and the player needs a navigation route; otherwise both
            // stop.
            if (!IsAllowed(dest, convoy, Place(State.FindDepot(trip.DepotId).TownId)) ||
                !IsAllowed(dest, player, null) || player.IsCurrentlyAtSea != convoy.IsCurrentlyAtSea ||
                !TryNavigation(player, dest, "自动", out navigation, out reason)) {
                convoy.SetMoveModeHold();
                PauseCharterEscort(trip, "自动护送已暂停：下一站受阻或玩家队伍无法通行，请调整路线或提前返城。");
                return;
            }
            // The escort order is reissued only when the player is not already escorting this
            // convoy, so an active follow is not reset.
            if (player.TargetParty != convoy || player.DefaultBehavior != AiBehavior.EscortParty)
                player.SetMoveEscortParty(convoy, navigation, false);
            _escortFollowingIssued = true;
            trip.Status = "玩家自动护送：" + PlaceName(NextStop(trip));
        }

        /// <summary>
        /// Dropping the command to "next" takes the trip out of TickCharterTravel's search, which
        /// only picks Command "escort". Then state is cleared, time stops and the message shows.
        /// </summary>
        void PauseCharterEscort(Shipment trip, string message) {
            trip.Charter.Command = "next";
            StopCharterEscort(trip);
            trip.Status = message;
            Campaign.Current.TimeControlMode = CampaignTimeControlMode.Stop;
            Notice(message);
        }

        internal void TickCharterTravel() {
            // While the player is a prisoner, city escorts are still maintained.
            if (SessionReady && !_faulted && Hero.MainHero != null &&
                Hero.MainHero.IsPrisoner) {
                // While the player is captive, contract maintenance failures are only logged and
                // do not set _faulted.
                try { MaintainCityEscorts(); }
                catch (Exception e) { Log.Write("CITY CAPTURE deferred: " + e.Message); }
            }
            if (!SessionReady || _faulted || Campaign.Current == null ||
                TradeDashboardScreen.Current != null || InformationManager.IsAnyInquiryActive())
                return;
            // A queued re-escort request runs once the map is free again.
            if (_escortResumePending != null) {
                // A queued resume runs only in the map state, with no map conversation or
                // encounter active.
                var state = Game.Current == null ? null :
                    Game.Current.GameStateManager.ActiveState as MapState;
                if (state == null || state.MapConversationActive ||
                    PlayerEncounter.Current != null) return;
                // The queue is cleared before the command runs, so a failing resume is reported
                // once and not retried every tick.
                var queued = _escortResumePending; _escortResumePending = null;
                try { CharterCommand(queued, "escort"); }
                catch (Exception e) {
                    Notice("重新护送未开始：" + e.Message);
                    Log.Write("CHARTER RESUME unavailable: " + e.Message);
                }
            }
            // Without a pending departure, polling is throttled by Due. A pending departure skips
            // the throttle.
            if (!_escortDeparturePending && !Due(ref _escortNextPoll, 100)) return;
            // Only the first open shipment in escort mode is driven. With none, the escort fields
            // are cleared.
            var t = State.Shipments.FirstOrDefault(s => !s.Closed && s.Charter != null && s.Charter.Command == "escort");
            if (t == null) { _escortDeparturePending = false; _escortFollowingIssued = false; _escortEntryTarget = null; return; }
            var player = MobileParty.MainParty; var convoy = Party(t);
            if (player == null || convoy == null || player.Party.MapEvent != null || convoy.Party.MapEvent != null) return;
            var map = Game.Current == null ? null : Game.Current.GameStateManager.ActiveState as MapState;
            if (map == null || map.MapConversationActive) return;
            try {
                var depot = State.FindDepot(t.DepotId);
                if (t.Paused || !Config.Enabled || depot == null || !depot.Enabled) {
                    PauseCharterEscort(t, "商栈或任务已暂停，自动护送已停止。"); return;
                }
                // The departure branch runs once, because its flag is cleared before any check can
                // return.
                if (_escortDeparturePending) {
                    _escortDeparturePending = false;
                    if (player.Army != null) {
                        PauseCharterEscort(t, "加入军团后不能自动护送，请脱离军团后重新开启。"); return;
                    }
                    if (player.IsCurrentlyAtSea && player.CurrentSettlement != null) {
                        PauseCharterEscort(t, "请先手动完成海上离港，再开启自动护送。"); return;
                    }
                    if (PlayerEncounter.Current != null && player.CurrentSettlement == null) {
                        PauseCharterEscort(t, "请先结束当前遭遇，再开启自动护送。"); return;
                    }
                    // Starting from a town requires the convoy to be in the same town. Otherwise
                    // the command reverts to "next" without a full stop, since no move orders were
                    // given yet.
                    if (player.CurrentSettlement != null) {
                        if (player.CurrentSettlement != convoy.CurrentSettlement) {
                            t.Charter.Command = "next";
                            Notice("自动护送未开始：商队已离城，请离城后重新开启。");
                            return;
                        }
                        // The player is put at the gate, the settlement is left, any encounter is
                        // finished and the menu is closed, so map move orders can take effect.
                        player.Position = player.CurrentSettlement.GatePosition;
                        PlayerEncounter.LeaveSettlement();
                        if (PlayerEncounter.Current != null) PlayerEncounter.Finish(true);
                        if (map.AtMenu) map.ExitMenuMode();
                    }
                    // Recording the hour starts the 0.1-hour throttle from this first escort tick.
                    _escortLastUpdate = Hour;
                    Campaign.Current.TimeControlMode = CampaignTimeControlMode.UnstoppableFastForwardForPartyWaitTime;
                    using (_performance.Measure("charter-travel")) TickCharterEscort(t);
                    return;
                }
                if (t.Charter.Command != "escort") return;
                // A negative _escortLastUpdate means no tick yet. Otherwise ticks need 0.1 hour
                // between them: with the last tick at 12.00 and now 12.05, this call is skipped.
                if (_escortLastUpdate >= 0d && Hour - _escortLastUpdate < 0.1) return;
                _escortLastUpdate = Hour;
                using (_performance.Measure("charter-travel")) TickCharterEscort(t);
            }
            catch (Exception e) {
                // Any exception pauses the escort the way PauseCharterEscort does, but it logs the
                // full exception.
                t.Charter.Command = "next"; StopCharterEscort(t);
                Campaign.Current.TimeControlMode = CampaignTimeControlMode.Stop;
                Log.Write("CHARTER ESCORT stopped: " + e);
                Notice("自动护送已暂停：" + e.Message);
            }
        }

        /// <summary>
        /// Healthy people are total members minus wounded, or 0 without a main party. Tier crew
        /// requirements are checked against this number.
        /// </summary>
        int CityHealthyPeople() {
            var player = MobileParty.MainParty;
            return player == null ? 0 : player.MemberRoster.TotalManCount -
                player.MemberRoster.TotalWounded;
        }

        // Map distances are cached per party, town and fleet size.
        double CityDistance(MobileParty p, Settlement to) {
            // Null input yields infinity, which callers treat as unreachable.
            if (p == null || to == null) return double.PositiveInfinity;
            if (p.CurrentSettlement == to) return 0d;
            // Ship count is part of the key because it decides the navigation type below, so a
            // fleet change forces a new lookup.
            var key = p.StringId + "|" + to.StringId + "|" + p.Ships.Count;
            double cached;
            // TryGet gets the current Hour and 0.25, and Put stamps each stored value with Hour.
            if (_cityDistances.TryGet(key, Hour, 0.25, out cached)) return cached;
            var nav = p.Ships.Count > 0 && p.HasNavalNavigationCapability ?
                MobileParty.NavigationType.All : MobileParty.NavigationType.Default;
            float modelDistance = Campaign.Current.Models.MapDistanceModel.GetDistance(
                p, to, false, nav, out _);
            // NaN, infinite, negative or at-least-1.7014117e+38 model distances become positive
            // infinity.
            double value = float.IsNaN(modelDistance) || float.IsInfinity(modelDistance) ||
                modelDistance < 0f || modelDistance >= 1.7014117e+38f ?
                double.PositiveInfinity : modelDistance;
            _cityDistances.Put(key, value, Hour);
            return value;
        }

        bool CitySafe(Settlement town, MobileParty convoy, Depot d) {
            // The town must be a real town that the main party may enter. A null convoy skips the
            // convoy check, which CityReportReady relies on.
            if (town == null || !town.IsTown || !IsAllowed(town, MobileParty.MainParty, null))
                return false;
            if (convoy != null && !IsAllowed(town, convoy, Place(d.TownId))) return false;
            return true;
        }

        bool CityReachable(Settlement town, MobileParty party) {
            // A town is reachable when its cached map distance is finite.
            return party != null && town != null && !double.IsInfinity(CityDistance(party, town));
        }

        // Quotes an escort contract over the planned stops and picks the
        // highest tier that the depot's cash and the player's party allow.
        bool QuoteCityEscort(Depot d, MobileParty p, List<PlayerStopPlan> plans, string type, out CityOffer offer, out string reason) {
            offer = null; reason = null;
            var depotTown = Place(d.TownId);
            if (plans.Count == 0) { reason = "本城当前没有可执行货单，请等待货物或城市需求积累。"; return false; }
            // Purchase cost, conservative sales and stock basis add up over all stops, and the
            // route starts at the depot town.
            long purchase = 0L, sales = 0L, basis = 0L; double distance = 0d; var prev = depotTown;
            // The depot town is always the first accident handoff.
            var handoffs = new List<string> { d.TownId };
            foreach (var plan in plans) {
                var town = Place(plan.TownId);
                double leg = DepotDistance(d, prev, town);
                // Every stop must be safe and reachable by both the player and the convoy before
                // its leg counts.
                if (!CitySafe(town, p, d) || double.IsInfinity(CityDistance(MobileParty.MainParty, town)) || double.IsInfinity(CityDistance(p, town))) {
                    reason = "玩家或商队无法安全抵达签约站点，请调整商路。"; return false;
                }
                if (double.IsInfinity(leg)) { reason = "路线没有可执行的往返通路。"; return false; }
                distance += leg; prev = town;
                // Leg days use the slower of the two speeds, with a floor of 1, times 24. For
                // example, a leg of 240 at speeds 5 and 4 gives 240/96 = 2.5 days.
                // MinimumReportDays of that, with 1.5, must not exceed 10.
                if (CityEscortRules.MinimumReportDays(leg / (Math.Max(1f, Math.Min(p.Speed, MobileParty.MainParty.Speed)) * 24f), 1.5) > 10) {
                    reason = "路段过长，无法保证十日内事故交接，请缩短商路。"; return false;
                }
                if (CitySafe(town, p, d)) handoffs.Add(town.StringId);
                foreach (var line in plan.Purchases) {
                    var item = Item(line.ItemId);
                    int price = Price(town, item, p, true);
                    // Each purchase line adds its target times PlanningPrice of the current price.
                    // The second argument is item value times MaxBuyValueRatio, with a floor of 1.
                    purchase += (long)line.Target * PlayerTaskRules.PlanningPrice(price, Math.Max(1d, item.Value * Config.MaxBuyValueRatio));
                }
                // The town's gold caps the sales quoted there, and it runs down across that town's
                // delivery lines.
                long left = town.Town.Gold;
                foreach (var line in plan.Deliveries) {
                    var item = Item(line.ItemId); if (!IsTradeItem(item)) continue;
                    int qty = Math.Min(line.Target, DestinationGap(town, item, null));
                    // Units already promised to this town by open shipments are not quoted again.
                    int promised = State.Shipments.Where(x => !x.Closed).Sum(x => x.PlayerStops
                        .Where(ps => ps.TownId == town.StringId)
                        .Sum(ps => ps.Deliveries.Where(l => l.ItemId == line.ItemId)
                            .Sum(l => Math.Max(0, l.Target - l.Done))));
                    qty = Math.Max(0, qty - promised);
                    int sellPrice = Price(town, item, p, false);
                    // Quantity is capped by how many units the remaining gold pays for at the
                    // current price.
                    qty = (int)Math.Min(qty, left / Math.Max(1, sellPrice));
                    long lineSales = 0L;
                    // Units sell at falling rates: unit i gets max(50, 90 − i/5) percent of the
                    // price, with a minimum of 1. At price 100, units 0–4 give 90, units 5–9 give
                    // 89, and from unit 200 on each gives 50.
                    for (int i = 0; i < qty; i++)
                        lineSales += Math.Max(1L, (long)sellPrice * Math.Max(50, 90 - i / 5) / 100L);
                    left -= lineSales; sales += lineSales;
                    // Basis is the average cost per unit of depot stock with no player share,
                    // times the quoted quantity. It falls back to item value when no basis exists.
                    // For example, 600 basis over 10 units at quantity 4 gives 240.
                    double stockBasis = d.Stock.Where(s => s.ItemId == line.ItemId && s.PlayerShare == 0d).Sum(s => (double)s.Basis);
                    int stockQuantity = d.Stock.Where(s => s.ItemId == line.ItemId && s.PlayerShare == 0d).Sum(s => s.Quantity);
                    basis += (long)Math.Ceiling((stockBasis > 0 ? stockBasis / Math.Max(1, stockQuantity) : item.Value) * qty);
                }
            }
            // The return leg from the last stop must pass the same path and report-day checks.
            double tail = DepotDistance(d, prev, depotTown);
            if (double.IsInfinity(tail) || CityEscortRules.MinimumReportDays(tail / (Math.Max(1f, Math.Min(p.Speed, MobileParty.MainParty.Speed)) * 24f), 1.5) > 10) {
                reason = "末站返程超过事故交接覆盖范围，请缩短商路。"; return false;
            }
            distance += tail;
            // Days are ceil(distance / (convoy speed × 24)) + stops + 2, capped at 60. For
            // example, 480 distance at speed 5 with 3 stops gives 4 + 3 + 2 = 9.
            int days = (int)Math.Min(60d, Math.Ceiling(distance / (Math.Max(1f, p.Speed) * 24f)) + plans.Count + 2d);
            // Operating cost is wages times days plus rations for those days at the depot town's
            // food price.
            long operating = (long)Math.Max(0, p.TotalWage) * days + (long)Rations(p, days) * FoodPrice(depotTown, p);
            // Only depot cash above the player's funds counts, with a floor of 0.
            long operationCash = Math.Max(0L, (long)d.Cash - d.PlayerFunds);
            // Both values are later cast to int in the offer, so larger values are rejected here.
            if (purchase > int.MaxValue || operating > int.MaxValue) {
                reason = "合同采购或往返预算超出容量。"; return false;
            }
            long cashOffer = operationCash;
            // Tiers are tried from the reputation tier down to 1, and the first tier that passes
            // every check wins.
            for (int tier = CityEscortRules.TierFor(CityReputationForTown(depotTown)); tier >= 1; tier--) {
                int fee = CityEscortRules.BaseFee(tier);
                // Each tier needs its healthy crew. Above tier 1 it also needs min(5, tier+1)
                // stops and at least 40×tier distance, so tier 3 needs 4 stops and 120 distance.
                if (CityHealthyPeople() < CityEscortRules.RequiredPeople(tier) ||
                    (tier > 1 && (plans.Count < Math.Min(5, tier + 1) || distance < 40 * tier)))
                    continue;
                // Fundable means the cash covers RequiredCash for the fee, purchases, operating
                // costs and a 1000 reserve.
                bool fundable = cashOffer >= CityEscortRules.RequiredCash(fee, purchase,
                    operating, 1000L);
                // Profit-trade quotes must pass CanPublishTrade with the sales and basis figures.
                // Other types need at least one purchase and a fee no more than a fifth of the
                // cash.
                bool publishable = type == "盈利贸易" ?
                    CityEscortRules.CanPublishTrade(cashOffer, fee, purchase, operating,
                        1000L, sales, basis) :
                    plans.Any(s => s.Purchases.Count > 0) && fee <= cashOffer / 5L;
                if (!fundable || !publishable) continue;
                offer = new CityOffer { Tier = tier, Operating = (int)operating,
                    Purchases = (int)purchase, Sales = sales, Basis = basis, Type = type,
                    Handoffs = handoffs.Distinct().ToList() };
                return true;
            }
            // The failure message shows the tier-1 fee, since that is the lowest fee any tier
            // asks.
            string tierReason = CityHealthyPeople() < 20 ?
                "初级护送需至少20名健康队员。" :
                (type == "盈利贸易" ?
                    "本城现货、保守销售收益或完整报酬预算不足以发布盈利贸易合同。" :
                    "本城没有采购需求或保供预算不足：需留足保障费、采购、往返运营及1000经营留款；保障费最多占公共现金20%。");
            reason = tierReason + "（本城可动用 " + operationCash.ToString("N0") +
                "；本单约需保障费 " + CityEscortRules.BaseFee(1).ToString("N0") +
                "、采购 " + purchase.ToString("N0") +
                "、往返运营 " + operating.ToString("N0") + "、留款 1,000）";
            return false;
        }

        void StartCityEscort(Shipment t, Depot d, MobileParty p, CityOffer offer) {
            // Begin takes the fee out of a copy of the depot's non-player cash, and the depot is
            // charged the difference. For example, 5000 falling to 4200 lowers d.Cash by 800.
            int cash = d.Cash - d.PlayerFunds; int before = cash;
            t.CityEscort = CityEscortRules.Begin(offer.Type, offer.Tier, MBRandom.RandomInt(3, 6), p.MemberRoster.TotalManCount, t.Route, ref cash);
            d.Cash -= before - cash; t.CityEscort.AccidentHandoffs = offer.Handoffs; t.RewardVersion = CityEscortRules.CurrentRewardVersion;
            t.OperatingReserve = offer.Operating;
            Record(d, t, Place(d.TownId), null, "护送保障费预留", 0, 0, t.CityEscort.BaseFee, 0L, 0L, "公共资金独立托管，玩家无押金；" + offer.Type);
        }

        void RecordCitySale(Shipment t, int price) {
            // Any commission RecordSale reports is taken from the trip's cash through
            // ChangeTripCash.
            var c = t.CityEscort; if (c == null) return; int cash = t.Cash;
            long commission = CityEscortRules.RecordSale(c, price, ref cash);
            if (commission > 0L) ChangeTripCash(t, -(int)commission, 0d);
        }

        internal bool IsCityAccident(Shipment t) {
            // An accident counts only while the trip is still open.
            return t != null && t.CityEscort != null && t.CityEscort.Accident && !t.Closed;
        }

        // An accident can be reported only in the contracted handover town,
        // before the deadline, while that town is safe for the player.
        internal bool CityReportReady(Shipment t) {
            // A deadline block rules the report out. The safety check passes a null convoy, so
            // only the player's access to the town is tested.
            return IsCityAccident(t) && !t.CityEscort.DeadlineBlocked &&
                Settlement.CurrentSettlement != null && Settlement.CurrentSettlement.StringId == t.CityEscort.HandoverTownId &&
                CitySafe(Settlement.CurrentSettlement, null, State.FindDepot(t.DepotId));
        }

        internal bool ReportCityAccident(Shipment t) {
            // The contract is maintained first so accident and deadline state are current before
            // the readiness check. The check throws with a message when the report is not
            // possible.
            MaintainCityEscort(t);
            if (!CityReportReady(t)) throw new InvalidOperationException("请前往标记的安全交接城市报告事故。");
            CloseCityEscort(t, "reported"); return true;
        }

        /// <summary>
        /// Settles a closed contract: it pays from the depot's non-player cash into the hero's
        /// gold, records the payment, releases the rest of the reserve, applies reputation and
        /// marks the trip settled.
        /// </summary>
        void RetryCityEscortClaim(Shipment t) {
            var c = t.CityEscort; var d = State.FindDepot(t.DepotId);
            if (c == null || !c.Closed || d == null) return;
            int cash = Math.Max(0, d.Cash - d.PlayerFunds), before = cash;
            int gold = Hero.MainHero.Gold, startGold = gold;
            int payment = CityEscortRules.Pay(c, ref cash, ref gold);
            // The depot is charged what Pay took from its cash copy.
            d.Cash += cash - before;
            if (payment > 0) {
                // The hero gets the gold Pay added to its copy of their gold.
                Hero.MainHero.ChangeHeroGold(gold - startGold);
                Record(d, t, Place(c.HandoverTownId), null, "城市护送报酬", 0, 0, payment, payment, -payment, "保障费" + c.BaseDue + "；销售提成" + c.CommissionDue);
            }
            // Release runs after payment, so the reserve returns to the depot only after the
            // amount due has been paid.
            CityEscortRules.Release(c, ref d.Cash);
            var town = Place(d.TownId);
            int rep = CityReputationForTown(town);
            int delta = CityEscortRules.ApplyReputation(c, ref rep);
            AddCityReputation(CityReputationKey(town), delta);
            t.RewardSettled = true; t.RewardDue = c.TotalDue;
            // The paid total is clamped to int.MaxValue before being stored as int.
            t.RewardPaid = (int)Math.Min(int.MaxValue, c.Paid);
        }
    }
}
