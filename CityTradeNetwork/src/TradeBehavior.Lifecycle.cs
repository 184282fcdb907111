/*
 * Runs the lifecycle of the city trade behaviour: it registers the campaign event listeners,
 * writes and reads the serialized TradeState across chunked save keys, and restores open work when
 * a session launches. It rebuilds the id-to-object indexes that Place and Party read, and rebuilds
 * the display names of trade parties. It lets an outbound AI caravan buy surplus goods at a stop
 * to resell at the next town on its route. Every step after session setup runs through Safe, and
 * the first exception sets _faulted, which stops later Safe work and makes Running false.
 */
using Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Conversation;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Extensions;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Encyclopedia;
using TaleWorlds.CampaignSystem.MapNotificationTypes;
using TaleWorlds.CampaignSystem.LogEntries;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Workshops;
using TaleWorlds.CampaignSystem.SceneInformationPopupTypes;
using TaleWorlds.CampaignSystem.Settlements.Locations;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

namespace CityTradeNetwork
{
    public sealed partial class TradeBehavior : CampaignBehaviorBase
    {
        private long _autoMixedHour = -1;
        private long _autoMixedLogHour = -1;
        private readonly Dictionary<string, long> _autoMixedRetry = new Dictionary<string, long>();
        private readonly Dictionary<string, DateTime> _autoMixedRetryReal = new Dictionary<string, DateTime>();
        /// <summary>
        /// Pair scores are held in a bounded runtime cache sized 8192, so they can be dropped and
        /// recomputed instead of living in the save.
        /// </summary>
        private readonly RuntimeCache<Tuple<Settlement, Settlement>, double> _activityScores = new RuntimeCache<Tuple<Settlement, Settlement>, double>(8192);
        public TradeState State = new TradeState();
        public Settings Config = new Settings();
        /// <summary>
        /// Filled from Settlement.All and MobileParty.All by IndexWorld; Place and Party resolve
        /// string ids only through these two maps.
        /// </summary>
        private readonly Dictionary<string, Settlement> _settlements = new Dictionary<string, Settlement>();
        private readonly Dictionary<string, MobileParty> _parties = new Dictionary<string, MobileParty>();
        /// <summary>
        /// Replaced as a whole by RefreshCityCaravanNames, never edited in place, so a reader never
        /// sees a half-built name table.
        /// </summary>
        private Dictionary<string, TextObject> _tradeNames = new Dictionary<string, TextObject>();
        private readonly Dictionary<Workshop, int> _productionCounter = new Dictionary<Workshop, int>();
        private readonly HashSet<MapEvent> _charterDefenseOffered = new HashSet<MapEvent>();
        private double _escortLastUpdate = -1;
        private string _cityContractKind = "保供采购";
        private readonly RuntimeCache<string, double> _cityDistances = new RuntimeCache<string, double>(1024);
        private readonly Dictionary<string, double> _logisticsRetry = new Dictionary<string, double>();
        private readonly Dictionary<string, DateTime> _offerDeferredLog = new Dictionary<string, DateTime>();
        private double _nationalSampleHour = -1;
        private readonly HashSet<MapEvent> _nationalDefenseOffered = new HashSet<MapEvent>();
        private readonly HashSet<string> _receiptDeferred = new HashSet<string>();
        private readonly PerformanceBook _performance = new PerformanceBook();
        private readonly RuntimeCache<Tuple<Settlement,Settlement,MobileParty.NavigationType>, double> _routeDistances =
            new RuntimeCache<Tuple<Settlement,Settlement,MobileParty.NavigationType>, double>(32768);
        private readonly RuntimeCache<Depot, AutomaticPlan> _automaticPlans = new RuntimeCache<Depot, AutomaticPlan>(512);
        private readonly HashSet<Depot> _hourlyNeeds = new HashSet<Depot>();
        private readonly RuntimeCache<MobileParty, Tuple<Settlement, MobileParty.NavigationType>> _movementOrders =
            new RuntimeCache<MobileParty, Tuple<Settlement, MobileParty.NavigationType>>(1024);
        private readonly RuntimeCache<MobileParty, Tuple<MobileParty, MobileParty.NavigationType>> _escortOrders =
            new RuntimeCache<MobileParty, Tuple<MobileParty, MobileParty.NavigationType>>(256);
        private readonly int[] _productMembers = new int[6];
        private readonly Dictionary<ItemCategory, ItemObject> _workshopInputs = new Dictionary<ItemCategory, ItemObject>();
        private readonly Dictionary<string, string> _playerStopReceipts = new Dictionary<string, string>();
        private readonly RuntimeCache<string, double> _supplyRates = new RuntimeCache<string, double>(512);
        private readonly RuntimeCache<string, double> _supplyHighWater = new RuntimeCache<string, double>(512);
        private readonly RuntimeCache<string, int> _foodPurchaseAttempts = new RuntimeCache<string, int>(1024);
        private readonly RuntimeCache<string, bool> _adequateSupply = new RuntimeCache<string, bool>(1024);
        private readonly RuntimeCache<string, int> _supplyWindows = new RuntimeCache<string, int>(1024);
        /// <summary>
        /// Fractional campaign hours since the start, used as the common clock for retries and
        /// samples.
        /// </summary>
        public static double Hour { get { return CampaignTime.Now.ToHours; } }
        /// <summary>
        /// One number per season: year times four plus the season index, so year 1084 in season 2
        /// gives 4338 and consecutive seasons differ by exactly one.
        /// </summary>
        public static int Quarter { get { return CampaignTime.Now.GetYear * 4 + (int)CampaignTime.Now.GetSeasonOfYear; } }
        /// <summary>
        /// Lets a non-player outbound trip spend spare cash and room on goods that sell for more at
        /// its next town stop, one unit at a time.
        /// </summary>
        private void BuyRelayCargo(Shipment trip, Settlement at)
        {
            // Only activity version 1 trips buy relay cargo; player-led and returning trips never
            // do.
            if (trip.ActivityVersion != 1 || trip.PlayerLed || trip.Returning) return;
            MobileParty party = Party(trip); Depot depot = State.FindDepot(trip.DepotId);
            // The destination is the first remaining stop that resolves to a town; villages,
            // castles and unknown ids after the current stop are skipped.
            Settlement destination = trip.Route.Skip(trip.Stop + 1).Select(Place).FirstOrDefault(s => s != null && s.IsTown);
            // Stops when no town remains ahead, the party is gone, or trade with that town is not
            // allowed for this party and home town.
            if (party == null || destination == null || !IsAllowed(destination, party, Place(depot.TownId))) return;
            double distance = RouteDistance(at, destination);
            // Items already sold here on this trip are excluded so the caravan does not buy back
            // what it just unloaded.
            List<string> soldHere = State.Ledger.Where(e => e.ShipmentId == trip.Id && e.LocationId == at.StringId && e.Kind == "销售").Select(e => e.ItemId).ToList();
            // Candidates are unmodified items held above the market reserve that are not planned
            // purchases, ranked by profit per unit weight with weight floored at 0.1; buying at 20
            // and selling at 50 with weight 2 scores 15. Only the top 48 are tried.
            var surplus = at.ItemRoster.Where(r => r.Amount > Config.MarketReserve && r.EquipmentElement.Item != null && r.EquipmentElement.ItemModifier == null)
                .Select(r => r.EquipmentElement.Item).Distinct().Where(i => IsTradeItem(i) && i.IsTradeGood && !soldHere.Contains(i.StringId) && !trip.Purchases.Any(n => n.ItemId == i.StringId))
                .OrderByDescending(i => (Price(destination, i, party, false) - Price(at, i, party, true)) / Math.Max(0.1f, i.Weight)).Take(48).ToList();
            // A trip without its own cargo limit falls back to the configured cargo units.
            int capacity = trip.CargoLimit > 0 ? trip.CargoLimit : Config.CargoUnits;
            // While any planned purchase is still under its target, relay buying gets half the
            // free units and half the spare cash; capacity 100 with 40 aboard leaves 60 units, cut
            // to 30.
            bool needsTarget = trip.Purchases.Any(n => Inventory.Count(trip.Cargo, n.ItemId) < n.Target);
            int units = Math.Max(0, capacity - Inventory.Units(trip.Cargo)); if (needsTarget) units /= 2;
            int cash = Math.Max(0, trip.Cash - trip.OperatingReserve); if (needsTarget) cash /= 2;
            // Weight is tracked locally from the party's current load and compared against its
            // inventory capacity for each unit.
            double weight = CargoWeight(party), limit = party.InventoryCapacity;
            foreach (ItemObject item in surplus)
            {
                // The gap is the destination's shortfall minus units already aboard for that town;
                // a zero or negative gap leaves the inner loop idle.
                int gap = DestinationGap(destination, item, trip) - trip.Cargo.Where(c => c.ItemId == item.StringId && c.DestinationId == destination.StringId).Sum(c => c.Quantity);
                int quantity = Math.Min(gap, SourceMarketSurplus(at, item));
                // Buys one unit per pass so both prices are quoted again after each unit changes
                // the market.
                for (int n = 0; n < quantity && units > 0; n++)
                {
                    int unitBuyingPrice = Price(at, item, party, true), unitSellingPrice = Price(destination, item, party, false);
                    // Stops buying this item when the spread no longer covers the distance, the
                    // destination cannot pay the sale price, no unit fits the free room, weight or
                    // spendable cash, or paying the seller would push its gold past int.MaxValue.
                    if (!TradeActivityRules.Profitable(unitBuyingPrice, unitSellingPrice, distance) || destination.SettlementComponent.Gold < unitSellingPrice
                        || TradeActivityRules.LoadQuantity(1, units, limit - weight, item.Weight, Math.Min(cash, Math.Max(0, trip.Cash - trip.OperatingReserve)), unitBuyingPrice) == 0
                        || at.SettlementComponent.Gold + (long)unitBuyingPrice > int.MaxValue) break;
                    // The returned player share is stored on the stock so later sale proceeds can
                    // be split the same way.
                    double playerShare = ChangeTripCash(trip, -unitBuyingPrice, 0);
                    // Moves the unit from the market to the party and pays the settlement, keeping
                    // the town's stock and gold consistent with the trip's cash.
                    at.ItemRoster.AddToCounts(item, -1); party.ItemRoster.AddToCounts(item, 1); at.SettlementComponent.ChangeGold(unitBuyingPrice);
                    // Tagging the stock with its destination lets the gap step for the next unit
                    // and later items count it.
                    Inventory.Put(trip.Cargo, new Stock { ItemId = item.StringId, Quantity = 1, Basis = unitBuyingPrice, Source = "沿途转卖", DestinationId = destination.StringId, PlayerShare = playerShare });
                    units--; cash -= unitBuyingPrice; weight += item.Weight;
                    Record(depot, trip, at, item.StringId, "采购", 1, unitBuyingPrice, unitBuyingPrice, 0, 0,
                        "沿途转卖至" + destination.Name + "；实际库存缺口与资金运力限制");
                }
            }
        }
        public bool SessionReady { get; private set; }
        public TradeBehavior() : base("CityTradeNetwork") { Instance = this; }
        /// <summary>
        /// Becomes false for good once faulted; otherwise stays true while enabled or while any
        /// open trip, unpaid or reserved escort cost, approved national order, stocked national
        /// market or liquidating house remains, so disabling only lets existing work wind down.
        /// </summary>
        public bool Running { get { return !_faulted && (Config.Enabled || State.Shipments.Any(s => !s.Closed) || State.Logistics.Any(s => !s.Closed
            || (s.Escort != null && (s.Escort.Paid < s.Escort.TotalDue || s.Escort.ReservedCash > 0))) || State.NationalOrders.Any(o => o.Approved && !o.Closed)
            || State.NationalMarkets.Any(b => b.Stock.Any() || b.Cash > 0) || State.Houses.Any(h => h.Liquidating && (h.Cash > 0 || h.Stock.Any()))); } }
        public static TextObject T(string text) { return new TextObject(text); }
        /// <summary>
        /// Listeners are non-serialized, so they must be added again on every load through this
        /// method.
        /// </summary>
        public override void RegisterEvents()
        {
            CampaignEvents.OnSessionLaunchedEvent.AddNonSerializedListener(this, OnSession);
            CampaignEvents.HourlyTickEvent.AddNonSerializedListener(this, OnHour);
            CampaignEvents.DailyTickEvent.AddNonSerializedListener(this, OnDay);
            CampaignEvents.SettlementEntered.AddNonSerializedListener(this, OnEntered);
            CampaignEvents.MobilePartyDestroyed.AddNonSerializedListener(this, OnDestroyed);
            CampaignEvents.OnSettlementOwnerChangedEvent.AddNonSerializedListener(this, OnNationalCityOwnerChanged);
            RegisterNationalEscortEvents();
        }
        /// <summary>
        /// When saving, the serialized state is split; the main key holds "CTN_STATE_V2|count|"
        /// plus the first part, and each further part goes under the main key with suffix _i, so
        /// three parts use the main key, _1 and _2.
        /// </summary>
        public override void SyncData(IDataStore dataStore)
        {
            string data = dataStore.IsSaving ? TradeState.Serialize(State) : null;
            if (dataStore.IsSaving)
            {
                List<string> parts = StateStorage.Split(data);
                string header = "CTN_STATE_V2|" + parts.Count + "|" + parts[0];
                dataStore.SyncData("ctn_state_v1", ref header);
                for (int i = 1; i < parts.Count; i++) { string chunk = parts[i]; dataStore.SyncData("ctn_state_v1_" + i, ref chunk); }
                return;
            }
            // On load the main key is read first; if it lacks the chunk header, its value is used
            // as the whole serialized state.
            dataStore.SyncData("ctn_state_v1", ref data);
            if (dataStore.IsLoading)
            {
                string load = data;
                int count; string first;
                if (StateStorage.TryReadHeader(data, out count, out first)) {
                    StringBuilder payload = new StringBuilder(first); string part;
                    // A missing chunk throws instead of loading a truncated state.
                    for (int i = 1; i < count; i++) { part = null; dataStore.SyncData("ctn_state_v1_" + i, ref part);
                        if (part == null) throw new InvalidOperationException("贸易存档分块缺失：" + i); payload.Append(part); }
                    load = payload.ToString(); }
                // Kept so the session log can report whether a saved state was restored.
                _loadedState = load;
                if (!string.IsNullOrEmpty(load))
                {
                    // A failed deserialize marks the behaviour faulted and rethrows, so the load
                    // itself fails and later Safe work is skipped.
                    try { State = TradeState.Deserialize(load); }
                    catch (Exception ex) { _faulted = true; Log.Write("SAVE LOAD FAILED: " + ex); throw; }
                }
            }
        }
        /// <summary>
        /// Settings, world indexes and menus are set up before Safe because the restore steps
        /// inside it look up settlements and parties by id.
        /// </summary>
        private void OnSession(CampaignGameStarter starter)
        {
            Instance = this;
            LoadSettings();
            IndexWorld();
            RegisterMenus(starter);
            Safe("Session", delegate
            {
                EnsureCityReputation();
                CityModel.Migrate(State);
                foreach(Shipment legacy in State.Shipments) TradeItemRules.RetireExcludedTargets(legacy, IsTradeItemId);
                foreach (Shipment charter in State.Shipments) if (TaskRewards.UpgradeOpenCharter(charter))
                    Log.Write("TASK REWARD upgraded existing charter " + charter.Id + " to per-station actual turnover 2%; earned carryover=" + charter.RewardCarryover);
                // Makes sure every town has a depot before needs and routes are refreshed for the
                // whole list.
                foreach (Town t in Town.AllTowns.Where(t => t.Settlement.IsTown)) GetDepot(t.Settlement, true);
                foreach (Depot d in State.Depots) { RefreshNeeds(d); RefreshAutomaticRoute(d); }
                RefreshHouses();
                // Rebuilds receipt reservations from open logistics trips, since they are
                // recomputed on each launch rather than trusted from the save.
                foreach (NationalOrder order in State.NationalOrders) NationalRules.RestoreReceiptReservations(order, State.Logistics);
                // Supply trips already on the return phase are marked as handed over so they are
                // not asked to deliver again.
                foreach (LogisticsTrip stranded in State.Logistics.Where(t => t.Task == "供货" && t.Returning && t.Phase == "返程"))
                    stranded.HandoverDone = true;
                State.Initialized = true;
                Log.Write("SESSION: depots=" + State.Depots.Count + " trips=" + State.Shipments.Count + " restored=" + !string.IsNullOrEmpty(_loadedState));
                InformationManager.DisplayMessage(new InformationMessage(Config.Enabled
                    ? "城市商路已启用：进入城镇，选择「城市商栈」。"
                    : "城市商路已停用：现有订单继续返城清算，可从「模组管理」重新启用。"));
                // Open AI trips and chartered player trips get their parties prepared again.
                foreach (Shipment active in State.Shipments.Where(s => !s.Closed && (!s.PlayerLed || s.Charter != null))) PrepareParty(active);
                if (State.LastSnapshotQuarter < 0) State.LastSnapshotQuarter = Quarter;
                ApplyConfiguration(Config);
                // Set only after configuration is applied; the escort, compatibility and quest
                // steps after it still run inside Safe.
                SessionReady = true;
                // Clearing the flag makes each escorted trip take a fresh sample in the new
                // session.
                foreach (LogisticsTrip escorted in State.Logistics.Where(t => t.Escort != null)) escorted.Escort.HasSample = false;
                MaintainNationalEscorts();
                PlayerProtectionCompatibility.Install();
                ManagedFinanceCompatibility.Install();
                foreach (TradeQuest quest in Campaign.Current.QuestManager.Quests.OfType<TradeQuest>())
                {
                    Shipment shipment = State.Shipments.FirstOrDefault(s => s.Id == quest.ShipmentId);
                    if (shipment != null) quest.ClearLegacyTracking(shipment);
                }
                RestorePlayerTaskMarker();
                ObserveTaskGuards();
                RetryTaskEscortRefunds();
                RefreshCityCaravanNames();
                // Marks named trade parties dirty so the rebuilt names show on the map.
                foreach (MobileParty party in _parties.Values.Where(p => TradePartyName(p) != null)) party.Party.SetVisualAsDirty();
            });
        }
        /// <summary>
        /// A load error is logged, but the store's current settings are used anyway.
        /// </summary>
        private void LoadSettings() { Config = ModConfiguration.Store.Current; if (ModConfiguration.Store.LastError != null) Log.Write(ModConfiguration.Store.LastError); }
        public void IndexWorld()
        {
            _settlements.Clear(); foreach (Settlement s in Settlement.All) _settlements[s.StringId] = s;
            _parties.Clear(); foreach (MobileParty p in MobileParty.All) _parties[p.StringId] = p;
            RefreshCityCaravanNames();
        }
        /// <summary>
        /// Returns null for the main party and for any party without a trade name.
        /// </summary>
        internal TextObject TradePartyName(MobileParty party)
        {
            TextObject name;
            return party == null || party == MobileParty.MainParty || !_tradeNames.TryGetValue(party.StringId, out name) ? null : name;
        }
        /// <summary>
        /// Later writes win: charter and AI trips are ordered by start hour so the newest owns a
        /// shared party id, then depot caravans, then open logistics trips overwrite both.
        /// </summary>
        private void RefreshCityCaravanNames()
        {
            Dictionary<string, TextObject> names = new Dictionary<string, TextObject>();
            foreach (Shipment trip in State.Shipments.Where(t => (!t.PlayerLed || t.Charter != null) && !string.IsNullOrEmpty(t.PartyId)).OrderBy(t => t.StartHour))
            {
                Depot depot = State.FindDepot(trip.DepotId);
                if (depot != null) names[trip.PartyId] = T(PlaceName(depot.TownId) + "商队");
            }
            foreach (Depot depot in State.Depots) foreach (string id in depot.Caravans.Where(id => !string.IsNullOrEmpty(id))) names[id] = T(PlaceName(depot.TownId) + "商队");
            foreach (LogisticsTrip transport in State.Logistics.Where(t => !t.Closed && !string.IsNullOrEmpty(t.PartyId)))
            {
                Kingdom kingdom = Nation(transport.KingdomId);
                // National transports are named after their kingdom, with a fixed fallback when
                // the kingdom id no longer resolves; other logistics trips are named after their
                // origin town.
                names[transport.PartyId] = T(transport.Task == "国家运输" ? (kingdom == null ? "国家" : kingdom.Name.ToString()) + "运输队" : PlaceName(transport.OriginTownId) + "临时商队");
            }
            _tradeNames = names;
        }
        internal void ApplyCityCaravanName(MobileParty party) { RefreshCityCaravanNames(); if (TradePartyName(party) != null) party.Party.SetVisualAsDirty(); }
        /// <summary>
        /// Returns null for a null id or an id missing from the index.
        /// </summary>
        public Settlement Place(string id) { Settlement s; return id != null && _settlements.TryGetValue(id, out s) ? s : null; }
        /// <summary>
        /// A trip whose city escort convoy was destroyed has no party; a player-led trip without a
        /// charter uses the main party; any other trip needs an indexed party that is still active.
        /// </summary>
        public MobileParty Party(Shipment trip)
        {
            if (trip.CityEscort != null && trip.CityEscort.ConvoyDestroyed) return null;
            if (trip.PlayerLed && trip.Charter == null) return MobileParty.MainParty;
            MobileParty p; return trip.PartyId != null && _parties.TryGetValue(trip.PartyId, out p) && p.IsActive ? p : null;
        }
        public ItemObject Item(string id)
        {
            // Returns null before the object manager exists or for an empty id.
            return string.IsNullOrEmpty(id) || MBObjectManager.Instance == null ? null : MBObjectManager.Instance.GetObject<ItemObject>(id);
        }
        /// <summary>
        /// Falls back to the raw id, then to a fixed placeholder when the id is null.
        /// </summary>
        public string PlaceName(string id) { Settlement s = Place(id); return s != null ? s.Name.ToString() : id ?? "未知"; }
        public string ItemName(string id) { ItemObject i = Item(id); return i != null ? i.Name.ToString() : id ?? "—"; }
        /// <summary>
        /// Depots are keyed "city:" plus the settlement id, so each town has at most one; a new
        /// depot starts public, unified, unpurchased, auto-dispatching and with the configured
        /// market reserve.
        /// </summary>
        public Depot GetDepot(Settlement city, bool isPublic)
        {
            string id = "city:" + city.StringId; Depot d = State.FindDepot(id);
            if (d == null)
            {
                d = new Depot { Id = id, TownId = city.StringId, IsPublic = true, Unified = true, Purchased = false, Reserve = Config.MarketReserve, AutoDispatch = true };
                // Startup values are set before the route is planned; an existing depot also gets
                // EnsureCityStartup on every call.
                State.Depots.Add(d); EnsureCityStartup(d); d.Route = PlanRoute(d); d.AutomaticRoute = true;
            }
            else EnsureCityStartup(d); return d;
        }
        /// <summary>
        /// Once any operation has failed, every later Safe call returns at once without running its
        /// action.
        /// </summary>
        public void Safe(string operation, Action action)
        {
            if (_faulted) return;
            try { action(); }
            catch (Exception ex)
            {
                // The exception is swallowed after logging and a red on-screen notice, so the game
                // keeps running while the behaviour stays paused.
                _faulted = true;
                Log.Write(operation + " FAILED: " + ex);
                TaleWorlds.Library.InformationManager.DisplayMessage(new TaleWorlds.Library.InformationMessage("城市商路已暂停：" + operation + " 出现异常。请保留日志并退出到未受影响的存档。", TaleWorlds.Library.Colors.Red));
            }
        }
    }
}
