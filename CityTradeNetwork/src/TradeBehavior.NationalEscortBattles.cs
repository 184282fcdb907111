/*
 * Runs national escort contracts for logistics trips: it offers the contract to the player, keeps
 * the player's party following a convoy, tracks field battles that involve convoys, and lets AI or
 * player escorts join the convoy's defending side. Two periodic ticks, TickNationalEscortTravel
 * and TickNationalEscortBattle, do the polling, and campaign event listeners feed
 * ObserveNationalBattle, which keeps a pending battle key on each contract until
 * OnNationalBattleEnded settles it through NationalEscortRules. Dialog and inquiry callbacks only
 * set flags (_nationalFollowRequested, _nationalDefensePending), and the next tick consumes each
 * flag once. _nationalDefenseOffered makes sure each battle is offered to the player only once.
 * The management setters at the end check the caller's authority before they change a house.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Library;

namespace CityTradeNetwork
{
    public sealed partial class TradeBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Travel tick: first it may show an invitation, then it samples every open escort, then it
        /// maintains auto-follow for the player's current escort.
        /// </summary>
        internal void TickNationalEscortTravel()
        {
            if (!SessionReady || _faulted || Campaign.Current == null || !Due(ref _nationalEscortPoll, 100)) return;
            OfferNationalEscortInvitation();
            // A negative _nationalSampleHour means no sample has been taken yet. After that,
            // sampling waits 0.1 campaign hours: last 10.0 and Hour 10.05 skips, Hour 10.1
            // samples.
            if (_nationalSampleHour < 0 || Hour - _nationalSampleHour >= 0.1)
            {
                _nationalSampleHour = Hour;
                foreach (LogisticsTrip t in State.Logistics.Where(x => x.Escort != null && !x.Escort.Closed)) SampleNationalEscort(t);
            }
            LogisticsTrip current = CurrentNationalEscort();
            // Following is not checked while the dashboard or an inquiry is open, so no notices or
            // movement changes break into those screens.
            if (current == null || !current.Escort.Following || TradeDashboardScreen.Current != null ||
                InformationManager.IsAnyInquiryActive()) return;
            MobileParty convoy = LogisticsParty(current), main = MobileParty.MainParty;
            MapState map = Game.Current == null ? null : Game.Current.GameStateManager.ActiveState as MapState;
            // Conversations, battles and captivity return early without clearing Following, so
            // following picks up again once they end.
            if (convoy == null || main == null || map == null || map.MapConversationActive || main.Party.MapEvent != null ||
                convoy.Party.MapEvent != null || Hero.MainHero.IsPrisoner) return;
            try
            {
                // Joining an army clears Following with a notice. The player has to resume through
                // the convoy dialog.
                if (main.Army != null) { current.Escort.Following = false; Notice("加入军团后自动护送已暂停。"); return; }
                // The dialog's follow request is used once. If the player is inside a settlement,
                // the party is placed at the gate, the encounter is finished and the menu is
                // closed so the escort order can take effect. At sea in port the request is
                // cancelled instead. Then the escort move is issued and time fast-forwards.
                if (_nationalFollowRequested) { _nationalFollowRequested = false; if (main.CurrentSettlement != null) { if (main.IsCurrentlyAtSea) { current.Escort.Following = false; Notice("请先手动离港，再开始自动护送。"); return; } main.Position = main.CurrentSettlement.GatePosition; PlayerEncounter.LeaveSettlement(); if (PlayerEncounter.Current != null) PlayerEncounter.Finish(true); if (map.AtMenu) map.ExitMenuMode(); } main.SetMoveEscortParty(convoy, MobileParty.NavigationType.All, false); Campaign.Current.TimeControlMode = CampaignTimeControlMode.UnstoppableFastForwardForPartyWaitTime; return; }
                // Inside a settlement or encounter the escort order can't be checked fairly, so
                // the tick stops here.
                if (main.CurrentSettlement != null || PlayerEncounter.Current != null) return;
                // A target or behavior other than escorting the convoy means the player took
                // manual control. Following is turned off instead of the order being forced again.
                if (main.TargetParty != convoy || main.DefaultBehavior != AiBehavior.EscortParty) { current.Escort.Following = false; Notice("已切回手动行军，可在国家护送任务中重新跟随。"); }
            }
            catch (Exception e) { current.Escort.Following = false; Log.Write("NATIONAL FOLLOW unavailable: " + e); Notice("自动护送已暂停：" + e.Message); }
        }
        /// <summary>
        /// Runs on its own slower poll (5000 against 100 for travel). It looks for the first trip
        /// whose offer was made, that is open, not returning, has no contract yet, has not been
        /// notified, and whose offer window has not expired.
        /// </summary>
        void OfferNationalEscortInvitation()
        {
            if (!Due(ref _nationalInvitePoll, 5000)) return;
            if (InformationManager.IsAnyInquiryActive() || TradeDashboardScreen.Current != null || Hero.MainHero.IsPrisoner || CurrentNationalEscort() != null ||
                MobileParty.MainParty == null || MobileParty.MainParty.Party.MapEvent != null) return;
            LogisticsTrip offer = State.Logistics.FirstOrDefault(t => t.EscortOfferMade && !t.Closed && !t.Returning && t.Escort == null && !t.EscortNoticeSent &&
                Hour < t.EscortOfferUntil);
            if (offer == null) return;
            Kingdom kingdom = Nation(offer.KingdomId); NationalOrder order = LogisticsOrder(offer);
            // The kingdom leader must be someone other than the player, with relation 80 or more.
            // The player must pass EscortNonHostile, and the order's seller–buyer treaty must be
            // valid.
            if (kingdom == null || kingdom.Leader == null || kingdom.Leader == Hero.MainHero || kingdom.Leader.GetRelation(Hero.MainHero) < 80 ||
                !EscortNonHostile(MobileParty.MainParty, order) || !TreatyValid(order.SellerId, order.BuyerId)) return;
            // The flag is set before the prompt, so each trip invites at most once. Choosing the
            // later option does nothing and the trip is not offered again.
            offer.EscortNoticeSent = true;
            string text = kingdom.Leader.Name + " 邀请你护送" + kingdom.Name + "运输队。请在 " + PlaceName(offer.OriginTownId) +
                " 签约；需独立队伍200名健康人员，无押金。基础报酬10,000，另计实际护送距离和援护胜仗。";
            TryNationalEscortLetter(kingdom.Leader, text);
            InformationManager.ShowInquiry(new InquiryData("国家护送邀请", text, true, true, "查看合同", "稍后", () => OpenNationalEscort(offer), null), true);
        }
        /// <summary>
        /// Sends the invitation as an optional letter. It searches every loaded assembly for the
        /// courier type by full name and returns silently if the type, its static Instance property
        /// or the exact method is not found.
        /// </summary>
        void TryNationalEscortLetter(Hero leader, string message)
        {
            try
            {
                Type behavior = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("AnimusForge.CourierDeliveryBehavior", false))
                    .FirstOrDefault(t => t != null);
                if (behavior == null) return;
                PropertyInfo instance = behavior.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                // The fourth parameter is a by-ref string, so the lookup must use MakeByRefType.
                // args[3] holds that slot, and the value written back is ignored.
                MethodInfo send = behavior.GetMethod("TrySendNpcLetterToPlayerForExternal", new[] {typeof(Hero), typeof(string), typeof(string), typeof(string).MakeByRefType()});
                if (instance == null || send == null) return;
                object[] args = {leader, message, "国家物流护送邀请", null};
                send.Invoke(instance.GetValue(null, null), args);
            }
            catch (Exception e) { Log.Write("NATIONAL ESCORT optional courier unavailable: " + e.Message); }
        }
        /// <summary>
        /// The ruler line appears only when an open trip with Task "国家运输" belongs to the speaking
        /// hero's kingdom. The greeting (priority 225) appears when the conversation party is the
        /// current escort's convoy. The resume reply sets Following and _nationalFollowRequested
        /// for the travel tick to act on, and both replies end the encounter.
        /// </summary>
        void RegisterNationalEscortDialogs(CampaignGameStarter starter)
        {
            starter.AddPlayerLine("ctn_national_escort_ruler", "lord_talk_speak_diplomacy_2", "close_window", "我想了解国家运输护送合同。",
                () => Hero.OneToOneConversationHero != null && State.Logistics.Any(t => !t.Closed && t.Task == "国家运输" &&
                    Nation(t.KingdomId) != null && Nation(t.KingdomId).Leader == Hero.OneToOneConversationHero), () => OpenCurrentNationalEscort(), 100);
            starter.AddDialogLine("ctn_national_escort_greeting", "start", "ctn_national_escort_orders", "这是您护送的国家运输队。要重新开始护送吗？",
                () => { LogisticsTrip current = CurrentNationalEscort(); return current != null && MobileParty.ConversationParty == LogisticsParty(current); }, null, 225);
            starter.AddPlayerLine("ctn_national_resume", "ctn_national_escort_orders", "close_window", "重新护送，由你们领路。", null,
                () => { LogisticsTrip current = CurrentNationalEscort(); if (current != null) { current.Escort.Following = true; _nationalFollowRequested = true; } if (PlayerEncounter.Current != null) PlayerEncounter.LeaveEncounter = true; }, 100);
            starter.AddPlayerLine("ctn_national_leave", "ctn_national_escort_orders", "close_window", "暂时保持原指令。", null,
                () => { if (PlayerEncounter.Current != null) PlayerEncounter.LeaveEncounter = true; }, 100);
        }
        /// <summary>
        /// The listeners are non-serialized, so this must run again every session. Otherwise
        /// battles are never observed.
        /// </summary>
        void RegisterNationalEscortEvents()
        {
            CampaignEvents.MapEventStarted.AddNonSerializedListener(this, OnNationalBattleStarted);
            CampaignEvents.OnPartyAddedToMapEventEvent.AddNonSerializedListener(this, OnNationalBattlePartyAdded);
            CampaignEvents.MapEventEnded.AddNonSerializedListener(this, OnNationalBattleEnded);
        }
        /// <summary>
        /// The key joins the trip id and the battle start hour, written with the invariant
        /// culture's "R" round-trip format, so the same battle always gives the same string. Trip
        /// "a" starting at 1234.5 hours gives "a:1234.5".
        /// </summary>
        string NationalBattleKey(LogisticsTrip t, MapEvent battle)
        { return t.Id + ":" + battle.BattleStartTime.ToHours.ToString("R", CultureInfo.InvariantCulture); }
        bool SideContains(MapEvent battle, PartyBase party, BattleSideEnum side)
        {
            MapEventSide s = side == BattleSideEnum.Defender ? battle.DefenderSide : battle.AttackerSide;
            return party != null && s != null && s.Parties.Any(x => x.Party == party);
        }
        /// <summary>
        /// Only field battles with the convoy on either side count. On the first sighting (the key
        /// differs) the pending fields are reset, and whether the escort started the battle as an
        /// attacker is fixed then.
        /// </summary>
        void ObserveNationalBattle(LogisticsTrip t, MapEvent battle)
        {
            NationalEscortContract c = t.Escort; if (c == null || c.Closed || battle == null || !battle.IsFieldBattle) return;
            MobileParty convoy = LogisticsParty(t), escort = NationalEscortParty(c);
            if (convoy == null || (!SideContains(battle, convoy.Party, BattleSideEnum.Defender) && !SideContains(battle, convoy.Party, BattleSideEnum.Attacker))) return;
            string key = NationalBattleKey(t, battle);
            if (c.PendingBattleId != key)
            {
                c.PendingBattleId = key;
                c.PendingDefender = SideContains(battle, convoy.Party, BattleSideEnum.Defender);
                c.PendingParticipated = false;
                c.PendingEscortInitiated = escort != null && SideContains(battle, escort.Party, BattleSideEnum.Attacker);
            }
            // Participation is OR-ed across repeated observations, so an escort that joins the
            // defenders later still counts. It only counts while the convoy is defending.
            c.PendingParticipated |= c.PendingDefender && escort != null && SideContains(battle, escort.Party, BattleSideEnum.Defender);
        }
        /// <summary>
        /// Both the start event and the party-added event reach here. Seeing the same battle again
        /// is harmless because the key check keeps the pending state.
        /// </summary>
        void OnNationalBattleStarted(MapEvent battle, PartyBase attacker, PartyBase defender)
        { foreach (LogisticsTrip t in State.Logistics.Where(x => x.Escort != null && !x.Escort.Closed)) ObserveNationalBattle(t, battle); }
        void OnNationalBattlePartyAdded(PartyBase party)
        { if (party != null && party.MapEvent != null) OnNationalBattleStarted(party.MapEvent, null, null); }
        void OnNationalBattleEnded(MapEvent battle)
        {
            if (battle == null) return;
            // Only contracts whose pending key matches this battle are settled. Other contracts
            // keep their pending state.
            List<LogisticsTrip> changed = State.Logistics.Where(t => t.Escort != null && !t.Escort.Closed && t.Escort.PendingBattleId == NationalBattleKey(t, battle)).ToList();
            foreach (LogisticsTrip t in changed)
            {
                NationalEscortContract c = t.Escort; Hero hero = EscortHero(c);
                MobileParty convoy = LogisticsParty(t);
                // RecordDefense gets a win flag that is true only when the defending side won. A
                // notice is shown only for player contracts when it returns true.
                if (NationalEscortRules.RecordDefense(c, c.PendingBattleId, c.PendingDefender, c.PendingParticipated,
                    battle.HasWinner && battle.WinningSide == BattleSideEnum.Defender, c.PendingEscortInitiated) && c.Player)
                    Notice("国家运输队援护胜利：交接报酬增加1,000第纳尔。");
                if (convoy != null) NationalEscortRules.ObservePeople(c, convoy.MemberRoster.TotalManCount);
                // Clearing the key lets a later battle start fresh, even for the same trip.
                c.PendingBattleId = null;
                if (hero != null && hero.IsPrisoner) CloseNationalEscort(t, "captured");
            }
            // The battle is dropped from the offered set once it ends.
            _nationalDefenseOffered.Remove(battle);
        }
        /// <summary>
        /// AI contracts only. The escort hero must be free, from the contract's kingdom, healthy,
        /// not in an army, settlement or battle, in the same land or sea state, and within 2 map
        /// units of a convoy defending an undecided, non-naval field battle.
        /// </summary>
        void TryAiNationalDefense(LogisticsTrip t, MobileParty convoy, MapEvent battle)
        {
            NationalEscortContract c = t.Escort; MobileParty escort = NationalEscortParty(c); Hero hero = EscortHero(c);
            if (c.Player || c.Closed || escort == null || hero == null || hero.IsPrisoner || hero.Clan == null || hero.Clan.Kingdom != Nation(c.KingdomId) ||
                escort.Army != null || escort.CurrentSettlement != null || escort.Party.MapEvent != null || escort.MemberRoster.TotalHealthyCount <= 0 ||
                battle == null || battle.IsFinalized || battle.HasWinner || !battle.IsFieldBattle || battle.IsNavalMapEvent ||
                convoy.Party.Side != BattleSideEnum.Defender || battle.AttackerSide == null || battle.DefenderSide == null ||
                escort.IsCurrentlyAtSea != convoy.IsCurrentlyAtSea || (escort.GetPosition2D - convoy.GetPosition2D).Length > 2f) return;
            PartyBase rival = battle.AttackerSide.LeaderParty;
            // The attacking leader must be at war with both the convoy's and the escort's
            // factions. Otherwise the escort stays out of the battle.
            if (rival == null || rival.MapFaction == null || escort.MapFaction == null || convoy.MapFaction == null ||
                !FactionManager.IsAtWarAgainstFaction(rival.MapFaction, convoy.MapFaction) || !FactionManager.IsAtWarAgainstFaction(rival.MapFaction, escort.MapFaction)) return;
            // Observing right after placing the escort on the defender side records participation
            // at once.
            escort.Party.MapEventSide = battle.DefenderSide; ObserveNationalBattle(t, battle);
        }
        /// <summary>
        /// Returns false with battle null on the early checks. Later on, battle holds the convoy's
        /// map event even when the result is false.
        /// </summary>
        bool CanDefendNational(LogisticsTrip t, out MapEvent battle)
        {
            battle = null; MobileParty main = MobileParty.MainParty;
            MobileParty convoy = (t == null ? null : LogisticsParty(t));
            if (!SessionReady || t == null || t.Closed || t.Escort == null || !t.Escort.Player || t.Escort.Closed || main == null || convoy == null ||
                main.Army != null || main.CurrentSettlement != null || main.Party.MapEvent != null || Hero.MainHero.IsPrisoner) return false;
            battle = convoy.Party.MapEvent; PartyBase rival = battle == null || battle.AttackerSide == null ? null : battle.AttackerSide.LeaderParty;
            // Both sides must still have troops, and the player must be within 2 units and on the
            // same terrain. The attacker must be at war with the convoy and not the player's own
            // faction, the player must not be at war with the convoy, and any current encounter
            // must be this battle.
            return battle != null && !battle.IsFinalized && !battle.HasWinner && battle.IsFieldBattle && !battle.IsNavalMapEvent &&
                convoy.Party.Side == BattleSideEnum.Defender && battle.AttackerSide != null && battle.DefenderSide != null &&
                battle.AttackerSide.TroopCount > 0 && battle.DefenderSide.TroopCount > 0 &&
                main.Position.IsOnLand == convoy.Position.IsOnLand && (main.GetPosition2D - convoy.GetPosition2D).Length <= 2f &&
                rival != null && rival.MapFaction != null && convoy.MapFaction != null &&
                FactionManager.IsAtWarAgainstFaction(rival.MapFaction, convoy.MapFaction) && rival.MapFaction != main.MapFaction &&
                !FactionManager.IsAtWarAgainstFaction(main.MapFaction, convoy.MapFaction) &&
                (PlayerEncounter.Current == null || PlayerEncounter.EncounteredBattle == battle);
        }
        /// <summary>
        /// True only when the player's party is attacking a party it is not at war with, inside a
        /// non-naval field battle where the player defends, that party attacks, and a convoy under
        /// an open player contract is also defending.
        /// </summary>
        internal bool IsNationalDefenseHostilityExempt(PartyBase attacker, PartyBase defender)
        {
            MobileParty main = MobileParty.MainParty;
            if (!SessionReady || main == null || attacker != main.Party || defender == null ||
                main.MapFaction == null || defender.MapFaction == null ||
                FactionManager.IsAtWarAgainstFaction(main.MapFaction, defender.MapFaction)) return false;
            MapEvent battle = main.Party.MapEvent;
            return battle != null && !battle.IsFinalized && battle.IsFieldBattle && !battle.IsNavalMapEvent &&
                main.Party.Side == BattleSideEnum.Defender && defender.MapEvent == battle && defender.Side == BattleSideEnum.Attacker &&
                State.Logistics.Any(t => t.Escort != null && t.Escort.Player && !t.Escort.Closed && LogisticsParty(t) != null &&
                    LogisticsParty(t).Party.MapEvent == battle && LogisticsParty(t).Party.Side == BattleSideEnum.Defender);
        }
        /// <summary>
        /// Battle tick: prunes old offers, observes convoy battles and tries AI defense for each,
        /// then either carries out an accepted defense or offers a new one.
        /// </summary>
        internal void TickNationalEscortBattle()
        {
            if (!SessionReady || _faulted || !Due(ref _nationalBattlePoll, 100)) return;
            // Finished, won or null battles are removed so the set only holds live offers.
            _nationalDefenseOffered.RemoveWhere(e => e == null || e.IsFinalized || e.HasWinner);
            foreach (LogisticsTrip t in State.Logistics.Where(x => x.Escort != null && !x.Escort.Closed))
            {
                MobileParty p = LogisticsParty(t);
                if (p != null && p.Party.MapEvent != null) { ObserveNationalBattle(t, p.Party.MapEvent); TryAiNationalDefense(t, p, p.Party.MapEvent); }
            }
            MobileParty main = MobileParty.MainParty;
            if (main == null || main.Party.MapEvent != null || TradeDashboardScreen.Current != null || InformationManager.IsAnyInquiryActive()) return;
            MapState map = Game.Current == null ? null : Game.Current.GameStateManager.ActiveState as MapState;
            if (map == null || map.MapConversationActive) return;
            // The pending trip comes from accepting the inquiry. It is cleared first and checked
            // again, because the battle may have ended or changed since the player accepted.
            if (_nationalDefensePending != null)
            {
                LogisticsTrip t = _nationalDefensePending; _nationalDefensePending = null;
                MapEvent battle;
                if (!CanDefendNational(t, out battle)) { Notice("战斗已结束或援护条件已变化。"); return; }
                try
                {
                    // Following is stopped, the party holds still and time stops before joining.
                    // An encounter with the convoy is started if none exists. If the player ends
                    // up anywhere other than this battle's defender side, the exception is logged
                    // and shown as a notice.
                    StopNationalFollowing(t); main.SetMoveModeHold(); Campaign.Current.TimeControlMode = CampaignTimeControlMode.Stop;
                    if (PlayerEncounter.Current == null) EncounterManager.StartPartyEncounter(main.Party, LogisticsParty(t).Party);
                    if (main.Party.MapEvent == null) PlayerEncounter.JoinBattle(BattleSideEnum.Defender);
                    if (main.Party.MapEvent != battle || main.Party.Side != BattleSideEnum.Defender) throw new InvalidOperationException("未能加入运输队守方。");
                    ObserveNationalBattle(t, battle); GameMenu.ActivateGameMenu("encounter");
                }
                catch (Exception e) { Log.Write("NATIONAL DEFENSE unavailable: " + e); Notice("援护未完成：" + e.Message); }
                return;
            }
            // The second call gets the candidate's battle. Add returns false for a battle already
            // offered, so a declined battle is never offered again.
            MapEvent offered; LogisticsTrip candidate = State.Logistics.FirstOrDefault(t => CanDefendNational(t, out offered));
            if (candidate == null) return;
            MapEvent candidateBattle; if (!CanDefendNational(candidate, out candidateBattle) || !_nationalDefenseOffered.Add(candidateBattle)) return;
            // Time stops before the prompt so the battle doesn't resolve while the player decides.
            Campaign.Current.TimeControlMode = CampaignTimeControlMode.Stop;
            InformationManager.ShowInquiry(new InquiryData("国家运输队遭袭", "加入守方帮助运输队；胜利可增加1,000第纳尔交接报酬。",
                true, true, "援护运输队", "暂不参战", () => { _nationalDefensePending = candidate; }, null), true);
        }
        #region 国家物流管理与监管
        /// <summary>
        /// Viewing needs only membership: the player clan's kingdom StringId must equal the house's
        /// KingdomId.
        /// </summary>
        public bool CanViewNational(NationalHouse house)
        { return SessionReady && house != null && Clan.PlayerClan != null && Clan.PlayerClan.Kingdom != null && Clan.PlayerClan.Kingdom.StringId == house.KingdomId; }
        public void SetNationalDispatch(NationalHouse house, bool value)
        { RequireNationalManagement(house); house.DispatchEnabled = value; }
        /// <summary>
        /// Only the three listed transport values (auto, land, sea) are accepted. Anything else
        /// throws and leaves Transport unchanged.
        /// </summary>
        public void SetNationalTransport(NationalHouse house, string value)
        { RequireNationalManagement(house); if (value != "自动" && value != "陆路" && value != "海运") throw new InvalidOperationException("运输方式无效。"); house.Transport = value; }
        /// <summary>
        /// A city-wide weight is the entry with an empty ItemId. It is updated if present and added
        /// if not. The weight must be between 0 and 10000 inclusive, for a town held by the house's
        /// kingdom.
        /// </summary>
        public void SetNationalSupplyWeight(NationalHouse house, string townId, int weight)
        {
            RequireNationalManagement(house); Settlement town = Place(townId);
            if (town == null || !town.IsTown || town.MapFaction != Nation(house.KingdomId) || weight < 0 || weight > 10000) throw new InvalidOperationException("请选本国城市，供货权重应为0至10000。");
            CitySupplyWeight cityWeight = house.Weights.FirstOrDefault(w => w.TownId == townId && string.IsNullOrEmpty(w.ItemId));
            if (cityWeight == null) { cityWeight = new CitySupplyWeight { TownId = townId }; house.Weights.Add(cityWeight); }
            cityWeight.Weight = weight;
        }
        /// <summary>
        /// Throws before any setter changes the house, so an unauthorized call has no effect.
        /// </summary>
        void RequireNationalManagement(NationalHouse house)
        { if (!CanManageNational(house)) throw new InvalidOperationException("只有本国国家领袖拥有国家商行经营权限。"); }
        /// <summary>
        /// False for a null house, an unknown or eliminated kingdom, or a house being liquidated.
        /// </summary>
        bool HouseAlive(NationalHouse h) { Kingdom k = h == null ? null : Nation(h.KingdomId); return k != null && !k.IsEliminated && !h.Liquidating; }
        /// <summary>
        /// The town must be a town currently held by the house's living kingdom.
        /// </summary>
        bool LegalHouseTown(NationalHouse h, Settlement at) { return HouseAlive(h) && at != null && at.IsTown && at.MapFaction == Nation(h.KingdomId); }
        #endregion
    }
}
