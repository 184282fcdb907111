/*
 * Runs player-led chartered caravans from a city depot: building the party from the town garrison,
 * starting a trip, taking player commands, steering the party on each tick, paying daily wages and
 * settling the deposit after handback. StartCharter builds or reuses a party, plans stops and
 * loads a Shipment. TickCharter then moves the party according to Charter.Command, which
 * CharterCommand changes before ticking again. PayCharterExpenses draws wages from trip cash once
 * per game day and forces a return when the cash falls short. A separate defense path polls for
 * battles where a charter defends, offers an inquiry once per battle, and turns the player's
 * acceptance into an encounter on a later tick via _charterDefensePending and
 * _charterDefenseBattle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Helpers;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using TaleWorlds.SaveSystem;
using TaleWorlds.ScreenSystem;

namespace CityTradeNetwork
{
    public sealed partial class TradeBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Crews a fresh caravan with healthy garrison troops instead of its template troops and
        /// hands movement control to this behavior; the party is registered in _parties and the
        /// depot's caravan list.
        /// </summary>
        private MobileParty CreateCharterParty(Depot d)
        {
            Settlement town = Place(d.TownId);
            MobileParty garrison = town.Town.GarrisonParty;
            // Crew size is the garrison's healthy non-hero count minus 50, capped at 60: 130
            // healthy gives 60, 80 gives 30, and under 50 gives a negative value, so no troops
            // move.
            int capacity = Math.Min(60, garrison.MemberRoster.GetTroopRoster().Where(r => !r.Character.IsHero).Sum(r => r.Number - r.WoundedNumber) - 50);
            // First throws when the town has no living, free notable, so creation needs one to own
            // the caravan.
            Hero notable = town.Notables.First(h => h.IsAlive && !h.IsPrisoner);
            // Only templates without ship hulls qualify, so the charter is always a land caravan.
            PartyTemplateObject template = town.Culture.CaravanPartyTemplates.First(t => t.ShipHulls.Count == 0);
            MobileParty party = CaravanPartyComponent.CreateCaravanParty(notable, town, template, false, null, new ItemRoster(), false);
            // Removes the template's non-hero troops, healthy and wounded, leaving only heroes
            // before the garrison transfer.
            foreach (TroopRosterElement e in party.MemberRoster.GetTroopRoster().ToList()) if (!e.Character.IsHero) party.MemberRoster.AddToCounts(e.Character, -e.Number, false, -e.WoundedNumber, 0, true, -1);
            // Lowest tiers go first, so the garrison keeps its stronger troops while capacity
            // lasts.
            foreach (TroopRosterElement e in garrison.MemberRoster.GetTroopRoster().Where(r => !r.Character.IsHero).OrderBy(r => r.Character.Tier).ToList())
            {
                // Only healthy men move; wounded stay in the garrison.
                int n = Math.Min(capacity, e.Number - e.WoundedNumber);
                if (n > 0)
                {
                    garrison.MemberRoster.AddToCounts(e.Character, -n, false, 0, 0, true, -1);
                    party.MemberRoster.AddToCounts(e.Character, n, false, 0, 0, true, -1);
                    capacity -= n;
                    if (capacity == 0) break;
                }
            }
            party.PartyTradeGold = 0;
            _parties[party.StringId] = party;
            d.Caravans.Add(party.StringId);
            // AI decisions are disabled and the party is held, so it moves only when TickCharter
            // orders it.
            party.Ai.SetDoNotMakeNewDecisions(true);
            party.SetPartyUsedByQuest(true);
            party.SetMoveModeHold();
            ApplyCityCaravanName(party);
            return party;
        }

        /// <summary>
        /// Starts a trip for one of the two accepted contract kinds and throws with a readable
        /// reason on any failure, undoing a newly created party when the trip was not registered.
        /// </summary>
        internal Shipment StartCharter(Depot d, string contractKind = "保供采购")
        {
            if (contractKind != "保供采购" && contractKind != "盈利贸易") throw new InvalidOperationException("未知城市合同类型。");
            _cityContractKind = contractKind; string reason;
            // On a first failed check, a depot the player cannot manage that holds under 200 cash
            // gets its contract float topped up, and the check runs once more before throwing.
            if (!CanStartCharter(d, out reason))
            {
                if (!CanManage(d) && d.Cash < 200)
                    EnsureCityContractFloat(d);
                if (!CanStartCharter(d, out reason)) throw new InvalidOperationException(reason);
            }
            if (!CanManage(d)) EnsureCityContractFloat(d);
            // An idle existing charter party is reused; created records whether rollback may
            // disband it.
            MobileParty party = IdleCharterParty(d);
            bool created = party == null;
            if (created) party = CreateCharterParty(d);
            try
            {
                if (!CanDispatch(d, party, out reason)) throw new InvalidOperationException(reason);
                RefreshNeeds(d); DeliverDepotInputs(d);
                // The route drops the home town, places the party may not enter and duplicate ids.
                List<string> route = DepartureRoute(d); route = route.Where(id => id != d.TownId && IsAllowed(Place(id), party, Place(d.TownId))).Distinct().ToList();
                // Throws before LoadTrip when no stop has stock, budget and capacity, so the trip
                // is never loaded.
                if (PlanPlayerStops(d, party, route, OrderNeeds(d)).Count == 0) throw new InvalidOperationException("当前没有现货、预算与运力足够的交易机会；未收取押金。");
                Shipment t = LoadTrip(d, party, true, true, true, created);
                t.Charter.Command = "follow";
                PrepareParty(t);
                // Ticks once right away so the new trip starts following the player without
                // waiting.
                TickCharter(t, false);
                return t;
            }
            catch
            {
                // Rollback applies only to a party built here that State does not yet track;
                // troops return to the garrison before the party is removed from both lists and
                // disbanded.
                if (created && State.FindParty(party.StringId) == null)
                {
                    Settlement town = Place(d.TownId); var garrison = town.Town.GarrisonParty.MemberRoster;
                    foreach (TroopRosterElement e in party.MemberRoster.GetTroopRoster().ToList()) { garrison.AddToCounts(e.Character, e.Number, false, e.WoundedNumber, 0, true, -1); party.MemberRoster.AddToCounts(e.Character, -e.Number, false, -e.WoundedNumber, 0, true, -1); }
                    d.Caravans.Remove(party.StringId); _parties.Remove(party.StringId); DestroyPartyAction.ApplyForDisbanding(party, town);
                }
                throw;
            }
        }

        /// <summary>
        /// Moves leftover trip cash back to the depot unless a city escort holds it without
        /// detaching it.
        /// </summary>
        private void ReturnCharterCash(Shipment t)
        {
            if (t.CityEscort != null && !t.CityEscort.ReturnCashDetached) return;
            Depot d = State.FindDepot(t.DepotId); if (d == null || t.Cash == 0) return;
            // Clamps the transfer so depot cash cannot pass int.MaxValue: with depot cash at
            // int.MaxValue minus 100 and 500 on the trip, only 100 moves and 400 stays.
            int amount = Math.Min(t.Cash, int.MaxValue - d.Cash); if (amount <= 0) return;
            // Spend takes the amount from trip cash and reports how much of it was the player's
            // own funds, which the depot then credits as player funds.
            int fromPlayer = CityModel.Spend(ref t.Cash, ref t.PlayerFunds, amount);
            d.Cash += amount; d.PlayerFunds += fromPlayer;
        }

        /// <summary>
        /// Matches the roster by reference against every open charter party and passes its
        /// headcount to both rule sets, so losses are tracked whatever changed the roster.
        /// </summary>
        internal void ObserveCharterRoster(TroopRoster roster)
        {
            if (!SessionReady || roster == null) return;
            foreach (Shipment t in State.Shipments.Where(s => !s.Closed && s.Charter != null))
            {
                MobileParty party = Party(t);
                if (party != null && ReferenceEquals(party.MemberRoster, roster))
                {
                    CharterRules.Observe(t.Charter, roster.TotalManCount);
                    CityEscortRules.ObservePeople(t.CityEscort, roster.TotalManCount);
                }
            }
        }

        internal void CharterCommand(Shipment trip, string command)
        {
            // Commands apply only to open, player-led charters that have not been destroyed.
            if (trip == null || trip.Closed || trip.Charter == null || !trip.PlayerLed) throw new InvalidOperationException("没有可指挥的受托商队。");
            if (IsCityAccident(trip)) throw new InvalidOperationException("商队已覆灭，请前往标记城市报告事故。");
            if (command != "follow" && command != "next" && command != "wait" && command != "return" && command != "escort") throw new InvalidOperationException("未知商队指令。");
            if (command == "escort")
            {
                // Auto-escort needs both parties free of battles and the player out of any army.
                MobileParty charter = Party(trip), main = MobileParty.MainParty;
                if (charter == null || main == null || main.Army != null || main.Party.MapEvent != null || charter.Party.MapEvent != null)
                    throw new InvalidOperationException("当前正在战斗、加入军团或商队不可用，不能自动护送。");
                if (main.CurrentSettlement != null && main.CurrentSettlement != charter.CurrentSettlement)
                    throw new InvalidOperationException("请先离开当前城市，或与商队在同城开始护送。");
                // Out in the field, the player must be within 20 map units of the caravan to start
                // escorting.
                if (main.CurrentSettlement == null)
                {
                    if ((main.GetPosition2D - charter.GetPosition2D).Length > 20f)
                        throw new InvalidOperationException("请先靠近受托商队，再开始自动护送。");
                }
            }
            if (command == "wait")
            {
                MobileParty party = Party(trip);
                // Waiting is allowed only inside a town the caravan may enter, judged against the
                // depot's home town.
                if (party == null || party.CurrentSettlement == null || !party.CurrentSettlement.IsTown || !IsAllowed(party.CurrentSettlement, party, Place(State.FindDepot(trip.DepotId).TownId)))
                    throw new InvalidOperationException("只能在可通行城市安全等待。");
            }
            // Any running escort stops before the new command takes effect, so two movement modes
            // never overlap.
            StopCharterEscort(trip);
            trip.Charter.Command = command; trip.Paused = false;
            if (command == "escort") _escortDeparturePending = true;
            if (command == "return")
            {
                trip.Returning = true;
                // An early return cancels the quest when there is no city escort or it still has
                // unvisited destinations.
                trip.QuestCancelled = trip.CityEscort == null || trip.CityEscort.CompletedStops.Count < trip.CityEscort.Destinations.Count;
            }
            UpdateQuest(trip, "已下达商队指令：" + command);
            TickCharter(trip);
        }
        /// <summary>
        /// Checks whether the player may trade at the current stop; a destroyed caravan
        /// short-circuits, since only reaching the report town matters then.
        /// </summary>
        internal bool CanTradePlayerStop(Shipment trip, out string reason)
        {
            reason = null;
            MobileParty party = trip == null ? null : Party(trip);
            Settlement current = Settlement.CurrentSettlement;
            if (IsCityAccident(trip))
            { if (!CityReportReady(trip)) reason = "请前往标记的事故交接城市。"; return reason == null; }
            // Checks run in order, so the reason names the first unmet condition: active trip,
            // caravan present and not fighting, player in the next stop, caravan inside the same
            // settlement.
            if (trip == null || trip.Closed || !trip.PlayerLed) reason = "没有进行中的玩家交易委托。";
            else if (party == null || party.Party.MapEvent != null) reason = "商队不存在或正在战斗。";
            else if (current == null || current.StringId != NextStop(trip)) reason = "请本人进入任务下一站城市。";
            else if (party.CurrentSettlement != current) reason = "商队尚未实际进入本站，请等待它抵达。";
            return reason == null;
        }

        /// <summary>
        /// Settles wage arrears of a closed charter from depot cash only.
        /// </summary>
        private void PayClosedCharterDebt(Shipment t)
        {
            if (t.Charter == null || t.Charter.WageArrears == 0 || !t.Closed) return;
            Depot d = State.FindDepot(t.DepotId); if (d == null) return;
            // Player-owned money is excluded: cash 500, player funds 300 and arrears 350 give
            // available 200, so 200 is paid and 150 stays owed.
            int available = Math.Max(0, d.Cash - d.PlayerFunds), paid = Math.Min(t.Charter.WageArrears, available);
            d.Cash -= paid; t.Charter.WageArrears -= paid; t.Charter.WagesPaid = checked(t.Charter.WagesPaid + paid);
            if (paid > 0) Record(d, t, Place(d.TownId), null, "受托商队补付工资", 0, 0, paid, paid, -paid, "公共运营款结清欠薪，不扣玩家押金");
        }

        /// <summary>
        /// Picks one action per tick in priority order; each early return ends the tick, so the
        /// order of checks is the order of precedence.
        /// </summary>
        private void TickCharter(Shipment trip, bool maintained = false)
        {
            // When a city escort exists and MaintainCityEscort handles the tick, nothing else
            // runs; callers that already maintained it pass true.
            if (!maintained && trip.CityEscort != null && MaintainCityEscort(trip)) return;
            // The headcount and cash are synced before any branch, so rule state stays current
            // even while fighting.
            MobileParty party = Party(trip); if (party == null) return; CharterRules.Observe(trip.Charter, party.MemberRoster.TotalManCount); ReconcileCash(trip, party);
            if (party.Party.MapEvent != null) { trip.Status = "受托商队交战中"; return; }
            if (trip.Charter.Command == "escort") { TickCharterEscort(trip, true); return; }
            if (TickTravelResupply(trip)) return;
            Settlement target = Place(NextStop(trip)); if (party.CurrentSettlement != null) BuyTravelFood(trip, party.CurrentSettlement);
            // Arriving at the next stop holds the party until the player trades or takes the
            // handover.
            if (party.CurrentSettlement == target) { party.SetMoveModeHold(); trip.Status = trip.Returning ? "已返城，等待玩家交接" : "商队到站，等待玩家一键交易"; return; }
            if (trip.Returning || trip.Charter.Command == "return" || trip.Charter.Command == "next") { MoveNext(trip, true); return; }
            if (trip.Charter.Command == "wait") { party.SetMoveModeHold(); trip.Status = "受托商队留城等待"; return; }
            // The tick stops here when PrepareDepartureFood returns false.
            if (!PrepareDepartureFood(trip, party, Place(State.FindDepot(trip.DepotId).TownId))) return;
            if (AvailableFood(party) == 0 && party.CurrentSettlement != null) { party.SetMoveModeHold(); trip.Status = "运营口粮耗尽，留城等待市场补给；可下令提前返城"; return; }
            if (MobileParty.MainParty.Party.MapEvent != null) { trip.Status = "等待玩家脱离战斗"; return; }
            Settlement current = Settlement.CurrentSettlement;
            // In a settlement the caravan walks to the player's place if it may enter it,
            // otherwise it holds; in the field it leaves any settlement and escorts the player.
            if (current != null)
            {
                if (party.CurrentSettlement != current && IsAllowed(current, party, Place(State.FindDepot(trip.DepotId).TownId))) { if (party.CurrentSettlement != null) LeaveSettlementAction.ApplyForParty(party); MoveIfNeeded(party, current, MobileParty.NavigationType.Default); }
                else party.SetMoveModeHold();
            }
            else
            {
                if (party.CurrentSettlement != null) LeaveSettlementAction.ApplyForParty(party);
                EscortIfNeeded(party, MobileParty.MainParty, MobileParty.NavigationType.Default);
            }
            trip.Status = "受托商队跟随玩家";
        }

        /// <summary>
        /// Applies the final headcount to the contract and then tries the refund, which
        /// RetryCharterRefund also repeats later.
        /// </summary>
        private void FinishCharter(Shipment trip, int actual)
        {
            if (trip.Charter == null) return;
            CharterRules.Finish(trip.Charter, actual);
            RetryCharterRefund(trip);
        }

        private void RetryCharterRefund(Shipment trip)
        {
            CharterContract c = trip.Charter; Depot d = State.FindDepot(trip.DepotId);
            if (c == null || !c.HandedBack || c.Settled || d == null) return;
            // Refund works on local copies, then applies depot cash and the hero gold difference,
            // so the wallet changes only by what Refund moved.
            int heroGold = Hero.MainHero.Gold, oldHeroGold = heroGold, depotCash = d.Cash, oldLoss = c.LossPaid;
            CharterRules.Refund(c, ref heroGold, ref depotCash); d.Cash = depotCash; Hero.MainHero.ChangeHeroGold(heroGold - oldHeroGold);
            // Ledger rows are written only for increases, so a repeat call that moves nothing
            // records nothing.
            if (heroGold > oldHeroGold) Record(d, trip, Place(d.TownId), null, "返还受托押金", 0, 0, heroGold - oldHeroGold, 0, 0, "1000押金独立托管；人员损失" + c.LostPeople + "/" + c.InitialPeople);
            if (c.LossPaid > oldLoss) Record(d, trip, Place(d.TownId), null, "受托人员损失赔偿", c.LostPeople, 0, c.LossPaid - oldLoss, 0, 0, "按出发实际人数比例扣除，不叠加逐人40");
        }

        private void PayCharterExpenses()
        {
            // Game hours are turned into a day index, and LastWageDay keeps each charter to one
            // payment per day.
            int day = (int)(Hour / 24); foreach (Shipment t in State.Shipments.Where(s => !s.Closed && s.Charter != null).ToList())
            {
                MobileParty party = Party(t); if (party == null || t.Charter.LastWageDay >= day) continue; t.Charter.LastWageDay = day; ReconcileCash(t, party);
                // Today's wage is added to old arrears: wage 30 and arrears 20 with 40 cash pay 40
                // and leave 10 owed.
                int due = checked(Math.Max(0, party.TotalWage) + t.Charter.WageArrears), paid = Math.Min(t.Cash, due);
                if (paid > 0) { ChangeTripCash(t, -paid, 0d); t.Charter.WagesPaid = checked(t.Charter.WagesPaid + paid); Record(State.FindDepot(t.DepotId), t, party.CurrentSettlement, null, "受托商队工资", 0, 0, paid, paid, -paid, "运营资金支付，不经玩家钱包或押金"); }
                t.Charter.WageArrears = due - paid;
                // Any shortfall ends the escort and orders a return; a city escort is marked
                // forced and handed over in the home town.
                if (due > paid) { StopCharterEscort(t); t.Returning = true; t.Charter.Command = "return"; t.Status = "运营资金不足，返城结清欠薪"; if (t.CityEscort != null) { t.CityEscort.ForcedReturn = true; t.CityEscort.HandoverTownId = State.FindDepot(t.DepotId).TownId; } }
            }
        }

        internal bool IsCharterParty(MobileParty p) => p != null && State.Shipments.Any(s => !s.Closed && s.Charter != null && s.PartyId == p.StringId);

        /// <summary>
        /// Allows joining only a live field land battle where the charter defends near the player,
        /// who is free, outside towns and has healthy men.
        /// </summary>
        private bool CanDefendCharter(Shipment trip, out MapEvent battle)
        {
            battle = null; MobileParty player = MobileParty.MainParty;
            MobileParty party = trip == null ? null : Party(trip);
            if (!SessionReady || _faulted || trip == null || trip.Closed || trip.Charter == null || !trip.PlayerLed || player == null || party == null || !party.IsActive ||
                player.Army != null || player.CurrentSettlement != null || player.Party.MapEvent != null || Hero.MainHero.IsPrisoner || player.MemberRoster.TotalHealthyCount <= 0) return false;
            battle = party.Party.MapEvent;
            // Both sides need troops, both parties must be on the same terrain, and they must
            // stand within 2 map units.
            if (battle == null || battle.IsFinalized || battle.HasWinner || !battle.IsFieldBattle || battle.IsNavalMapEvent || party.Party.Side != BattleSideEnum.Defender ||
                battle.AttackerSide == null || battle.DefenderSide == null || battle.AttackerSide.TroopCount <= 0 || battle.DefenderSide.TroopCount <= 0 || player.Position.IsOnLand != party.Position.IsOnLand ||
                (player.GetPosition2D - party.GetPosition2D).Length > 2f) return false;
            PartyBase enemy = battle.AttackerSide.LeaderParty;
            // The attacker must be at war with the charter but not belong to the player's faction,
            // and the player must not be at war with the charter.
            if (enemy == null || enemy.MapFaction == null || party.MapFaction == null || !FactionManager.IsAtWarAgainstFaction(enemy.MapFaction, party.MapFaction) ||
                enemy.MapFaction == player.MapFaction || FactionManager.IsAtWarAgainstFaction(player.MapFaction, party.MapFaction)) return false;
            // An existing encounter must already concern this very battle.
            if (PlayerEncounter.Current != null && PlayerEncounter.EncounteredBattle != battle) return false;
            return true;
        }
        internal bool CanOfferCharterDefense() { MapEvent ignored; return State.Shipments.Any(s => CanDefendCharter(s, out ignored)); }
        internal void QueueCharterDefense()
        {
            MapEvent ignored; Shipment trip = State.Shipments.FirstOrDefault(s => CanDefendCharter(s, out ignored));
            if (trip == null) { Notice("无法援助：请靠近正在遭袭的受托商队，且本人不在城内、军团或其他战斗。"); return; }
            // The dashboard is asked to close because TickCharterDefense does nothing while it is
            // open.
            _charterDefensePending = trip; if (TradeDashboardScreen.Current != null) TradeDashboardScreen.Current.RequestClose();
        }
        internal void TickCharterDefense()
        {
            if (!SessionReady || _faulted || Campaign.Current == null) return;
            // A pending request is handled at once; otherwise polling runs at the Due interval of
            // 100.
            if (_charterDefensePending == null && !Due(ref _defenseNextPoll, 100)) return;
            MobileParty player = MobileParty.MainParty;
            // The remembered battle is dropped once the player is no longer in it.
            if (_charterDefenseBattle != null && (player == null || player.Party.MapEvent != _charterDefenseBattle)) _charterDefenseBattle = null;
            // Finished battles leave the offered set so it does not grow without bound.
            _charterDefenseOffered.RemoveWhere(e => e == null || e.IsFinalized || e.HasWinner);
            if (player == null || player.Party.MapEvent != null || TradeDashboardScreen.Current != null || InformationManager.IsAnyInquiryActive()) return;
            MapState map = Game.Current == null ? null : Game.Current.GameStateManager.ActiveState as MapState;
            if (map == null || map.MapConversationActive) return;
            try
            {
                if (_charterDefensePending != null)
                {
                    // The request is cleared before checking, so it runs once even if joining
                    // fails.
                    Shipment trip = _charterDefensePending; _charterDefensePending = null; MapEvent battle;
                    if (!CanDefendCharter(trip, out battle)) { Notice("援助未开始：战斗已结束或当前条件已变化。"); return; }
                    // The caravan is set to move on after the fight, and time stops so the battle
                    // cannot resolve before the player joins.
                    MobileParty charter = Party(trip); StopCharterEscort(trip); trip.Charter.Command = "next"; player.SetMoveModeHold(); Campaign.Current.TimeControlMode = CampaignTimeControlMode.Stop;
                    _charterDefenseBattle = battle;
                    if (PlayerEncounter.Current == null) EncounterManager.StartPartyEncounter(player.Party, charter.Party);
                    if (player.Party.MapEvent == null)
                    {
                        // Joining needs the encounter bound to the caravan's battle; otherwise an
                        // exception reaches the catch below.
                        if (PlayerEncounter.Current == null || PlayerEncounter.EncounteredBattle != battle) throw new InvalidOperationException("原版遭遇初始化未绑定受托商队战斗。");
                        PlayerEncounter.JoinBattle(BattleSideEnum.Defender);
                    }
                    if (player.Party.MapEvent != battle || player.Party.Side != BattleSideEnum.Defender) throw new InvalidOperationException("原版未将玩家加入受托商队守方。");
                    GameMenu.ActivateGameMenu("encounter");
                    Log.Write("CHARTER DEFENSE joined " + trip.Id + " diplomatic exemption scoped to this defender battle");
                    return;
                }
                MapEvent offered; Shipment attackedTrip = State.Shipments.FirstOrDefault(s => CanDefendCharter(s, out offered));
                // The second call reads the battle for the chosen trip, and Add returning false
                // means this battle was already offered, so each battle is offered once.
                if (attackedTrip == null) return; CanDefendCharter(attackedTrip, out offered); if (!_charterDefenseOffered.Add(offered)) return; Campaign.Current.TimeControlMode = CampaignTimeControlMode.Stop;
                InformationManager.ShowInquiry(new InquiryData("受托商队遭到袭击", PlaceName(State.FindDepot(attackedTrip.DepotId).TownId) + "商队正在附近遭袭。可作为护送者加入守方，使用正常战斗流程；本次援助不主动改变玩家家族或王国的外交敌对关系。已有战争保持。人员与货物仍承受真实战损。", true, true, "帮助商队参战", "暂不参战", () => QueueCharterDefense(), null), true, false);
            }
            catch (Exception ex)
            {
                // The remembered battle is kept only if the player did enter a battle.
                if (player.Party.MapEvent == null) _charterDefenseBattle = null;
                Log.Write("CHARTER DEFENSE unavailable: " + ex);
                Notice("援助入口未能完成，请保留诊断：" + ex.Message);
            }
        }
        /// <summary>
        /// Reports whether the player, attacking a party not otherwise an enemy, is exempt from
        /// hostility because the player defends a charter in that battle.
        /// </summary>
        internal bool IsCharterDefenseHostilityExempt(PartyBase attacker, PartyBase defender)
        {
            MobileParty player = MobileParty.MainParty;
            if (!SessionReady || attacker == null || defender == null || player == null || attacker != player.Party) return false;
            MapEvent battle = player.Party.MapEvent;
            if (battle == null || battle.IsFinalized || !battle.IsFieldBattle || battle.IsNavalMapEvent || player.Party.Side != BattleSideEnum.Defender || defender.MapEvent != battle || defender.Side != BattleSideEnum.Attacker || defender.MapFaction == player.MapFaction ||
                player.MapFaction == null || defender.MapFaction == null || FactionManager.IsAtWarAgainstFaction(player.MapFaction, defender.MapFaction)) return false;
            // The battle joined through the defense flow qualifies directly; otherwise a
            // player-led charter must defend in it and be at war with that party's faction.
            if (ReferenceEquals(_charterDefenseBattle, battle)) return true;
            return State.Shipments.Any(s => s.Charter != null && !s.Closed && s.PlayerLed && Party(s) != null && Party(s).Party.MapEvent == battle && Party(s).Party.Side == BattleSideEnum.Defender && FactionManager.IsAtWarAgainstFaction(Party(s).MapFaction, defender.MapFaction));
        }
        /// <summary>
        /// Returns the open player-led charter whose party is the current conversation partner,
        /// when it is not in battle.
        /// </summary>
        private Shipment ConversationCharter()
        {
            if (!SessionReady || _faulted || !Config.Enabled || Campaign.Current == null) return null;
            MobileParty party = MobileParty.ConversationParty; if (party == null || party.Party.MapEvent != null) return null;
            return State.Shipments.FirstOrDefault(s => !s.Closed && s.PlayerLed && s.Charter != null && s.PartyId == party.StringId);
        }
        private void QueueConversationEscort()
        {
            Shipment trip = ConversationCharter(); if (trip == null) return;
            // The trip is stored for later escort resumption and the encounter is asked to end, so
            // the caravan leads once the conversation closes.
            _escortResumePending = trip;
            if (PlayerEncounter.Current != null) PlayerEncounter.LeaveEncounter = true;
            Notice("已收到重新护送指令，结束对话后商队领路。");
        }
    }
}
