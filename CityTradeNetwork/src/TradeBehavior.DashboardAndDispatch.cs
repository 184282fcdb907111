/*
 * Provides the internal entry points for trip actions, dispatch, recruitment, leader and cargo
 * handover, depot purchase and fund transfers, and also runs the automatic caravan cycle and
 * quarterly snapshots. Player-facing entry points check game and depot state first and throw
 * InvalidOperationException with a message for the player. Only after those checks do they change
 * Shipment and Depot records and game parties, and most then write a ledger line through Record.
 * CanDispatch is the shared gate behind manual dispatch, UI dispatch, recruitment and automatic
 * restarts. ManageIdleCaravans walks a depot's caravans and may hand idle ones at home to
 * TryRestartCaravan, which loads a new trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.SceneInformationPopupTypes;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using TaleWorlds.Engine;
using TaleWorlds.InputSystem;

namespace CityTradeNetwork
{
    public sealed partial class TradeBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Applies "pause", "recall" or "trade" to an open, player-owned shipment; any other action
        /// string does nothing. Faulted state or an unusable trip returns silently, while a missing
        /// depot throws.
        /// </summary>
        internal void DashboardTripAction(Shipment trip, string action)
        {
            if (_faulted || trip == null || trip.Closed || !trip.PlayerOwned) return;
            Depot depot = State.FindDepot(trip.DepotId) ?? throw new InvalidOperationException("订单所属商栈不存在，请导出诊断。");
            // On charter trips, "recall" is routed to CharterCommand with "return" and skips the
            // generic recall path below, so the depot's AutoDispatch flag is left unchanged.
            if (trip.Charter != null && action == "recall")
            {
                CharterCommand(trip, "return");
                return;
            }
            // Pause only toggles for trips the player does not lead; for a player-led trip "pause"
            // matches no branch and nothing happens.
            if (action == "pause" && !trip.PlayerLed)
            {
                trip.Paused = !trip.Paused;
                if (trip.Paused)
                {
                    MobileParty party = Party(trip);
                    // The hold order is only given when the party exists and is not inside a map
                    // event; the Paused flag and status are set either way.
                    if (party != null && party.Party.MapEvent == null) party.SetMoveModeHold();
                    trip.Status = "暂停";
                }
                else
                {
                    // Resuming issues no movement here; NeedsDispatch leaves it to a later
                    // dispatch pass to give the party new orders.
                    trip.NeedsDispatch = true;
                    trip.Status = "恢复运行，等待调度";
                }
            }
            else if (action == "recall")
            {
                // Recall switches off AutoDispatch for the whole depot, not just this trip, and
                // marks the trip's quest cancelled before it turns home.
                depot.AutoDispatch = false;
                trip.QuestCancelled = true;
                trip.Returning = true;
                trip.Paused = false;
                trip.NeedsDispatch = true;
                trip.Status = "召回返城";
                UpdateQuest(trip, "提前返城清算：" + PlaceName(depot.TownId));
            }
            else if (action == "trade" && trip.PlayerLed)
            {
                // Player-led trading needs the player inside some settlement; ExecutePlayerStation
                // is left to decide whether that settlement fits the trip.
                if (Settlement.CurrentSettlement == null) throw new InvalidOperationException("请先进入本次任务的交易站点。");
                ExecutePlayerStation(trip);
            }
        }

        internal void DashboardExport() { ExportManagementReport(); }

        internal float DashboardCargoWeight(MobileParty party) { return CargoWeight(party); }

        internal List<string> DashboardPlan(Depot depot) { return PlanRoute(depot); }

        /// <summary>
        /// Only items that pass IsTradeItem and are also trade goods or food are offered.
        /// </summary>
        internal IEnumerable<ItemObject> DashboardItems()
        { return MBObjectManagerItems().Where(i => IsTradeItem(i) && (i.IsTradeGood || i.IsFood)); }

        internal IEnumerable<LedgerEntry> DashboardLedger(Depot depot) { return VisibleLedger(depot); }

        internal bool DashboardFaulted { get { return _faulted; } }

        /// <summary>
        /// The main party is judged by the charter rules, and every other party by CanDispatch.
        /// </summary>
        internal bool DashboardCanDispatch(Depot depot, MobileParty party, out string reason)
        {
            return party == MobileParty.MainParty
                ? CanStartCharter(depot, out reason)
                : CanDispatch(depot, party, out reason);
        }

        /// <summary>
        /// For the main party a charter always starts with the purpose "保供采购". Any other party
        /// needs management rights and a passing CanDispatch before its trip is loaded as owned.
        /// </summary>
        internal Shipment DashboardDispatch(Depot depot, MobileParty party)
        {
            if (party == MobileParty.MainParty) return StartCharter(depot, "保供采购");
            if (party != MobileParty.MainParty && !CanManage(depot)) throw new InvalidOperationException("委派商队需要本城经营权。");
            if (!CanDispatch(depot, party, out string reason)) throw new InvalidOperationException(reason);
            return LoadTrip(depot, party, party == MobileParty.MainParty, owned: true);
        }

        /// <summary>
        /// Recruits a new land caravan at the depot's town for 15,000 of the player's gold,
        /// optionally led by a companion who is currently in the player's party.
        /// </summary>
        internal Shipment DashboardRecruit(Depot depot, Hero leader)
        {
            Settlement home = Place(depot.TownId);
            if (home == null || Settlement.CurrentSettlement != home || !CanManage(depot))
                throw new InvalidOperationException("需到达本城并拥有商栈管理权。");
            if (Hero.MainHero.Gold < 15000) throw new InvalidOperationException("需要 15,000 第纳尔。");
            if (leader != null && (!leader.IsAlive || leader.IsPrisoner
                || leader.PartyBelongedTo != MobileParty.MainParty
                || !Clan.PlayerClan.Companions.Contains(leader)))
                throw new InvalidOperationException("该同伴当前无法带队。");
            // CanDispatch is checked against the main party because the caravan does not exist
            // yet. This applies the depot-level rules and the docking rule to the player, and it
            // also requires the player to have no open order.
            if (!CanDispatch(depot, MobileParty.MainParty, out string reason)) throw new InvalidOperationException(reason);
            // Uses the culture's first caravan template without ship hulls and throws if there is
            // none.
            PartyTemplateObject template = home.Culture.CaravanPartyTemplates
                .FirstOrDefault(t => t.ShipHulls.Count == 0)
                ?? throw new InvalidOperationException("本城没有陆上商队模板。");
            MobileParty created = CaravanPartyComponent.CreateCaravanParty(
                Hero.MainHero, home, template, false, leader, new ItemRoster());
            // Money trace: the player pays 15,000 and the town treasury receives 10,000. The
            // caravan's 5,000 trade gold is set directly and not taken from the town, so a player
            // with 20,000 is left with 5,000.
            created.PartyTradeGold = 5000;
            Hero.MainHero.ChangeHeroGold(-15000);
            home.Town.ChangeGold(10000);
            // If the chosen companion still appears in the player's roster after the caravan is
            // created, one copy is removed there.
            if (leader != null && MobileParty.MainParty.MemberRoster.GetTroopCount(leader.CharacterObject) > 0)
                MobileParty.MainParty.MemberRoster.AddToCounts(leader.CharacterObject, -1);
            IndexWorld();
            Shipment trip = LoadTrip(depot, created, false, owned: true);
            trip.NeedsDispatch = true;
            // Only the 10,000 fee goes into the ledger figures; the 5,000 of caravan funds appears
            // only in the note.
            Record(depot, trip, home, null, "建队费用", 0, 0, 10000, 10000, -10000,
                "招募费 10000；另有 5000 进入商队自有资金");
            return trip;
        }

        /// <summary>
        /// Runs in one of two modes. With a leader, the trip and party stay the same and a
        /// companion swaps in as leader. Without one, the trip's cargo, cash and quest move to the
        /// target party, and both parties must be in the same settlement.
        /// </summary>
        internal void DashboardTransfer(Shipment trip, MobileParty target, Hero leader)
        {
            if (trip.Charter != null) throw new InvalidOperationException(
                "受托商队资产属于城市，不能转入个人队伍或更换归属。");
            MobileParty oldParty = Party(trip);
            if (trip.CityTask && !CanManage(State.FindDepot(trip.DepotId)))
                throw new InvalidOperationException("城市交易委托需亲自完成；委派商队需要本城经营权。");
            Settlement location = Settlement.CurrentSettlement;
            if (_faulted || trip.Closed || !trip.PlayerOwned || oldParty == null || location == null
                || oldParty.CurrentSettlement != location || oldParty.Party.MapEvent != null)
                throw new InvalidOperationException("玩家和商队需空闲并停靠同一城市。");
            // Leader swap: checks that the companion is usable, then moves the old leader into the
            // player's party and the new leader out of it before ChangePartyLeader.
            if (leader != null)
            {
                if (trip.PlayerLed || !Clan.PlayerClan.Companions.Contains(leader)
                    || !leader.IsAlive || leader.IsPrisoner
                    || leader.PartyBelongedTo != MobileParty.MainParty)
                    throw new InvalidOperationException("同伴当前无法接任。");
                Hero previous = oldParty.LeaderHero;
                if (previous != null)
                {
                    oldParty.MemberRoster.AddToCounts(previous.CharacterObject, -1);
                    MobileParty.MainParty.MemberRoster.AddToCounts(previous.CharacterObject, 1);
                }
                MobileParty.MainParty.MemberRoster.AddToCounts(leader.CharacterObject, -1);
                oldParty.ChangePartyLeader(leader);
                oldParty.MemberRoster.AddToCounts(leader.CharacterObject, 1);
                trip.LeaderId = leader.StringId;
                trip.LeaderName = leader.Name.ToString();
            }
            else
            {
                // The target must be active, docked here, out of battle and without an open order.
                // A non-player target must belong to the player hero and must not already count as
                // owned by the network; a player target needs no other active player trip.
                bool toPlayer = target == MobileParty.MainParty;
                if (target == null || !target.IsActive || target.CurrentSettlement != location
                    || target.Party.MapEvent != null || State.FindParty(target.StringId) != null
                    || !toPlayer && (target.Owner != Hero.MainHero || OwnsParty(target))
                    || toPlayer && ActivePlayerTrip() != null)
                    throw new InvalidOperationException("目标队伍已有订单或无法交接。");
                // Every cargo item must resolve before anything moves, because the weight sum and
                // roster moves below call Item(...) on each entry.
                if (trip.Cargo.Any(s => Item(s.ItemId) == null))
                    throw new InvalidOperationException("订单含无效货物，已停止交接。");
                // The trip's cargo and cash are reconciled against the old party before the
                // capacity check, so that check uses the reconciled quantities.
                ReconcileCargo(trip, oldParty);
                ReconcileCash(trip, oldParty);
                // Example: capacity 1,000 and 700 carried gives 300 free; 40 units weighing 10
                // each need 400, so the handover throws.
                float free = target.InventoryCapacity - CargoWeight(target);
                if (free < trip.Cargo.Sum(s => Item(s.ItemId).Weight * s.Quantity))
                    throw new InvalidOperationException("目标队伍运力不足。");
                if (trip.PlayerLed) FinishQuest(trip, true);
                else
                {
                    oldParty.PartyTradeGold -= trip.Cash;
                    oldParty.Ai.SetDoNotMakeNewDecisions(false);
                    oldParty.SetPartyUsedByQuest(false);
                    State.FindDepot(trip.DepotId).Caravans.Remove(oldParty.StringId);
                }
                foreach (Stock cargo in trip.Cargo)
                {
                    oldParty.ItemRoster.AddToCounts(Item(cargo.ItemId), -cargo.Quantity);
                    target.ItemRoster.AddToCounts(Item(cargo.ItemId), cargo.Quantity);
                }
                trip.PlayerLed = toPlayer;
                trip.PartyId = target.StringId;
                // PrivateCash takes the target's own gold before the trip cash is added below.
                // Example: a target with 800 and trip cash 2,000 ends with PrivateCash 800 and
                // PartyTradeGold 2,800.
                trip.PrivateCash = toPlayer ? 0 : target.PartyTradeGold;
                if (!toPlayer) trip.CityTask = false;
                trip.ArrivalLocationId = location.StringId;
                trip.LastArrival = Hour;
                trip.Paused = false;
                if (!toPlayer) target.PartyTradeGold += trip.Cash;
                trip.LeaderId = target.LeaderHero == null ? null : target.LeaderHero.StringId;
                trip.LeaderName = target.LeaderHero == null ? target.Name.ToString() : target.LeaderHero.Name.ToString();
                // A player target receives a quest. Any other target is flagged for dispatch and
                // prepared, then listed as a depot caravan unless the trip is OneShot.
                if (toPlayer) CreateQuest(trip);
                else
                {
                    trip.NeedsDispatch = true;
                    PrepareParty(trip);
                    if (!trip.OneShot && !State.FindDepot(trip.DepotId).Caravans.Contains(target.StringId))
                        State.FindDepot(trip.DepotId).Caravans.Add(target.StringId);
                }
            }
            // Both modes log a handover with zero amounts.
            Record(State.FindDepot(trip.DepotId), trip, location, null, "首领交接", 0, 0, 0, 0, 0,
                "贸易面板同城交接");
            ApplyCityCaravanName(target);
        }

        internal bool CanPurchaseDepot(Depot depot) { return PurchaseDepotReason(depot) == null; }

        /// <summary>
        /// Returns null when the purchase is allowed and a message otherwise. Faulted state and an
        /// unusable town are checked here; the other rules come from CityModel.PurchaseReason.
        /// </summary>
        internal string PurchaseDepotReason(Depot depot)
        {
            Settlement town = depot == null ? null : Place(depot.TownId);
            if (_faulted) return "系统异常暂停，请先导出诊断。";
            if (town == null || !town.IsTown) return "本城资料不可用。";
            return CityModel.PurchaseReason(depot.IsPurchased, town.OwnerClan != null && town.OwnerClan == Clan.PlayerClan,
                Settlement.CurrentSettlement == town, Hero.MainHero.Gold,
                Config.PrivateDepotPurchaseCost, town.Town.Gold);
        }

        internal void PurchaseDepot(Depot depot)
        {
            string reason = PurchaseDepotReason(depot);
            if (reason != null) throw new InvalidOperationException(reason);
            Settlement town = Place(depot.TownId);
            int cost = Config.PrivateDepotPurchaseCost;
            int playerGold = Hero.MainHero.Gold;
            int cityGold = town.Town.Gold;
            // DepotFinance.Purchase is given local copies of both balances. The game balances are
            // then moved by the full cost: the player pays it and the town receives it.
            DepotFinance.Purchase(depot, ref playerGold, ref cityGold, cost);
            Hero.MainHero.ChangeHeroGold(-cost);
            town.Town.ChangeGold(cost);
            Record(depot, null, town, null, "商栈购置", 0, 0, cost, 0, 0,
                "一次性购置费支付城镇；独立于经营资金，不计贸易利润");
        }

        /// <summary>
        /// Deposits need management rights. Withdrawals need management rights or
        /// CanRecoverDepotFunds, and the player must be in the depot's town in both cases.
        /// </summary>
        internal void TransferDepotFunds(Depot depot, string input, bool deposit)
        {
            if (_faulted || Settlement.CurrentSettlement != Place(depot.TownId)
                || (deposit ? !CanManage(depot) : !CanManage(depot) && !CanRecoverDepotFunds(depot)))
                throw new InvalidOperationException("请到达本城，并先取得商栈管理权。");
            int amount = DepotFinance.ParseAmount(input);
            int playerGold = Hero.MainHero.Gold;
            // The transfer runs on a copy, and the player's gold changes only after it returns. If
            // DepotFinance.Transfer throws, neither the depot nor the player's gold has changed;
            // afterwards only Cash and PlayerFunds are copied back.
            Depot copy = new Depot { IsPublic = depot.IsPublic, Purchased = depot.Purchased, Cash = depot.Cash,
                Unified = depot.Unified, PlayerFunds = depot.PlayerFunds };
            DepotFinance.Transfer(copy, ref playerGold, amount, deposit);
            if (deposit) Hero.MainHero.ChangeHeroGold(-amount);
            else Hero.MainHero.ChangeHeroGold(amount);
            depot.Cash = copy.Cash;
            depot.PlayerFunds = copy.PlayerFunds;
            Record(depot, null, Place(depot.TownId), null, deposit ? "玩家投入" : "玩家提款",
                0, 0, amount, 0, 0, "自定义金额资金划拨，不计利润");
        }

        /// <summary>
        /// A depot has work only with at least 200 cash plus either an open purchase need or stock
        /// with exportable units. With 150 cash it has none, whatever it holds.
        /// </summary>
        private bool HasWork(Depot depot)
        {
            return depot.Cash >= 200 && (OrderNeeds(depot).Any()
                || depot.Stock.Any(s => ExportableUnits(depot, s.ItemId) > 0));
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure sets the reason; a null reason means
        /// the party may leave.
        /// </summary>
        private bool CanDispatch(Depot depot, MobileParty party, out string reason)
        {
            reason = null;
            if (!depot.CanOperate) reason = "请先购买启用私人商栈。";
            else if (party != MobileParty.MainParty && party?.Owner == Hero.MainHero && !CanManage(depot))
                reason = "委派个人商队需要本城经营权；可亲自接受城市交易任务。";
            else if (!Config.Enabled || !depot.Enabled) reason = "商栈已暂停发车。";
            else if (party == null || !party.IsActive || party.Party.MapEvent != null
                || party.CurrentSettlement != Place(depot.TownId)) reason = "队伍必须空闲并停靠出发城市。";
            else if (State.FindParty(party.StringId) != null) reason = "该队伍已有未结算订单。";
            else if (party != MobileParty.MainParty
                && (party.PartyTradeGold < 0 || (long)party.PartyTradeGold
                    + Math.Min(depot.Cash, PlayerTaskRules.DispatchBudget(
                        Config, false)) > int.MaxValue))
                reason = "商队随队资金余额超出容量。";
            else if (FleetProfile(party) != null && FleetProfile(party).Hold)
                reason = "商队已留城整备，请先在商队整备页恢复经营。";
            else if (FleetProfile(party) != null && FleetProfile(party).Upgraded
                && MountedRules.Missing(FleetProfile(party).Target, party.MemberRoster.TotalManCount) > 0)
                reason = "商队等待本城骑兵及运营金补员，详情见商队整备页。";
            else if (FleetProfile(party) != null && FleetProfile(party).Upgraded
                && State.Shipments.Any(t => t.PartyId == party.StringId
                    && t.Charter != null && !t.Charter.Settled))
                reason = "原受托合同押金尚未实际结清，暂不发车。";
            else
            {
                // RefreshNeeds runs before the route and work checks, so even a pure eligibility
                // query updates the depot's needs.
                RefreshNeeds(depot);
                Settlement home = Place(depot.TownId);
                List<string> route = DepartureRoute(depot);
                // At least one route stop other than the home town must be allowed for this party.
                if (!route.Any(id => id != depot.TownId && IsAllowed(Place(id), party, home)))
                    reason = "没有可通行目的地，请先调整商路。";
                else if (!HasWork(depot)) reason = "请先补足商栈周转金，并存入可外销货物或设定采购需求。";
                else if (party.InventoryCapacity <= CargoWeight(party)) reason = "队伍已无剩余运力。";
                else if (party == MobileParty.MainParty)
                {
                    // For the main party, the town needs an owner clan and either a notable or a
                    // clan leader to issue the order.
                    if (home.OwnerClan == null || (home.Notables.Count == 0 && home.OwnerClan.Leader == null))
                        reason = "本城没有可签发订单的负责人。";
                }
            }
            return reason == null;
        }

        /// <summary>
        /// A player dispatch of the main party always opens a charter. Other cases open a loaded
        /// trip or show the CanDispatch reason and return false.
        /// </summary>
        private bool DispatchFromUi(Depot depot, MobileParty party, bool player)
        {
            if (player && party == MobileParty.MainParty)
            {
                OpenTrip(StartCharter(depot, "保供采购"));
                return true;
            }
            if (!CanDispatch(depot, party, out string reason))
            {
                Alert("暂时无法出发", reason, null, "关闭");
                return false;
            }
            OpenTrip(LoadTrip(depot, party, player, owned: true));
            return true;
        }

        /// <summary>
        /// Creates a city-funded caravan. It returns null when the treasury would fall below its
        /// floor plus the cost, or when the depot has no work, no living free notable or no land
        /// template.
        /// </summary>
        private MobileParty CreateCityCaravan(Depot depot)
        {
            Settlement town = Place(depot.TownId);
            int cost = Config.AiRecruitCost + Config.AiOperatingGold;
            if (town.Town.Gold < CityModel.TreasuryFloor(Config.MinCityTreasury, town.Town.Gold) + cost || !HasWork(depot)) return null;
            // A living, free merchant notable is preferred; otherwise any living, free notable
            // leads.
            Hero hero = town.Notables.FirstOrDefault(h => h.IsAlive && !h.IsPrisoner && h.IsMerchant)
                ?? town.Notables.FirstOrDefault(h => h.IsAlive && !h.IsPrisoner);
            if (hero == null) return null;
            PartyTemplateObject template = town.Culture.CaravanPartyTemplates.FirstOrDefault(t => t.ShipHulls.Count == 0);
            if (template == null) return null;
            MobileParty result = CaravanPartyComponent.CreateCaravanParty(hero, town, template, false, null, new ItemRoster());
            result.PartyTradeGold = Config.AiOperatingGold;
            // Example: recruit cost 3,000 and operating gold 2,000 take 5,000 from the town. The
            // notable gets 3,000 and the caravan's trade gold is set to 2,000.
            town.Town.ChangeGold(-cost);
            hero.ChangeHeroGold(Config.AiRecruitCost);
            depot.Caravans.Add(result.StringId);
            _parties[result.StringId] = result;
            Record(depot, null, town, null, "建队费用", 0, 0, Config.AiRecruitCost, Config.AiRecruitCost, -Config.AiRecruitCost,
                "城市金库支付当地商人招募费用；另拨随队运营金 " + Config.AiOperatingGold);
            Log.Write("CITY CARAVAN " + town.StringId + " party=" + result.StringId);
            return result;
        }

        /// <summary>
        /// For each depot caravan without an open shipment, decides whether to keep it under script
        /// control, send it home, restart it or let it go. Kept caravans count in surviving, and
        /// open + surviving goes to CanAutoDispatch, so earlier kept caravans count against later
        /// ones in the same pass.
        /// </summary>
        private void ManageIdleCaravans(Depot depot)
        {
            Settlement home = Place(depot.TownId);
            int surviving = 0;
            // Iterates over a copy because entries are removed inside the loop.
            foreach (string id in depot.Caravans.ToList())
            {
                _parties.TryGetValue(id, out MobileParty party);
                if (party == null || !party.IsActive) { depot.Caravans.Remove(id); continue; }
                // A caravan with an open shipment is skipped and not added to surviving.
                if (State.FindParty(id) != null) continue;
                MountedCaravan mounted = FleetProfile(party);
                // Held or upgraded mounted caravans stay under script control whatever the
                // dispatch limit: at home they hold and are maintained, elsewhere they head home
                // when allowed.
                if (mounted != null && (mounted.Hold || mounted.Upgraded))
                {
                    party.Ai.SetDoNotMakeNewDecisions(true);
                    party.SetPartyUsedByQuest(true);
                    if (party.Party.MapEvent != null) { surviving++; continue; }
                    if (party.CurrentSettlement == home)
                    {
                        party.SetMoveModeHold();
                        MaintainMountedCaravan(depot, party);
                        // Only a caravan that is not on hold may restart, and a successful restart
                        // is not counted in surviving.
                        if (!mounted.Hold && TryRestartCaravan(depot, party)) continue;
                    }
                    else if (IsAllowed(home, party, home))
                    {
                        if (party.CurrentSettlement != null) LeaveSettlementAction.ApplyForParty(party);
                        party.SetMoveGoToSettlement(home, MobileParty.NavigationType.Default);
                    }
                    surviving++;
                    continue;
                }
                int open = State.Shipments.Count(s => !s.Closed && !s.PlayerLed && s.DepotId == depot.Id);
                // canStay decides both AI control and retention. When it is false, the caravan's
                // AI resumes and the caravan leaves the depot's list.
                bool canStay = TradeCycle.CanAutoDispatch(depot, Config, open + surviving);
                party.Ai.SetDoNotMakeNewDecisions(canStay);
                party.SetPartyUsedByQuest(canStay);
                if (!canStay)
                {
                    depot.Caravans.Remove(id);
                    continue;
                }
                if (party.Party.MapEvent != null) { surviving++; continue; }
                if (party.CurrentSettlement == home)
                {
                    party.SetMoveModeHold();
                    // At home a failed restart still counts as surviving; away from home the
                    // caravan counts and is ordered home when allowed.
                    if (!TryRestartCaravan(depot, party)) surviving++;
                }
                else
                {
                    surviving++;
                    if (IsAllowed(home, party, home))
                    {
                        if (party.CurrentSettlement != null) LeaveSettlementAction.ApplyForParty(party);
                        party.SetMoveGoToSettlement(home, MobileParty.NavigationType.Default);
                    }
                }
            }
        }

        /// <summary>
        /// Cheap checks come first: dispatch limit, identity, activity, battle, location and siege.
        /// RefreshNeeds and DeliverDepotInputs then update the depot, mounted maintenance follows,
        /// and CanDispatch and HasExecutableWork decide last.
        /// </summary>
        private bool TryRestartCaravan(Depot depot, MobileParty party)
        {
            int open = State.Shipments.Count(s => !s.Closed && !s.PlayerLed && s.DepotId == depot.Id);
            if (!TradeCycle.CanAutoDispatch(depot, Config, open) || party == null
                || party == MobileParty.MainParty || State.FindParty(party.StringId) != null
                || !party.IsActive || party.Party.MapEvent != null
                || party.CurrentSettlement != Place(depot.TownId) || Place(depot.TownId).IsUnderSiege)
                return false;
            RefreshNeeds(depot);
            DeliverDepotInputs(depot);
            MountedCaravan mounted = FleetProfile(party);
            if (mounted != null && mounted.Hold) return false;
            MaintainMountedCaravan(depot, party);
            if (mounted != null && mounted.Upgraded
                && MountedRules.Missing(mounted.Target, party.MemberRoster.TotalManCount) > 0)
                return false;
            if (!CanDispatch(depot, party, out _) || !HasExecutableWork(depot, party,
                    DepartureRoute(depot)))
                return false;
            // The trip counts as owned when the depot is purchased or the player hero owns the
            // party.
            Shipment trip = LoadTrip(depot, party, false,
                owned: depot.IsPurchased || party.Owner == Hero.MainHero);
            Log.Write("CYCLE RESTART depot=" + depot.Id + " party=" + party.StringId
                + " trip=" + trip.Id + " needs=" + trip.Purchases.Count);
            return true;
        }

        /// <summary>
        /// When Quarter changes, adds one snapshot per depot labelled with the previous quarter.
        /// The first call, with LastSnapshotQuarter negative, only stores the current quarter.
        /// </summary>
        private void CaptureQuarter()
        {
            if (State.LastSnapshotQuarter == Quarter) return;
            if (State.LastSnapshotQuarter >= 0)
            {
                foreach (Depot depot in State.Depots)
                {
                    List<Shipment> trips = State.Shipments.Where(s => s.DepotId == depot.Id && !s.Closed).ToList();
                    // Transit values sum the cargo and cash of the depot's open shipments; cash is
                    // summed as long.
                    State.Snapshots.Add(new QuarterSnapshot {
                        DepotId = depot.Id, Quarter = State.LastSnapshotQuarter, Hour = Hour,
                        Cash = depot.Cash, Stock = Inventory.Value(depot.Stock),
                        TransitStock = trips.Sum(t => Inventory.Value(t.Cargo)),
                        TransitCash = trips.Sum(t => (long)t.Cash) });
                }
            }
            State.LastSnapshotQuarter = Quarter;
        }

        /// <summary>
        /// Weight comes straight from the party's TotalWeightCarried and is compared with
        /// InventoryCapacity elsewhere.
        /// </summary>
        public static float CargoWeight(MobileParty party)
        {
            return party.TotalWeightCarried;
        }
    }
}
