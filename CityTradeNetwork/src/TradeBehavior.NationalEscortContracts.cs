/*
 * Runs escort contracts for national transport trips (task "国家运输"), from the offer to payment.
 * When a loaded carrier is about to leave, PrepareNationalEscortDeparture holds it for up to 24
 * hours so the player can sign, or picks a nearby AI lord of the issuing kingdom.
 * BeginNationalEscort then creates the contract through NationalEscortRules.
 * MaintainNationalEscorts closes contracts on capture, destruction or loss of the escort.
 * SampleNationalEscort credits escorted distance, and Close/Settle pay from the national house's
 * cash. The player's follow request and the two map markers are fields shared across these
 * methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.TradeSystem;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

namespace CityTradeNetwork
{
    public sealed partial class TradeBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Checks run in a fixed order and only the first failure is kept as the reason. The method
        /// returns true only when every check passes, which leaves reason null.
        /// </summary>
        private bool PlayerNationalEligible(LogisticsTrip t, out string reason)
        {
            reason = null;
            MobileParty player = MobileParty.MainParty; var order = LogisticsOrder(t);
            MobileParty carrier = LogisticsParty(t);
            Kingdom nation = Nation(t.KingdomId);
            // Rejects trips that are closed, returning, not national, already escorted, or whose
            // order or carrier is gone or recalled.
            if (!SessionReady || !Config.Enabled || t.Closed || t.Returning || t.Task != "国家运输" || t.Escort != null ||
                order == null || order.Recalled || carrier == null) reason = "该运输已出发、结束或已签有护送合同。";
            else if (Hero.MainHero.IsPrisoner || player == null || player.Army != null || player.Party.MapEvent != null || player.MemberRoster.TotalHealthyCount < NationalEscortRules.MinimumTroops)
                reason = "需本人独立队伍至少200名健康人员，且不在军团、战斗或被俘状态。";
            else if (CurrentNationalEscort() != null || ActivePlayerTrip() != null) reason = "请先交接现有护送或城市交易任务。";
            else if (!EscortNonHostile(player, order) || !TreatyValid(order.SellerId, order.BuyerId)) reason = "须与交接两国非敌对，且两国贸易关系有效。";
            else if (nation == null || nation.Leader == null || (player.MapFaction != nation && nation.Leader.GetRelation(Hero.MainHero) < 80)) reason = "外国领袖邀请需与该领袖关系至少80。";
            else if (player.MapFaction == nation && CityReputationForKingdom(nation.StringId) < 100)
                reason = "本国城市信誉 " + CityReputationForKingdom(nation.StringId) + "/100；同势力城市共享信誉，达到100才能接本国国家护送合同。";
            else if (carrier.CurrentSettlement == null || carrier.CurrentSettlement != Place(t.OriginTownId) || player.CurrentSettlement != carrier.CurrentSettlement)
                reason = "请本人前往运输队出发城市签约。";
            else if ((t.EscortOfferMade && Hour >= t.EscortOfferUntil) || !t.Loaded) reason = "招募已结束或货物尚未装妥。";
            return reason == null;
        }
        /// <summary>
        /// Returns an empty string for other trip kinds. Without a contract it shows the offer
        /// terms; with one it shows progress, then due, paid and outstanding amounts once closed,
        /// or an estimate while open.
        /// </summary>
        public string NationalEscortSummary(LogisticsTrip t)
        {
            if (t == null || t.Task != "国家运输") return "";
            NationalEscortContract c = t.Escort; Kingdom nation = Nation(t.KingdomId);
            string rep = "\n城市信誉（" + (nation == null ? "发行势力" : nation.Name.ToString()) + "共享） " +
                CityReputationForKingdom(t.KingdomId) + "/100。";
            if (c == null) return "\n护送招募：本人独立队伍200名健康人员，无押金。\n基础10,000；每有效距离3；每次援护胜仗1,000。护送包含实际返城交接。" + rep + "\n允许战损 " + Config.NationalEscortTolerancePercent + "%（运输队出发人数）；超出后按比例减少基础费。";
            Hero hero = EscortHero(c);
            return "\n护送者：" + (hero == null ? "原护送英雄" : hero.Name.ToString()) + " · " + c.Status + "\n有效距离 " + c.Distance.ToString("0.0") +
                " · 援护胜仗 " + c.DefenseEvents.Count + "\n运输队损失 " + c.LostPeople + "/" + c.OriginalPeople + " · 允许 " + c.TolerancePercent + "%" + rep +
                (c.Closed ? "\n应付 " + c.TotalDue + " · 已付 " + c.Paid + " · 待付 " + (c.TotalDue - c.Paid) : "\n预计报酬 " + NationalEscortRules.Estimate(c)) + " 第纳尔";
        }
        /// <summary>
        /// If the player already escorts a trip, that trip's menu opens directly. Otherwise the
        /// list shows loaded national trips whose carrier waits in its origin town and whose
        /// recruiting window is unopened or still open.
        /// </summary>
        public void OpenCurrentNationalEscort()
        {
            LogisticsTrip current = CurrentNationalEscort();
            if (current != null) { OpenNationalEscort(current); return; }
            var offers = State.Logistics.Where(t => !t.Closed && t.Task == "国家运输" && t.Escort == null &&
                !t.Returning && t.Loaded && (!t.EscortOfferMade || Hour < t.EscortOfferUntil) && LogisticsParty(t) != null &&
                LogisticsParty(t).CurrentSettlement == Place(t.OriginTownId)).ToList();
            // The chosen id is looked up in the same offers snapshot, so a trip that no longer
            // qualifies by then is not reopened through this list.
            Choose("国家物流护送", "200名健康人员，无押金；出发和实际返城均属护送路线。同势力城市信誉共享，达到100可接该势力国家护送合同。", offers.Select(t =>
                Row(t.Id, PlaceName(t.OriginTownId) + " → " + PlaceName(t.TargetTownId),
                    "货物 " + Inventory.Units(t.Cargo) + " 件 · 城市信誉 " + CityReputationForKingdom(t.KingdomId) + "/100", true)).ToList(), id =>
            { LogisticsTrip t = offers.FirstOrDefault(x => x.Id == (string)id); if (t != null) OpenNationalEscort(t); }, null, true);
        }
        /// <summary>
        /// The accept row is always listed but disabled, showing the reason, when the player is
        /// ineligible. Follow, manual and early-return rows appear only for the player's own open
        /// contract.
        /// </summary>
        public void OpenNationalEscort(LogisticsTrip t)
        {
            if (t == null || t.Task != "国家运输") return; var rows = new List<InquiryElement>(); NationalEscortContract c = t.Escort;
            string why; bool ok;
            if (c == null) { ok = PlayerNationalEligible(t, out why); rows.Add(Row("accept", "签署国家护送合同", why ?? "无押金，护送至目的商行，再随运输队返城交接。", ok)); }
            else if (c.Player && !c.Closed) { rows.Add(Row("follow", "自动跟随运输队", "", true)); rows.Add(Row("manual", "切回手动护送", "", true)); rows.Add(Row("early", "提前返城交接", "按完成比例和战损结算基础费；未完成比例扣信誉。", true)); }
            rows.Add(Row("close", "关闭", "", true));
            Choose("国家运输护送", PlaceName(t.OriginTownId) + " → " + PlaceName(t.TargetTownId) + "\n货物 " + Inventory.Units(t.Cargo) + " 件" + NationalEscortSummary(t) + "\n全军覆没或被俘无报酬；被俘不扣信誉。", rows, value => { string v = (string)value;
                // Follow sets both the contract flag and the behaviour's request, then closes the
                // dashboard so the carrier can lead. Early return re-checks c.Closed inside the
                // confirmation because the contract can close while the dialog is open.
                if (v == "accept") SettingsUiAction(() => AcceptNationalEscort(t)); else if (v == "follow") { _nationalFollowRequested = true; c.Following = true; if (TradeDashboardScreen.Current != null) TradeDashboardScreen.Current.RequestClose(); Notice("自动护送指令已记录；关闭面板后运输队领路。"); }
                else if (v == "manual") { c.Following = false; StopNationalFollowing(t); Notice("已切换手动护送，靠近运输队继续计程。"); } else if (v == "early") Confirm("提前返城", "停止后续交付，运输队真实返城；按完成比例结算并扣除未完成部分信誉。", () => { if (!c.Closed) { c.EarlyReturn = true; t.Returning = true; c.Following = true; _nationalFollowRequested = true; c.Status = "提前返城"; Notice("已通知运输队提前返城，交接后结算。"); } }); }, null, true);
        }
        /// <summary>
        /// Returns 0 if the carrier or target town is missing. If the map model gives NaN,
        /// infinity, a negative value or more than 100000, the straight-line distance is used
        /// instead.
        /// </summary>
        private double NationalRouteDistance(LogisticsTrip t)
        {
            MobileParty p = LogisticsParty(t); Settlement target = Place(t.TargetTownId);
            if (p == null || target == null) return 0; float d = Campaign.Current.Models.MapDistanceModel.GetDistance(p, target, false, MobileParty.NavigationType.All, out _);
            return float.IsNaN(d) || float.IsInfinity(d) || d < 0 || d > 100000 ? (p.GetPosition2D - target.GetPosition2D).Length : d;
        }
        /// <summary>
        /// Expected distance is twice the outbound distance because the contract includes the real
        /// return to the origin. house.Cash is passed by reference so Begin can adjust the national
        /// house's funds. A player escort is led by the follow request and markers; an AI escort
        /// has its own decisions frozen and is ordered to escort the carrier.
        /// </summary>
        private void BeginNationalEscort(LogisticsTrip t, MobileParty escort, Hero hero, bool player)
        {
            NationalHouse house = House(t.KingdomId); MobileParty carrier = LogisticsParty(t); double outbound = NationalRouteDistance(t);
            t.Escort = NationalEscortRules.Begin("ne_" + Guid.NewGuid().ToString("N"), t.Id, t.OrderId, t.KingdomId, hero.StringId, escort.StringId, player, carrier.MemberRoster.TotalManCount, Config.NationalEscortTolerancePercent, outbound * 2, ref house.Cash);
            NationalEscortContract c = t.Escort; c.StartedHour = Hour; c.ExpectedDistance = outbound * 2; c.OutboundDistance = outbound;
            // Stores the carrier roster as "characterId:count" strings.
            c.People = carrier.MemberRoster.GetTroopRoster().Select(r => r.Character.StringId + ":" + r.Number).ToList();
            c.Following = true; c.HasSample = false;
            if (player) { _nationalFollowRequested = true; RefreshNationalEscortMarker(); }
            else { escort.Ai.SetDoNotMakeNewDecisions(true); escort.SetMoveEscortParty(carrier, MobileParty.NavigationType.All, false); }
            Log.Write("NATIONAL ESCORT signed trip=" + t.Id + " hero=" + hero.StringId + " player=" + player + " tolerance=" + c.TolerancePercent);
        }
        private void AcceptNationalEscort(LogisticsTrip t)
        {
            // Eligibility is checked again because the game state may have changed since the menu
            // row was built; on failure the reason is thrown as the exception message.
            string why; if (!PlayerNationalEligible(t, out why)) throw new InvalidOperationException(why);
            BeginNationalEscort(t, MobileParty.MainParty, Hero.MainHero, true); Notice("国家护送合同已签署，无押金；运输队与下一站已标记。");
        }
        /// <summary>
        /// Returns true when the carrier may leave and false to keep it waiting. Trips that are not
        /// national, already escorted, returning or unloaded pass straight through. The first call
        /// opens a 24-hour window and holds the carrier; after the window the carrier leaves
        /// without an escort.
        /// </summary>
        private bool PrepareNationalEscortDeparture(LogisticsTrip t, MobileParty p)
        {
            if (t.Task != "国家运输" || t.Escort != null || t.Returning || !t.Loaded) return true;
            if (!t.EscortOfferMade) { t.EscortOfferMade = true; t.EscortOfferUntil = Hour + 24; t.Status = "等候国家护送者（最多一天）"; p.SetMoveModeHold(); }
            if (Hour >= t.EscortOfferUntil) return true;
            // If the kingdom cannot be resolved, or the player leads it, no AI escort is chosen
            // and the carrier waits out the window.
            Kingdom k = Nation(t.KingdomId); if (k == null || k.Leader == Hero.MainHero) return false;
            // While the player plausibly qualifies (leader relation at least 80, enough healthy
            // troops, non-hostile, no other escort or city trip), the offer is left to the player.
            if (k.Leader != null && k.Leader.GetRelation(Hero.MainHero) >= 80 && MobileParty.MainParty != null && MobileParty.MainParty.MemberRoster.TotalHealthyCount >= NationalEscortRules.MinimumTroops && EscortNonHostile(MobileParty.MainParty, LogisticsOrder(t)) && CurrentNationalEscort() == null && ActivePlayerTrip() == null) return false;
            // Candidates must be lords of the issuing kingdom other than its leader, free, not in
            // an army or battle, and at least MinimumTroops strong. They must be idle, holding or
            // travelling, not escorting another open contract, not owned by this behaviour, on the
            // same land or sea as the carrier, and within 20 units. The nearest wins, with ties
            // broken by StringId.
            MobileParty protector = _parties.Values.Where(x => x != p && x != MobileParty.MainParty && x.IsActive && x.LeaderHero != null && x.LeaderHero != k.Leader &&
                x.LeaderHero.Clan != null && x.LeaderHero.Clan.Kingdom == k && !x.LeaderHero.IsPrisoner && x.Army == null && x.Party.MapEvent == null &&
                x.MemberRoster.TotalHealthyCount >= NationalEscortRules.MinimumTroops && (x.DefaultBehavior == AiBehavior.None || x.DefaultBehavior == AiBehavior.Hold || x.DefaultBehavior == AiBehavior.GoToSettlement || x.DefaultBehavior == AiBehavior.GoToPoint || x.DefaultBehavior == AiBehavior.PatrolAroundPoint) &&
                !State.Logistics.Any(a => a.Escort != null && !a.Escort.Closed && a.Escort.EscortPartyId == x.StringId) && !OwnsParty(x) && x.Position.IsOnLand == p.Position.IsOnLand &&
                (x.GetPosition2D - p.GetPosition2D).Length <= 20).OrderBy(x => (x.GetPosition2D - p.GetPosition2D).Length).ThenBy(x => x.StringId).FirstOrDefault();
            if (protector == null) return false;
            // If Begin refuses, its message becomes the trip status and the carrier keeps waiting.
            try { BeginNationalEscort(t, protector, protector.LeaderHero, false); return true; } catch (InvalidOperationException ex) { t.Status = ex.Message; return false; }
        }
        private void MaintainNationalEscorts()
        {
            // ToList copies the trips first because closing and settling change contracts during
            // the loop.
            foreach (LogisticsTrip t in State.Logistics.Where(x => x.Escort != null).ToList())
            {
                NationalEscortContract c = t.Escort; MobileParty carrier = LogisticsParty(t), e = NationalEscortParty(c); Hero hero = EscortHero(c);
                if (!c.Closed)
                {
                    // Capture is checked before destruction and recall, so a captured escort
                    // closes as "captured" even if the carrier is also gone.
                    if (hero != null && hero.IsPrisoner) CloseNationalEscort(t, "captured");
                    else if (carrier == null || t.Closed) CloseNationalEscort(t, "destroyed");
                    else if (hero == null || e == null) { t.Returning = true; t.Recalled = true; CloseNationalEscort(t, "recall"); }
                    else
                    {
                        NationalEscortRules.ObservePeople(c, carrier.MemberRoster.TotalManCount);
                        // Keeps the contract open but recalls the trip when an AI escort's hero
                        // left the kingdom or either party became hostile.
                        if ((!c.Player && (hero == null || hero.Clan == null || hero.Clan.Kingdom != Nation(c.KingdomId))) || !EscortNonHostile(e, LogisticsOrder(t))) { t.Returning = true; t.Recalled = true; c.Status = "护送资格变化，国家召回"; }
                        if (!c.Player && e != null && e.Army != null) { t.Returning = true; t.Recalled = true; }
                        // The escort order is reissued on each pass so an AI escort that drifted
                        // returns to the carrier once free of battle and armies.
                        if (!c.Player && e != null && e.Party.MapEvent == null && e.Army == null && hero != null && hero.Clan != null && hero.Clan.Kingdom == Nation(c.KingdomId)) e.SetMoveEscortParty(carrier, MobileParty.NavigationType.All, false);
                    }
                }
                // Closed contracts go through settlement on every pass; Settle's own flags keep
                // reputation and AI release from applying twice.
                if (c.Closed) SettleNationalEscort(t);
            }
            RefreshNationalEscortMarker();
        }
        /// <summary>
        /// Without a contract or an outbound distance, completion is 0.5 if the handover is done
        /// and 0 otherwise.
        /// </summary>
        private double NationalCompletion(LogisticsTrip t) { var c = t.Escort; if (c == null || c.OutboundDistance <= 0) return t.HandoverDone ? 0.5 : 0; return NationalEscortRules.Completion(c.OutboundDistance, c.OutboundProgress, c.ReturnProgress); }
        private void SampleNationalProgress(LogisticsTrip t, MobileParty p, MobileParty e)
        {
            var c = t.Escort; Settlement target = Place(t.TargetTownId);
            // Progress is recorded only while the escort is within 10 units and on the same land
            // or sea as the carrier.
            if (c == null || target == null || e == null || e.IsCurrentlyAtSea != p.IsCurrentlyAtSea || (e.GetPosition2D - p.GetPosition2D).Length > 10) return;
            double d = NationalRouteDistance(t);
            // Outbound progress is the outbound distance minus the remaining distance, and Max
            // keeps it from ever falling. Example: outbound 50 with 30 left gives 20; a detour
            // back to 35 left still gives 20.
            if (!t.Returning) { c.OutboundProgress = Math.Max(c.OutboundProgress, Math.Max(0, c.OutboundDistance - d)); c.FurthestOutbound = Math.Max(c.FurthestOutbound, c.OutboundProgress); }
            else { if (!c.ReturnLegStarted) { c.ReturnLegStarted = true; c.ReturnStartDistance = d; } c.ReturnProgress = Math.Max(c.ReturnProgress, Math.Max(0, c.ReturnStartDistance - d)); }
        }
        private void CloseNationalEscort(LogisticsTrip t, string result)
        {
            // Closing is idempotent, so a second call on an already closed contract does nothing.
            NationalEscortContract c = t.Escort; if (c == null || c.Closed) return; MobileParty carrier = LogisticsParty(t); Hero h = EscortHero(c);
            // The head count is taken just before closing; a destroyed carrier counts all original
            // people as lost.
            if (carrier != null) NationalEscortRules.ObservePeople(c, carrier.MemberRoster.TotalManCount); if (result == "destroyed") c.LostPeople = c.OriginalPeople;
            NationalEscortRules.Close(c, result, NationalCompletion(t), h != null && h.IsPrisoner); StopNationalFollowing(t); SettleNationalEscort(t); RefreshNationalEscortMarker();
            if (c.Player) InformationManager.DisplayMessage(new InformationMessage("国家护送：" + c.Status + "；应付 " + c.TotalDue + "，已付 " + c.Paid + " 第纳尔；信誉 " + (c.ReputationChange >= 0 ? "+" : "") + c.ReputationChange + "。"));
        }
        /// <summary>
        /// Pays only the player or a hero still in the issuing kingdom, and only while that hero is
        /// alive. Payment works on a copy of the hero's gold (negative gold counts as 0) and only
        /// the increase is given.
        /// </summary>
        private void SettleNationalEscort(LogisticsTrip t)
        {
            NationalEscortContract c = t.Escort; NationalHouse house = House(c.KingdomId); Hero h = EscortHero(c);
            if (house == null || !c.Closed) return; bool ours = c.Player || (h != null && h.Clan != null && h.Clan.Kingdom == Nation(c.KingdomId));
            if (h != null && h.IsAlive) { if (ours) { int before = Math.Max(0, h.Gold), gold = before; NationalEscortRules.Pay(c, ref house.Cash, ref gold); if (gold > before) h.ChangeHeroGold(gold - before); } }
            // Reputation is applied once per contract; the shared escort reputation is clamped to
            // 0..100.
            if (c.Player && !c.ReputationApplied) { AddCityReputation(c.KingdomId, c.ReputationChange); State.NationalEscortReputation = Math.Max(0, Math.Min(100, State.NationalEscortReputation + c.ReputationChange)); c.ReputationApplied = true; }
            NationalEscortRules.Release(c, ref house.Cash); if (!ours && c.Paid < c.TotalDue) c.Status = "原护送者已离国，报酬留存待核；未向外国付款";
            // The AI escort is released once: it may make decisions again and holds in place if
            // not in a battle.
            if (!c.Player && !c.AiReleased) { var protector = NationalEscortParty(c); if (protector != null) { protector.Ai.SetDoNotMakeNewDecisions(false); if (protector.Party.MapEvent == null) protector.SetMoveModeHold(); } c.AiReleased = true; }
        }
        /// <summary>
        /// Re-settles closed contracts that are still owed money or still have reserved cash.
        /// </summary>
        private void RetryNationalEscortClaims() { foreach (var t in State.Logistics.Where(t => t.Escort != null && t.Escort.Closed && (t.Escort.Paid < t.Escort.TotalDue || t.Escort.ReservedCash > 0)).ToList()) SettleNationalEscort(t); }
        private void StopNationalFollowing(LogisticsTrip t)
        {
            // Acts only for player contracts. The player is stopped only when outside a battle and
            // targeting the carrier, while the follow request is cleared in every case.
            NationalEscortContract c = t.Escort; if (c == null || !c.Player) return; MobileParty player = MobileParty.MainParty, carrier = LogisticsParty(t);
            if (player != null && player.Party.MapEvent == null && carrier != null && player.TargetParty == carrier) player.SetMoveModeHold(); _nationalFollowRequested = false;
        }
        /// <summary>
        /// Keeps at most one tracked carrier and one tracked target town, swapping them when the
        /// current escort changes or ends.
        /// </summary>
        private void RefreshNationalEscortMarker()
        {
            if (Campaign.Current == null || Campaign.Current.VisualTrackerManager == null) return;
            LogisticsTrip t = CurrentNationalEscort(); MobileParty want = t == null ? null : LogisticsParty(t); Settlement stop = t == null ? null : Place(t.TargetTownId);
            if (_nationalEscortMarker != want) { if (_nationalEscortMarker != null) Campaign.Current.VisualTrackerManager.RemoveTrackedObject(_nationalEscortMarker, false); _nationalEscortMarker = want; if (want != null) Campaign.Current.VisualTrackerManager.RegisterObject(want); }
            if (_nationalEscortStop != stop) { if (_nationalEscortStop != null) Campaign.Current.VisualTrackerManager.RemoveTrackedObject(_nationalEscortStop, false); _nationalEscortStop = stop; if (stop != null) Campaign.Current.VisualTrackerManager.RegisterObject(stop); }
        }
        /// <summary>
        /// Distance is credited in cells of half a map unit. A sample counts only if the previous
        /// one was 0 to 0.3 hours ago, both parties are on the same land or sea within 10 units,
        /// and neither is in battle.
        /// </summary>
        private void SampleNationalEscort(LogisticsTrip t)
        {
            NationalEscortContract c = t.Escort; if (c == null || c.Closed) return; MobileParty carrier = LogisticsParty(t), e = NationalEscortParty(c); if (carrier == null) return;
            Vec2 pos = carrier.GetPosition2D; double dt = Hour - c.LastSampleHour;
            bool escortNearby = e != null && e.IsCurrentlyAtSea == carrier.IsCurrentlyAtSea && (e.GetPosition2D - pos).Length <= 10;
            bool canSample = c.HasSample && dt > 0 && dt <= .3 && c.SampleAtSea == carrier.IsCurrentlyAtSea && escortNearby && carrier.Party.MapEvent == null && e.Party.MapEvent == null;
            double delta = Math.Sqrt(Math.Pow(pos.X - c.SampleX, 2) + Math.Pow(pos.Y - c.SampleY, 2));
            // Rejects jumps longer than max(0.2, dt × max(2, speed) × 2). Example: dt 0.1 and
            // speed 5 give a limit of 1.
            if (canSample && delta <= Math.Max(.2, dt * Math.Max(2, carrier.Speed) * 2))
            {
                // Example: a position of (10.3, 4.9) falls in cell "20,9"; moving to (10.6, 4.9)
                // reaches cell "21,9".
                int fromX = (int)Math.Floor(c.SampleX * 2), fromY = (int)Math.Floor(c.SampleY * 2), toX = (int)Math.Floor(pos.X * 2), toY = (int)Math.Floor(pos.Y * 2);
                string from = fromX + "," + fromY, to = toX + "," + toY;
                // The cell pair is ordered, so A→B and B→A give the same key. The prefix separates
                // outbound from return and land from sea.
                string key = (t.Returning ? "r:" : "o:") + (c.SampleAtSea ? "s:" : "l:") + (String.CompareOrdinal(from, to) < 0 ? from + "/" + to : to + "/" + from);
                c.PendingDistance += delta;
                // Movement builds up until the cell changes and is then credited, capped at 6 per
                // step; the segment count is capped at 40000.
                if (from != to) { double creditedDistance = Math.Min(c.PendingDistance, 6); if (c.DistanceSegments.Count < 40000) NationalEscortRules.RecordDistance(c, creditedDistance, true, key); c.PendingDistance = 0; }
            }
            else c.PendingDistance = 0;
            // The last sample is updated on every call, even a rejected one, so the next call is
            // measured from here.
            c.HasSample = true; c.LastSampleHour = Hour; c.SampleX = pos.X; c.SampleY = pos.Y; c.SampleAtSea = carrier.IsCurrentlyAtSea;
        }
    }
}
