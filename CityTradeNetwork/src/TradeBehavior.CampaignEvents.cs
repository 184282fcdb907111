/*
 * Drives the trade network from campaign events: an hourly tick, a daily tick, settlement entry
 * and party destruction, plus ledger recording and pruning and the checks behind a player charter
 * offer. Hourly escort and task upkeep runs whenever the session is ready and not faulted. The
 * main trade loop runs only while Running, inside Safe and performance measures. OnEntered flags
 * AI arrivals with NeedsDispatch, so the next hourly pass handles the stop without waiting out the
 * usual two-hour gap. The daily pass starts depots, dispatches AI caravans, pays running costs,
 * prunes the ledger and purges old closed shipments.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using HarmonyLib;
using Newtonsoft.Json;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Extensions;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.Overlay;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.ViewModelCollection.GameMenu;
using TaleWorlds.CampaignSystem.ViewModelCollection.GameMenu.Overlay;
using TaleWorlds.Core;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.Core.ViewModelCollection;
using TaleWorlds.Core.ViewModelCollection.Information;
using TaleWorlds.Core.ViewModelCollection.Selector;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.SaveSystem;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using TaleWorlds.ScreenSystem;

namespace CityTradeNetwork
{
    public sealed partial class TradeBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// A party counts as owned when it is tracked as a shipment, runs an open logistics trip,
        /// or is listed among any depot's caravans. Null gives false, and closed logistics trips do
        /// not count.
        /// </summary>
        public bool OwnsParty(MobileParty party) { return party != null && (State.FindParty(party.StringId) != null || State.Logistics.Any(delegate (LogisticsTrip trip) { return !trip.Closed && trip.PartyId == party.StringId; }) || State.Depots.Any(delegate (Depot depot) { return depot.Caravans.Contains(party.StringId); })); }

        private void OnHour()
        {
            // Upkeep runs even when Running is false. Escort upkeep and task upkeep each have
            // their own try, so one failing only logs and does not stop the other.
            if (SessionReady && !_faulted)
            {
                // When not running, MaintainCityEscorts covers everything. When running, only
                // closed shipments with an unsettled city escort are handled here, because open
                // shipments reach MaintainCityEscort inside the trip loop below.
                try { if (!Running) MaintainCityEscorts(); else foreach (var unsettled in State.Shipments.Where(delegate (Shipment s) { return s.Closed && s.CityEscort != null && !s.CityEscort.Settled; }).ToList()) MaintainCityEscort(unsettled); }
                catch (Exception escortError) { Log.Write("CITY ESCORT maintenance deferred: " + escortError); }
                try
                {
                    using (_performance.Measure("task-maintenance"))
                    {
                    ObserveTaskGuards();
                    RetryTaskEscortRefunds();
                    // Unsettled charters get a refund retry first. Then every closed charter,
                    // settled or not, gets its cash returned and its debt paid on each hourly
                    // pass.
                    foreach (var t in State.Shipments.Where(delegate (Shipment s) { return s.Charter != null && !s.Charter.Settled; }))
                        RetryCharterRefund(t);
                    foreach (var t in State.Shipments.Where(delegate (Shipment s) { return s.Closed && s.Charter != null; }))
                    {
                        ReturnCharterCash(t); PayClosedCharterDebt(t);
                    }
                    // The player task marker is restored last, after guards, refunds and charter
                    // settlement have run this hour.
                    RestorePlayerTaskMarker();
                    }
                } catch (Exception taskMaintenanceError) { Log.Write("PLAYER TASK maintenance deferred: " + taskMaintenanceError); }
            }
            // Everything below is trade logic and is skipped entirely unless the network is
            // running.
            if (!Running) return;
            Safe("Hourly", delegate
            {
                using (_performance.Measure("hourly"))
                {
                    // Needs gathered during this tick live in _hourlyNeeds while _batchNeeds is
                    // true. Both are reset here and again in the finally block, so a throwing step
                    // cannot leave batch mode switched on for later calls.
                    _hourlyNeeds.Clear();
                    _batchNeeds = true;
                    try
                    {
                    // The world index is built before escort claims, national steps and trips,
                    // which all run after it in this tick.
                    using (_performance.Measure("index-world")) IndexWorld();
                    RetryNationalEscortClaims(); CaptureQuarter();
                    using (_performance.Measure("national"))
                    {
                        // National steps run in a fixed order: houses, exceptions, meetings, then
                        // escorts, logistics dispatch and movement, markets and estates.
                        RefreshHouses(); ProcessNationalExceptions(); ProcessNationalMeetings();
                        MaintainNationalEscorts(); DispatchNationalLogistics(); TickNationalLogistics(); ProcessNationalMarkets(); DistributeNationalEstates();
                    }
                    using (_performance.Measure("idle-caravans")) foreach (var depot in State.Depots) ManageIdleCaravans(depot);
                    // Open shipments are copied with ToList before iterating, so trips closed or
                    // added during the loop do not change what is being walked.
                    using (_performance.Measure("active-trips")) foreach (var trip in State.Shipments.Where(delegate (Shipment s) { return !s.Closed; }).ToList())
                    {
                        // When MaintainCityEscort returns true, that trip skips all further
                        // handling this hour.
                        if (trip.CityEscort != null && MaintainCityEscort(trip)) continue;
                        var party = Party(trip);
                        // A shipment whose party can no longer be found is lost rather than left
                        // open.
                        if (party == null) { LoseTrip(trip, "商队不再存在"); continue; }
                        ReconcileCargo(trip, party);
                        // The sighting time and place update only when the party is visible,
                        // player-owned, or sitting in the player's current settlement. On the open
                        // map, LastSeenAt keeps its earlier value.
                        if (party.IsVisible || trip.PlayerOwned || (party.CurrentSettlement != null && party.CurrentSettlement == Settlement.CurrentSettlement))
                        { trip.LastSeen = Hour; trip.LastSeenAt = party.CurrentSettlement != null ? party.CurrentSettlement.StringId : trip.LastSeenAt; }
                        // The start depot is looked up without a null check, and its TownId
                        // anchors progress normalisation.
                        var start = State.FindDepot(trip.DepotId); TradeCycle.NormalizeProgress(trip, start.TownId);
                        // Charter trips are ticked by TickCharter and skip all of the AI trade
                        // logic below.
                        if (trip.Charter != null) { using (_performance.Measure("charter-tick")) TickCharter(trip, true); continue; }
                        // Player-led trips get only the cargo and sighting updates above; the
                        // player drives them.
                        if (!trip.PlayerLed)
                        {
                            // If the mod is disabled, or a public unpurchased depot has the AI
                            // economy switched off, the trip is forced home and unpaused.
                            if (!Config.Enabled || (start.IsPublic && !start.IsPurchased && !Config.AiEconomyEnabled)) { trip.Returning = true; trip.Paused = false; }
                            ReconcileCash(trip, party);
                            if (party.Party.MapEvent != null) trip.Status = "交战中";
                            else
                            {
                                // A returning trip that is already in its home town settles and
                                // skips the rest of this hour's handling.
                                if (trip.Returning && party.CurrentSettlement == Place(start.TownId)) { using (_performance.Measure("trip-settle")) CompleteTrip(trip); continue; }
                                if (trip.Paused) { party.SetMoveModeHold(); trip.Status = "暂停"; }
                                else
                                {
                                    // While TickTravelResupply reports restocking, the trip
                                    // neither trades nor moves this hour.
                                    bool restocking; using (_performance.Measure("trip-resupply")) restocking = TickTravelResupply(trip);
                                    if (!restocking)
                                    {
                                        if (trip.Returning) { using (_performance.Measure("trip-move")) LeaveAndMove(trip); continue; }
                                        var location = ResolveTradingStop(trip, party, start);
                                        if (location != null)
                                        {
                                            // The arrival location is recorded only the first time
                                            // a trading stop is resolved.
                                            if (trip.ArrivalLocationId == null) trip.ArrivalLocationId = location.StringId;
                                            // A stop is processed at most every two hours after
                                            // LastArrival, unless NeedsDispatch was set on entry.
                                            // Example: LastArrival 100 at Hour 101 waits, and at
                                            // Hour 102 it proceeds.
                                            if (Hour - trip.LastArrival >= 2 || trip.NeedsDispatch)
                                            {
                                                trip.NeedsDispatch = false;
                                                TradeStopResult result; using (_performance.Measure("trip-stop")) result = ProcessStop(trip, location);
                                                // Continue moves the party on and Waiting holds it
                                                // in place. Any other result leaves the party as it
                                                // is.
                                                if (!trip.Closed && result == TradeStopResult.Continue) { using (_performance.Measure("trip-move")) LeaveAndMove(trip); }
                                                else if (result == TradeStopResult.Waiting) party.SetMoveModeHold();
                                            }
                                        }
                                        else using (_performance.Measure("trip-move")) MoveNext(trip, false);
                                        // A trip still open 720 hours after StartHour is forced to
                                        // return. Example: started at 1000, at Hour 1721 the gap
                                        // of 721 exceeds 720.
                                        if (!trip.Closed && Hour - trip.StartHour > 24 * 30) { trip.Returning = true; trip.Status = "超期返航"; }
                                    }
                                }
                            }
                        }
                    }
                    }
                    finally
                    {
                        _batchNeeds = false;
                        _hourlyNeeds.Clear();
                    }
                }
            });
        }
        /// <summary>
        /// Convenience overload that looks up the trip's depot first.
        /// </summary>
        private Settlement ResolveTradingStop(Shipment trip, MobileParty party)
        {
            return ResolveTradingStop(trip, party, State.FindDepot(trip.DepotId));
        }
        /// <summary>
        /// Passes TradeCycle.TradingStop the home town, the current settlement, whether the arrival
        /// is a village, whether the party and the gate share land or water, and the distance to
        /// the gate. With no arrival, that distance is infinity.
        /// </summary>
        private Settlement ResolveTradingStop(Shipment trip, MobileParty party, Depot depot)
        {
            var arrival = Place(trip.ArrivalLocationId);
            var current = party.CurrentSettlement;
            var id = TradeCycle.TradingStop(trip, depot == null ? null : depot.TownId, current == null ? null : current.StringId,
                arrival != null && arrival.IsVillage, arrival != null && party.Position.IsOnLand == arrival.GatePosition.IsOnLand,
                arrival == null ? double.PositiveInfinity : (party.GetPosition2D - arrival.GatePosition.ToVec2()).Length);
            return Place(id);
        }

        private void OnDay()
        {
            // Protection diagnostics run before the Running check, and only the exception message
            // is logged.
            try { PlayerProtectionCompatibility.LogDaily(); } catch (Exception protectionLogError) { Log.Write("PLAYER PROTECTION diagnostics: " + protectionLogError.Message); }
            if (!Running) return;
            Safe("Daily", delegate
            {
                using (_performance.Measure("daily"))
                {
                    foreach (var depot in State.Depots.ToList())
                    {
                // A depot is skipped when its town is missing, it cannot operate, or it is
                // disabled.
                var c = Place(depot.TownId); if (c == null || !depot.CanOperate || !depot.Enabled) continue;
                EnsureCityStartup(depot);
                RefreshNeeds(depot);
                // The same gate as the hourly tick applies: private depots, purchased depots, or
                // any depot when the AI economy is enabled.
                if (Config.Enabled && (!depot.IsPublic || depot.IsPurchased || Config.AiEconomyEnabled)) DeliverDepotInputs(depot);
                // New AI dispatch needs AutoDispatch, a town not under siege, and fewer open
                // shipments than the cap. The cap is MaxAiCaravansPerCity for public depots and 2
                // otherwise, so a private depot with 2 open trips gets none.
                if (Config.Enabled && (!depot.IsPublic || depot.IsPurchased || Config.AiEconomyEnabled) && depot.AutoDispatch && !c.IsUnderSiege && State.Shipments.Count(delegate (Shipment t) { return !t.Closed && t.DepotId == depot.Id; })
                    < (depot.IsPublic ? Config.MaxAiCaravansPerCity : 2))
                {
                    MaintainWorkingCapital(depot);
                    TryAttachAi(depot);
                }
                    }
                    foreach (var t in State.Shipments.Where(delegate (Shipment s) { return !s.Closed && !s.PlayerLed; }).ToList()) { var p = Party(t); if (p != null) ReconcileCash(t, p); }
                    // Running costs and proposals come before PruneLedger, and pruning comes
                    // before validation and the shipment purge.
                    PayCharterExpenses(); PayLogisticsExpenses(); AutoNationalProposals();
                    PruneLedger();
                    State.Validate();
                    // A closed shipment is purged only when every escort and charter is settled
                    // with no arrears and no cash, it is more than 2016 hours past StartHour, and
                    // no ledger entry still references it. Archiving the ledger first can free
                    // shipments here.
                    State.Shipments.RemoveAll(delegate (Shipment s) { return s.Closed && (s.CityEscort == null || s.CityEscort.Settled) && (s.TaskEscort == null || s.TaskEscort.Settled) && (s.Charter == null || s.Charter.Settled && s.Charter.WageArrears == 0 && s.Cash == 0) && Hour - s.StartHour > 24 * 84 && !State.Ledger.Any(delegate (LedgerEntry e) { return e.ShipmentId == s.Id; }); });
                }
            });
        }
        private void OnEntered(MobileParty party, Settlement settlement, Hero hero)
        {
            if (!Running || party == null || settlement == null) return;
            var trip = State.FindParty(party.StringId);
            if (trip != null)
            {
                // Reaching a resupply target only records the arrival and returns, so it is not
                // registered as a trade arrival.
                if (trip.ResupplyTargetId == settlement.StringId) { trip.ResupplyArrivalId = settlement.StringId; return; }
                var arrived = TradeCycle.Arrive(trip, settlement.StringId, Hour);
                // The sighting still updates when TradeCycle.Arrive reports that the entry is not
                // an arrival.
                if (party.IsVisible || trip.PlayerOwned || settlement == Settlement.CurrentSettlement)
                { trip.LastSeen = Hour; trip.LastSeenAt = settlement.StringId; }
                if (!arrived) return;
                trip.Status = trip.PlayerLed ? "等待玩家确认交易" : trip.Returning ? "返程到站，准备结算" : "到站交易";
                // NeedsDispatch lets the next hourly tick process this stop despite the two-hour
                // spacing.
                if (!trip.PlayerLed) { trip.NeedsDispatch = true; Log.Write("ARRIVE " + trip.Id + " at=" + settlement.StringId + " hour=" + Hour + " returning=" + trip.Returning); }
                if (trip.PlayerLed) { UpdateQuest(trip, "抵达 " + settlement.Name + "，在商栈选择「执行本订单交易」。"); Notice("跑商到站：" + settlement.Name + "。可在商栈执行订单交易。"); }
            }
        }
        private void OnDestroyed(MobileParty party, PartyBase destroyer)
        {
            if (party == null) return;
            var trip = State.FindParty(party.StringId);
            // The convoy-destroyed flag is set before LoseTrip runs for the same shipment.
            if (trip != null && trip.CityEscort != null) trip.CityEscort.ConvoyDestroyed = true;
            if (trip != null) Safe("PartyDestroyed", delegate { LoseTrip(trip, "商队被消灭或解散"); });
            // Only the first open logistics trip using this party is settled.
            var logistics = State.Logistics.FirstOrDefault(delegate (LogisticsTrip t) { return !t.Closed && t.PartyId == party.StringId; });
            // Mixed loads settle their manifest entries, as the hourly tick does for a vanished party.
            if (logistics != null) Safe("LogisticsDestroyed", delegate { if (IsMixedTask(logistics.Task)) LoseMixedLogistics(logistics, "运输队被消灭或解散"); else LoseLogistics(logistics, "运输队被消灭或解散"); });
        }
        /// <summary>
        /// Messages are shown only when player notifications are enabled in the config.
        /// </summary>
        public void Notice(string text) { if (Config.PlayerNotifications) InformationManager.DisplayMessage(new InformationMessage(text)); }
        public LedgerEntry Record(Depot depot, Shipment trip, Settlement at, string item, string kind, int quantity, int unitPrice, long amount, long cost, long profit, string note)
        {
            // State.Sequence is pre-incremented, so each entry gets the next number in order. With
            // no trip the leader is the depot label, and with no location the depot's town is
            // used.
            var e = new LedgerEntry { Sequence = ++State.Sequence, Quarter = Quarter, Year = CampaignTime.Now.GetYear, Season = (int)CampaignTime.Now.GetSeasonOfYear, Hour = Hour, DepotId = depot.Id, ShipmentId = trip == null ? null : trip.Id, Leader = trip == null ? "商栈" : trip.LeaderName, LocationId = at == null ? depot.TownId : at.StringId, ItemId = item, Kind = kind, Quantity = quantity, UnitPrice = unitPrice, Amount = amount, Cost = cost, Profit = profit, Note = note };
            State.Ledger.Add(e); return e;
        }
        private void PruneLedger()
        {
            // Pruning starts only when the ledger is over MaxLedgerEntries, and it removes one
            // whole quarter per call.
            if (State.Ledger.Count <= Config.MaxLedgerEntries) return;
            int oldest = State.Ledger.Min(delegate (LedgerEntry e) { return e.Quarter; });
            // The current quarter is never pruned, even when it alone exceeds the limit.
            if (oldest >= Quarter) return;
            var batch = State.Ledger.Where(delegate (LedgerEntry e) { return e.Quarter == oldest; }).ToList();
            // The oldest quarter is written to its own CSV before removal. Example: 1200 entries
            // against a limit of 1000, oldest quarter 5 and current quarter 7: quarter 5 is
            // archived and dropped today, and quarter 6 may follow tomorrow.
            ExportEntries(batch, "archive-quarter-" + oldest + ".csv");
            State.Ledger.RemoveAll(delegate (LedgerEntry e) { return e.Quarter == oldest; }); State.PrunedEntries += batch.Count; State.PrunedThroughQuarter = oldest;
        }
        public bool IsAllowed(Settlement location, MobileParty party, Settlement home)
        {
            // Only towns and villages not under siege qualify.
            if (location == null || (!location.IsTown && !location.IsVillage) || location.IsUnderSiege) return false;
            // Villages must also be inhabited and in the Normal state.
            if (location.IsVillage && (location.Village.IsDeserted || location.Village.VillageState != Village.VillageStates.Normal)) return false;
            // With no party, the home settlement's faction is used, so home must be non-null then.
            // A missing faction on either side counts as allowed.
            var f = party == null ? home.MapFaction : party.MapFaction; return f == null || location.MapFaction == null || !FactionManager.IsAtWarAgainstFaction(f, location.MapFaction);
        }
        internal string CharterOfferText(Depot depot)
        {
            // The route is planned automatically for regional mode, an explicit automatic setting,
            // an unset setting on an unpurchased depot, or an empty route.
            bool automatic = depot.Mode == "区域经营" || depot.AutomaticRoute == true || (!depot.AutomaticRoute.HasValue && !depot.IsPurchased) || depot.Route.Count == 0;
            var home = Place(depot.TownId);
            // Route entries are kept only if they resolve to towns other than home, with
            // duplicates removed.
            var route = (automatic ? PlanRoute(depot) : depot.Route).Where(x => Place(x) != null && Place(x).IsTown && Place(x) != home).Distinct().ToList();
            var idle = IdleCharterParty(depot);
            string quantity = "货量：待商队组建后核定，逐站货单见任务详情。";
            if (idle != null)
            {
                // With an idle party ready, planned stops replace the route and their delivery and
                // purchase targets give the quantity line.
                var plan = PlanPlayerStops(depot, idle, route, OrderNeeds(depot));
                route = plan.Select(p => p.TownId).ToList();
                quantity = "预计货量：交货 " + plan.Sum(p => p.Deliveries.Sum(l => l.Target)) + " 件，采购 " + plan.Sum(p => p.Purchases.Sum(l => l.Target)) + " 件。";
            }
            return quantity + "\n路线：" + PlaceName(depot.TownId) + (route.Count == 0 ? " → 待确定" : " → " + string.Join(" → ", route.Select(PlaceName).ToArray())) + " → 返回本城。\n" +
                (CanManage(depot) ? "收益：归本城商栈，无公共委托报酬；新委托不收押金。"
                    : CityEscortOffer(depot)) +
                "\n独立商队最多60人；双方到站后一键交易，缺货可确认离站。最终路线及货量以接单结果为准；玩家主队开支照常。";
        }
        private MobileParty IdleCharterParty(Depot d)
        {
            Settlement home = Place(d.TownId);
            return MobileParty.AllCaravanParties.FirstOrDefault(delegate (MobileParty p) {
                // A usable party is on this depot's caravan list, active, at home, not in a map
                // event, not owned by the player, and has 1 to 60 men.
                if (!d.Caravans.Contains(p.StringId) || !p.IsActive || p.CurrentSettlement != home || p.Party.MapEvent != null || p.Owner == Hero.MainHero || p.MemberRoster.TotalManCount == 0 || p.MemberRoster.TotalManCount > 60) return false;
        // A profile, when present, must not be on hold, and if upgraded it must lack no mounted
        // troops. The party also must not already serve a shipment or an open logistics trip.
        var profile = FleetProfile(p); return (profile == null || !profile.Hold && (!profile.Upgraded || MountedRules.Missing(profile.Target, p.MemberRoster.TotalManCount) == 0)) && State.FindParty(p.StringId) == null && !State.Logistics.Any(delegate (LogisticsTrip t) { return !t.Closed && t.PartyId == p.StringId; }); }); }
        internal bool CanStartCharter(Depot d, out string reason)
        {
            // City startup runs only when the session is ready and not faulted.
            if (SessionReady && !_faulted) EnsureCityStartup(d);
            reason = null;
            var home = d == null ? null : Place(d.TownId);
            // Checks run in order, and the first failure sets the reason. A null reason means the
            // charter can start.
            if (!SessionReady || _faulted || !Config.Enabled || d == null || !d.Enabled || !d.CanOperate) reason = "商栈尚未就绪或已暂停发车。";
            else if (home == null || Settlement.CurrentSettlement != home || home.IsUnderSiege || !IsAllowed(home, MobileParty.MainParty, home)) reason = "请本人进入可通行的出发城市。";
            else if (State.Shipments.Any(delegate (Shipment s) { return s.PlayerLed && !s.Closed; })) reason = "请先完成当前交易任务。";
            else if (State.Logistics.Any(delegate (LogisticsTrip s) { return s.Escort != null && s.Escort.Player && !s.Escort.Closed; })) reason = "请先完成当前国家护送合同。";
            else if (State.Shipments.Any(delegate (Shipment s) { return s.TaskEscort != null && !s.TaskEscort.ReturnedToDepot; })) reason = "请先归还旧合同借用护卫，再领取新委托。";
            else if (!CanManage(d) && CityHealthyPeople() < 20) reason = "初级护送需至少20名健康队员。";
            else if (!HasWork(d)) reason = "本城没有足够贸易资金、货物或采购需求。";
            else if (home.Notables.All(delegate (Hero h) { return !h.IsAlive || h.IsPrisoner; })) reason = "本城没有可用商队管事。";
            else if (IdleCharterParty(d) == null)
            {
                // With no idle caravan, the checks below test whether one can be formed from the
                // garrison.
                var garrison = home.Town.GarrisonParty;
                // Only non-hero troops count, minus their wounded.
                int soldiers = garrison == null ? 0 : garrison.MemberRoster.GetTroopRoster().Where(delegate (TroopRosterElement r) { return !r.Character.IsHero; }).Sum(delegate (TroopRosterElement r) { return r.Number - r.WoundedNumber; });
                // The threshold is 80 because the message asks for 30 free soldiers plus 50 kept
                // to hold the town.
                if (soldiers < 80) reason = "没有空闲商队；需至少30名可调健康守军，并保留50人守城。";
                else if (home.Town.Gold < (long)CityModel.TreasuryFloor(Config.MinCityTreasury, home.Town.Gold) + Config.AiOperatingGold + 200 || (long)d.Cash + Config.AiOperatingGold > int.MaxValue) reason = "城市缺少组队服务费、运营金，或商栈余额已满。";
                else if (home.Culture == null || !home.Culture.CaravanPartyTemplates.Any(delegate (PartyTemplateObject t) { return t.ShipHulls.Count == 0; })) reason = "本城没有可用陆上商队模板。";
            }
            return reason == null;
        }
    }
}
