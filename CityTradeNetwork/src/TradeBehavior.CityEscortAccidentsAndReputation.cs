/*
 * Runs the city escort contract for a shipment from travel through to settlement, and also keeps
 * the per-faction city reputation, town startup funding and the trade dashboard entry points.
 * MaintainCityEscorts calls MaintainCityEscortCore on each open or unsettled escort. The core
 * either lets normal travel continue, turns a lost convoy into an accident through
 * BeginCityAccident, reroutes a blocked convoy, or closes the contract through CloseCityEscort.
 * CompleteCityEscort is the handoff path once the player and convoy stand in the marked town: it
 * sells return cargo, stocks the remainder, closes the contract and either hands the convoy to
 * RecoverCityConvoy or parks it at home. All of these read and write the shared State (shipments,
 * depots, ledger and reputation pools) against the current Hour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Election;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Buildings;
using TaleWorlds.CampaignSystem.Settlements.Locations;
using TaleWorlds.CampaignSystem.Settlements.Workshops;
using TaleWorlds.CampaignSystem.Inventory;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.Localization;

namespace CityTradeNetwork
{
    public sealed partial class TradeBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Takes a final head count before closing, so settlement sees the latest crew size; it
        /// stops silently if there is no escort, it is already closed, or CityEscortRules.Close
        /// declines the result.
        /// </summary>
        private void CloseCityEscort(Shipment t, string result)
        {
            var escort = t.CityEscort; if (escort == null || escort.Closed) { return; }
            var p = Party(t); if (p != null) { CityEscortRules.ObservePeople(escort, p.MemberRoster.TotalManCount); }
            if (!CityEscortRules.Close(escort, result, Hour, Hero.MainHero.IsPrisoner)) { return; }
            StopCharterEscort(t); t.Closed = true;
            // Only "reported", "captured" and "overdue" get their own status text; every other
            // result, including success, early and forced, shows the ordinary handed-over text.
            t.Status = escort.Result == "reported" ? "事故已交接" : escort.Result == "captured" ? "被俘，委托终止" : escort.Result == "overdue" ? "事故逾期未报告" : "护送已交接";
            // A vanished convoy counts as zero people for the charter.
            FinishCharter(t, p == null ? 0 : p.MemberRoster.TotalManCount);
            RetryCityEscortClaim(t);
            // The quest counts as successful only for a full success or an accident reported in
            // time.
            FinishQuest(t, escort.Result == "success" || escort.Result == "reported");
            Notice(t.Status + "：应付 " + escort.TotalDue + "，已付 " + escort.Paid + " 第纳尔；信誉 " + (escort.ReputationChange >= 0 ? "+" : "") + escort.ReputationChange + "。");
        }
        /// <summary>
        /// Picks a handoff town. In an accident the home town wins when it is feasible. Otherwise
        /// the nearest other feasible town within 120 distance units is used, then home, and for
        /// accidents finally the nearest feasible town from the escort's AccidentHandoffs. Outside
        /// an accident the method may return null.
        /// </summary>
        private Settlement CityReceiver(Shipment t, bool accident)
        {
            var d = State.FindDepot(t.DepotId); var p = accident ? null : Party(t); var home = Place(d.TownId); var escort = t.CityEscort;
            // Travel days are distance / (max(1, speed) * 24), so zero speed cannot divide by
            // zero; for example a distance of 240 at speed 5 gives 2 days. The accident-only cap
            // of 10 days keeps the minimum inside the range later passed to RandomInt(minimum,
            // 11).
            Func<Settlement, bool> feasible = town => CitySafe(town, p, d)
                && !double.IsInfinity(CityDistance(MobileParty.MainParty, town))
                && (p == null || !double.IsInfinity(CityDistance(p, town)))
                && (!accident || CityEscortRules.MinimumReportDays(CityDistance(MobileParty.MainParty, town) / (Math.Max(1f, MobileParty.MainParty.Speed) * 24), 1.5) <= 10);
            if (accident && feasible(home)) { return home; }
            var nearest = Settlement.All.Where(s => s.IsTown && s != home && feasible(s)).Select(s => new { Town = s, Distance = CityDistance(MobileParty.MainParty, s) }).Where(s => s.Distance <= 120).OrderBy(s => s.Distance).FirstOrDefault();
            if (nearest != null) { return nearest.Town; }
            if (feasible(home)) { return home; }
            return accident ? escort.AccidentHandoffs.Select(Place).Where(feasible).OrderBy(s => CityDistance(MobileParty.MainParty, s)).FirstOrDefault() : null;
        }

        /// <summary>
        /// Turns the contract into an accident. It writes off the cargo and cash in the ledger,
        /// detaches the party from the depot, and then starts either a timed handoff at a receiver
        /// or a blocked accident whose deadline is paused.
        /// </summary>
        private void BeginCityAccident(Shipment t, string reason)
        {
            var escort = t.CityEscort; if (escort == null || escort.Closed || escort.Accident) { return; }
            escort.ConvoyDestroyed = true; StopCharterEscort(t);
            var d = State.FindDepot(t.DepotId);
            // Each lost stack is booked at its full basis as a negative result; for example a
            // stack with basis 500 records -500.
            foreach (var c in t.Cargo) { Record(d, t, null, c.ItemId, "货物损失", c.Quantity, 0, 0, c.Basis, -c.Basis, reason); }
            t.Cargo.Clear();
            if (t.Cash > 0) { Record(d, t, null, null, "资金损失", 0, 0, t.Cash, t.Cash, -t.Cash, reason); }
            // PlayerFunds is cleared along with Cash because nothing is left to return.
            t.Cash = 0; t.PlayerFunds = 0; d.Caravans.Remove(t.PartyId);
            var receiver = CityReceiver(t, true);
            // The report window is a random whole number of days, from the minimum travel-based
            // days up to the upper bound given to RandomInt.
            if (receiver != null) { var distance = CityDistance(MobileParty.MainParty, receiver); var days = distance / (Math.Max(1f, MobileParty.MainParty.Speed) * 24); var minimum = CityEscortRules.MinimumReportDays(days, 1.5); CityEscortRules.StartAccident(escort, Hour, receiver.StringId, days, MBRandom.RandomInt(minimum, 11)); } else { CityEscortRules.BeginBlockedAccident(escort, Hour); }
            t.Returning = true; t.Charter.Command = "wait"; t.Status = "事故待交接";
            UpdateQuest(t, "商队覆灭，请到安全城市报告。\n" + CityEscortText(t));
            Notice("商队覆灭，已进入事故待交接。" + (receiver == null ? "暂时没有安全接收点，期限暂停。" : "请前往" + receiver.Name + "，按期交接领取基础费10%。"));
        }
        /// <summary>
        /// Measures the maintenance pass and returns the core's answer. That answer is false only
        /// when a live convoy is on course toward a safe, reachable stop.
        /// </summary>
        private bool MaintainCityEscort(Shipment t)
        {
            using (_performance.Measure("city-maintenance")) { return MaintainCityEscortCore(t); }
        }

        /// <summary>
        /// The order of checks matters. A closed contract only retries its claim. Capture of the
        /// player closes the contract before any battle check. Nothing is judged while either party
        /// is in a map event, so a battle's outcome is known before the convoy is treated as lost.
        /// </summary>
        private bool MaintainCityEscortCore(Shipment t)
        {
            var escort = t.CityEscort; if (escort == null) { return false; }
            if (escort.Closed) { RetryCityEscortClaim(t); return true; }
            var p = Party(t); var main = MobileParty.MainParty;
            if (Hero.MainHero.IsPrisoner)
            {
                if (p == null && !escort.Accident) { BeginCityAccident(t, "商队在玩家被俘时覆灭"); }
                CloseCityEscort(t, "captured");
                // Cargo and cash are reconciled before recovery, because RecoverCityConvoy moves
                // t.Cargo and t.Cash into the new recovery shipment.
                if (p != null) { ReconcileCargo(t, p); ReconcileCash(t, p); RecoverCityConvoy(t, p); }
                return true;
            }
            if (main == null || main.Party.MapEvent != null || p != null && p.Party.MapEvent != null) { return true; }
            if (p == null && !escort.Accident) { BeginCityAccident(t, "商队被消灭或解散"); }
            // A party that still exists with no men is held rather than declared destroyed, until
            // the battle resolves or the party disbands.
            if (p != null && p.MemberRoster.TotalManCount == 0 && !escort.Accident) { StopCharterEscort(t); p.SetMoveModeHold(); t.Status = "商队无人，等待战斗结果或部队解散"; return true; }
            if (escort.Accident)
            {
                var handoff = Place(escort.HandoverTownId);
                // When the deadline is blocked or the handoff town has turned unsafe, the clock is
                // paused and a new receiver is sought. If no handoff town was ever set, the
                // accident is activated from scratch. Otherwise the deadline resumes and is pushed
                // to at least Hour + minimum * 24; for example at Hour 1000 with a minimum of 3
                // days it becomes at least 1072.
                if (escort.DeadlineBlocked || !CitySafe(handoff, null, State.FindDepot(t.DepotId)))
                {
                    CityEscortRules.BlockDeadline(escort, Hour); handoff = CityReceiver(t, true);
                    if (handoff != null)
                    {
                        var created = string.IsNullOrEmpty(escort.HandoverTownId); var travelDays = CityDistance(main, handoff) / (Math.Max(1f, main.Speed) * 24); var minimum = CityEscortRules.MinimumReportDays(travelDays, 1.5);
                        if (created) { CityEscortRules.ActivateAccident(escort, Hour, handoff.StringId, travelDays, MBRandom.RandomInt(minimum, 11)); }
                        else { escort.HandoverTownId = handoff.StringId; CityEscortRules.ResumeDeadline(escort, Hour); escort.ReportDeadlineHour = Math.Max(escort.ReportDeadlineHour, Hour + minimum * 24); }
                        UpdateQuest(t, "事故交接点改为" + handoff.Name + "。\n" + CityEscortText(t));
                    }
                }
                // An overdue report closes the contract. Otherwise an unreachable handoff town is
                // swapped for a reachable one without changing the deadline.
                if (CityEscortRules.IsOverdue(escort, Hour)) { CloseCityEscort(t, "overdue"); }
                else
                {
                    if (!escort.DeadlineBlocked && !CityReachable(handoff, main)) { var retarget = CityReceiver(t, true); if (retarget != null) { escort.HandoverTownId = retarget.StringId; } }
                    t.Status = escort.DeadlineBlocked ? "事故交接受阻，期限暂停" : "事故待交接：" + PlaceName(escort.HandoverTownId);
                }
                return true;
            }
            // This is the normal path. If the next stop is unsafe or the convoy cannot reach it,
            // the escort is marked ForcedReturn, which CompleteCityEscort later settles as
            // "forced" rather than "early".
            CityEscortRules.ObservePeople(escort, p.MemberRoster.TotalManCount);
            var target = Place(NextStop(t)); var d = State.FindDepot(t.DepotId);
            if (!CitySafe(target, p, d) || !CityReachable(target, p))
            {
                escort.ForcedReturn = true; t.Returning = true; t.QuestCancelled = false; StopCharterEscort(t); t.Charter.Command = "return";
                // The receiver is chosen with accident set to false, so the convoy's own
                // reachability is checked too; with no receiver the convoy holds in place.
                var receiver = CityReceiver(t, false); escort.HandoverTownId = receiver == null ? null : receiver.StringId; t.Status = receiver == null ? "交接点受阻，等待安全城市" : "客观受阻改派：" + receiver.Name;
                if (receiver == null) { p.SetMoveModeHold(); return true; }
                UpdateQuest(t, t.Status + "；实际交接后按完整履约结算。");
            }
            else if (!CityReachable(target, main))
            {
                // The stop is fine for the convoy but the player cannot reach it, so the convoy
                // waits until the player comes back into range.
                StopCharterEscort(t); p.SetMoveModeHold(); t.Status = "请回到可抵达任务站点的区域，继续护送"; return true;
            }
            return false;
        }
        /// <summary>
        /// Closed shipments stay in the loop until their escort is settled, so claims keep being
        /// retried. The ToList snapshot is needed because maintenance can add recovery shipments to
        /// State.Shipments while iterating.
        /// </summary>
        private void MaintainCityEscorts()
        {
            foreach (var t in State.Shipments.Where(s => s.CityEscort != null && (!s.Closed || !s.CityEscort.Settled)).ToList()) { MaintainCityEscort(t); }
        }
        /// <summary>
        /// Creates a one-shot returning shipment that takes over the surviving convoy. It shares
        /// the original's cargo list object, and the original then gets a fresh empty list and zero
        /// cash, so the goods and money are counted only once. Destinations are cleared, the party
        /// is registered with the depot without duplicates, and it moves only when it is not in
        /// battle.
        /// </summary>
        private void RecoverCityConvoy(Shipment original, MobileParty p)
        {
            var d = State.FindDepot(original.DepotId);
            var t = new Shipment
            {
                Id = "ctn_recovery_" + Guid.NewGuid().ToString("N"), DepotId = original.DepotId, PartyId = p.StringId, LeaderId = original.LeaderId, LeaderName = original.LeaderName,
                Cash = original.Cash, InitialCash = original.Cash, PrivateCash = original.PrivateCash, PlayerFunds = original.PlayerFunds, Cargo = original.Cargo,
                Route = new List<string>(), Purchases = new List<Need>(), Returning = true, OneShot = true, StartHour = Hour, LastArrival = Hour, Transport = original.Transport, Status = "商栈接管，实际回收途中"
            };
            foreach (var c in t.Cargo) { c.DestinationId = null; }
            original.Cargo = new List<Stock>(); original.Cash = 0; original.PlayerFunds = 0;
            State.Shipments.Add(t); if (!d.Caravans.Contains(p.StringId)) { d.Caravans.Add(p.StringId); }
            PrepareParty(t);
            if (p.Party.MapEvent == null) { MoveNext(t, false); }
        }
        /// <summary>
        /// Sells cargo to the depot's home market only. For each distinct trade item it sells up to
        /// the smaller of the held count and DestinationGap, one unit at a time, pricing each unit
        /// afresh.
        /// </summary>
        private void BuyCityReturnCargo(Shipment t, Settlement town)
        {
            var d = State.FindDepot(t.DepotId); var p = Party(t);
            if (town == null || town.StringId != d.TownId) { return; }
            foreach (var itemId in t.Cargo.Select(s => s.ItemId).Distinct().ToList())
            {
                var item = Item(itemId); if (!IsTradeItem(item)) { continue; }
                for (int count = Math.Min(Inventory.Count(t.Cargo, itemId), DestinationGap(town, item, t)), index = 0; index < count; index++)
                {
                    var price = Price(town, item, p, false);
                    // A shortfall in town gold, or a sum that would overflow int for trip cash or
                    // party trade gold, ends that item only; later items are still tried.
                    if (town.Town.Gold < price || (long)t.Cash + price > int.MaxValue || (long)p.PartyTradeGold + price > int.MaxValue) { break; }
                    var removed = Inventory.Take(t.Cargo, itemId, 1); p.ItemRoster.AddToCounts(item, -1); town.ItemRoster.AddToCounts(item, 1); town.Town.ChangeGold(-price);
                    ChangeTripCash(t, price, removed.PlayerShare); RecordCitySale(t, price);
                    // Profit is price minus the unit's basis; for example price 120 and basis 90
                    // book 30.
                    Record(d, t, town, itemId, "返城需求收购", 1, price, price, removed.Basis, price - removed.Basis, "城市市场实际付款，不是仓库调拨");
                }
            }
        }
        /// <summary>
        /// Both the player and the convoy must be inside the marked stop, the shipment must be
        /// returning and the stop must be safe, otherwise the method throws. At home, leftover
        /// cargo goes into depot stock as a commission-free transfer, and trip cash is detached
        /// from party trade gold through the ref value.
        /// </summary>
        private void CompleteCityEscort(Shipment t)
        {
            var p = Party(t); var d = State.FindDepot(t.DepotId); var stop = Place(NextStop(t));
            if (!t.Returning || p == null || stop == null || Settlement.CurrentSettlement != stop || p.CurrentSettlement != stop || !CitySafe(stop, p, d))
            { throw new InvalidOperationException("请玩家与商队实际到达标记交接城后交付。"); }
            ReconcileCargo(t, p); ReconcileCash(t, p); CityEscortRules.ObservePeople(t.CityEscort, p.MemberRoster.TotalManCount);
            BuyCityReturnCargo(t, stop);
            if (stop.StringId == d.TownId)
            {
                foreach (var s in t.Cargo.ToList()) { var i = Item(s.ItemId); if (i != null) { p.ItemRoster.AddToCounts(i, -s.Quantity); s.DestinationId = null; Inventory.Put(d.Stock, s); Record(d, t, stop, s.ItemId, "返城入库", s.Quantity, 0, 0, 0, 0, "库存调拨不计佣金"); } }
                t.Cargo.Clear(); var remaining = p.PartyTradeGold; CityEscortRules.DetachReturnCash(t.CityEscort, t.Cash, ref remaining); p.PartyTradeGold = remaining; ReturnCharterCash(t);
            }
            // Mode example: 3 of 3 destinations completed gives "success", 2 of 3 gives "early",
            // and ForcedReturn overrides both.
            var mode = t.CityEscort.ForcedReturn ? "forced" : t.CityEscort.CompletedStops.Count == t.CityEscort.Destinations.Count ? "success" : "early";
            CloseCityEscort(t, mode); d.TotalTrips++;
            // Away from home the convoy becomes a recovery shipment; at home it is held,
            // registered as a depot caravan and its charter debt is paid.
            if (stop.StringId != d.TownId) { RecoverCityConvoy(t, p); }
            else { p.SetMoveModeHold(); if (!d.Caravans.Contains(p.StringId)) { d.Caravans.Add(p.StringId); } PayClosedCharterDebt(t); }
            RefreshNeeds(d);
        }
        /// <summary>
        /// Builds the offer text from the town's reputation line followed by the fixed contract
        /// terms.
        /// </summary>
        internal string CityEscortOffer(Depot d)
        {
            var town = Place(d.TownId); CityReputationForTown(town);
            return CityReputationLine(town) + "\n无押金；可选保供采购或盈利贸易。保障费1000–5000，按商栈预算降级；初级需20名健康队员，最高150名。\n完整交接：保障费按商队人员保全比例结算，另付真实销售额3%–5%（签约锁定）。提前返城按站点及人员比例结算，无提成，并按未完成比例扣信誉。\n覆灭按期报告支付保障费10%；逾期不支付、信誉−5。被俘不支付、不降信誉。";
        }
        /// <summary>
        /// Summarises the contract. In an open accident it shows the remaining days, floored at
        /// zero, and the on-time payout BaseFee / 10, so a base fee of 3000 shows 300; an open
        /// contract without an accident lists its accident cities instead.
        /// </summary>
        internal string CityEscortText(Shipment t)
        {
            var escort = t.CityEscort; if (escort == null) { return ""; }
            var text = escort.Type + " · " + escort.Tier + "级 · 保障费 " + escort.BaseFee.ToString("N0") + " · 销售提成 " + escort.CommissionPercent + "%\n"
                + "站点 " + escort.CompletedStops.Count + "/" + escort.Destinations.Count + " · 商队损失 " + escort.LostPeople + "/" + escort.OriginalPeople + " · 实际销售 " + escort.Sales.ToString("N0");
            if (escort.Accident && !escort.Closed) { text += "\n事故交接：" + PlaceName(escort.HandoverTownId) + (escort.DeadlineBlocked ? " · 暂无安全接收点，期限暂停" : " · 剩余" + Math.Max(0, (escort.ReportDeadlineHour - Hour) / 24).ToString("F1") + "日 · 按期可领" + escort.BaseFee / 10); }
            else if (!escort.Closed) { text += "\n事故代办城市：" + string.Join("、", escort.AccidentHandoffs.Select(PlaceName).ToArray()); }
            if (escort.ForcedReturn && !escort.Accident) { text += "\n客观受阻改派，实际交接后按完整履约结算。"; }
            if (escort.Closed) { text += "\n结算：保障费 " + escort.BaseDue + " ＋提成 " + escort.CommissionDue + " · 已付 " + escort.Paid + "/" + escort.TotalDue + " · 信誉" + (escort.ReputationChange >= 0 ? "+" : "") + escort.ReputationChange; }
            return text;
        }
        /// <summary>
        /// True for active non-player parties tied to a shipment that is not player-led or has a
        /// charter, or listed among any depot's caravans.
        /// </summary>
        internal bool ProtectCityCaravanSize(MobileParty party)
        {
            if (party == null || party == MobileParty.MainParty || !party.IsActive) { return false; }
            var trip = State.FindParty(party.StringId); return trip != null && (!trip.PlayerLed || trip.Charter != null) || State.Depots.Any(d => d.Caravans.Contains(party.StringId));
        }
        /// <summary>
        /// Moves a positive global reputation into the pool of the player's kingdom, but only while
        /// the per-kingdom dictionary is empty; the global value is then zeroed.
        /// </summary>
        private void EnsureCityReputation()
        {
            if (State.CityEscortReputationByKingdom == null) { State.CityEscortReputationByKingdom = new Dictionary<string, int>(); }
            if (State.CityEscortReputation <= 0 || State.CityEscortReputationByKingdom.Count > 0) { return; }
            var kingdom = Hero.MainHero != null && Hero.MainHero.Clan != null ? Hero.MainHero.Clan.Kingdom : null;
            if (kingdom == null) { return; }
            State.CityEscortReputationByKingdom[kingdom.StringId] = State.CityEscortReputation;
            State.CityEscortReputation = 0;
        }
        /// <summary>
        /// Key precedence is the owner clan's kingdom, then the map faction when it is a Kingdom,
        /// otherwise "town:" plus the town id, so each independent town has its own pool.
        /// </summary>
        internal string CityReputationKey(Settlement town)
        {
            if (town == null) { return ""; }
            var kingdom = town.OwnerClan != null ? town.OwnerClan.Kingdom : null;
            if (kingdom == null && town.MapFaction is Kingdom) { kingdom = (Kingdom)town.MapFaction; }
            return kingdom == null ? "town:" + town.StringId : kingdom.StringId;
        }
        internal string CityReputationFactionName(Settlement town)
        {
            if (town == null) { return "本城"; }
            var kingdom = town.OwnerClan != null ? town.OwnerClan.Kingdom : null;
            if (kingdom == null && town.MapFaction is Kingdom) { kingdom = (Kingdom)town.MapFaction; }
            return kingdom != null ? kingdom.Name.ToString() : "独立城市";
        }
        /// <summary>
        /// A missing or empty key falls back to the global State.CityEscortReputation value.
        /// </summary>
        internal int CityReputationFor(string key)
        {
            if (string.IsNullOrEmpty(key)) { return State.CityEscortReputation; }
            int value; return State.CityEscortReputationByKingdom != null && State.CityEscortReputationByKingdom.TryGetValue(key, out value) ? value : State.CityEscortReputation;
        }
        internal int CityReputationForTown(Settlement town) { return CityReputationFor(CityReputationKey(town)); }
        /// <summary>
        /// An empty kingdom id yields 0 here rather than the global fallback.
        /// </summary>
        internal int CityReputationForKingdom(string kingdomId) { return string.IsNullOrEmpty(kingdomId) ? 0 : CityReputationFor(kingdomId); }
        /// <summary>
        /// Clamps the result to 0..int.MaxValue using long arithmetic and returns the change
        /// actually applied; for example 3 with delta -5 stores 0 and returns -3. A key not yet
        /// stored starts from the global fallback.
        /// </summary>
        internal int AddCityReputation(string key, int delta)
        {
            if (string.IsNullOrEmpty(key) || delta == 0) { return 0; }
            EnsureCityReputation(); var before = CityReputationFor(key);
            long value = Math.Max(0L, Math.Min(int.MaxValue, (long)before + delta));
            State.CityEscortReputationByKingdom[key] = (int)value;
            return (int)value - before;
        }
        internal string CityReputationLine(Settlement town)
        {
            if (town == null) { return ""; }
            var value = CityReputationForTown(town);
            return "城市信誉（" + CityReputationFactionName(town) + "同势力共享） " + value + "/100 · " + (value >= 100 ? "国家护送资格已解锁" : "国家护送需100");
        }
        /// <summary>
        /// Shows nothing unless the player is in a settlement.
        /// </summary>
        internal void ShowCityReputation()
        {
            var town = Settlement.CurrentSettlement; if (town == null) { return; }
            Alert("城市信誉与护送资格", CityReputationLine(town) + "\n同势力所有城市共用这一信誉池；城市护送结算与同势力国家护送结算都会增减该池。\n城市护送等级沿用 0/25/60/110/180；国家护送只看本势力城市信誉是否达到100。", null, "关闭");
        }
        /// <summary>
        /// Funds a public, operable town depot from the real town treasury, only while the town's
        /// gold is above MinCityTreasury.
        /// </summary>
        internal void EnsureCityStartup(Depot depot)
        {
            if (!Config.Enabled || depot == null || !depot.IsPublic || !depot.CanOperate) { return; }
            var town = Place(depot.TownId); if (town == null || !town.IsTown) { return; }
            if (town.Town.Gold <= Config.MinCityTreasury) { return; }
            var target = CityModel.StartupTarget(Config);
            if (!depot.StartupRecognized)
            {
                // Public cash is cash minus player funds, floored at 0 for each part; for example
                // a depot with 5000 cash and 1200 player funds plus a shipment with 800 cash and
                // 1000 player funds gives 3800 + 0 = 3800. The larger of this and past ledger
                // investment is recognised.
                var current = Math.Max(0L, (long)depot.Cash - depot.PlayerFunds) + State.Shipments.Where(s => s.DepotId == depot.Id && !s.Closed).Sum(s => Math.Max(0L, (long)s.Cash - s.PlayerFunds));
                var legacy = State.Ledger.Where(e => e.DepotId == depot.Id && (e.Kind == "城市投入" || e.Kind == "城市初始运营金")).Sum(e => Math.Max(0L, e.Amount));
                CityModel.RecognizeStartup(depot, target, Math.Max(current, legacy));
            }
            // StartupTransfer lowers the local gold copy through ref, and ChangeGold applies the
            // negative difference to the town.
            var gold = town.Town.Gold; var old = gold; var granted = CityModel.StartupTransfer(depot, ref gold, target, CityModel.TreasuryFloor(Config.MinCityTreasury, town.Town.Gold)); if (granted == 0) { return; } town.Town.ChangeGold(gold - old);
            Record(depot, null, town, null, "城市初始运营金", 0, 0, granted, 0,0, "真实城市金库拨入，保留金库底线；累计" + depot.StartupGranted + "/" + target + "，公共资金不可个人取用");
        }
        /// <summary>
        /// The second GetDepot argument is true when the player does not own the workshop.
        /// </summary>
        public bool OpenWorkshopTrade(Workshop workshop, string tab)
        {
            if (workshop == null || workshop.Settlement == null || !SessionReady) { return false; }
            IndexWorld();
            return TradeDashboardScreen.Open(this, GetDepot(workshop.Settlement, workshop.Owner != Hero.MainHero), tab);
        }
        public void OpenFlatTrade(Settlement town)
        {
            if (town == null || !town.IsTown || !SessionReady) { return; }
            IndexWorld();
            // A player depot keyed "player:" plus the town id comes first; the town view opens if
            // the dashboard does not.
            var depot = State.FindDepot("player:" + town.StringId) ?? GetDepot(town, !town.Town.Workshops.Any(w => w.Owner == Hero.MainHero));
            if (!TradeDashboardScreen.Open(this, depot, "商队")) { OpenTown(town); }
        }
    }
}
