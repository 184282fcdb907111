/*
 * Support code for the dashboard view model and for contract caravans. Small data classes hold
 * each city's supply and pickup lines for the mixer. One-line predicates and selectors classify
 * ledger entries by their exact Kind text. Command classes each capture one trip, entry, city or
 * kingdom together with the owning view model, so row buttons can bind to plain method delegates.
 * Two Harmony prefixes ask ContractCargoProtection, which scans the live TradeBehavior state,
 * whether to skip troop upgrades or livestock slaughter for a party.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;

namespace CityTradeNetwork
{
    public sealed partial class TradeDashboardVM : ViewModel
    {
        /// <summary>
        /// Both totals are summed from the lines on every read; an empty list gives 0.
        /// </summary>
        private sealed class MixedCityData { public string Id, Name; public bool Pending; public List<MixedLineData> Supply = new List<MixedLineData>(), Pickup = new List<MixedLineData>(); public int SupplyUnits { get { return Supply.Sum(l=>l.Ready); } } public int PickupUnits { get { return Pickup.Sum(l=>l.Ready); } } }
        private sealed class MixedLineData { public string OrderId, Key, ItemId, ItemName, Source, State, StateColor; public int Ready; public float UnitWeight; }
        /// <summary>
        /// Grouping key for ledger entries. As a struct, its default equality compares both Kind
        /// and ItemId.
        /// </summary>
        private struct KindItemKey { public readonly string Kind, ItemId; public KindItemKey(string kind, string itemId) { Kind = kind; ItemId = itemId; } }
        /// <summary>
        /// Changing the national view clears the selection and goes back to the first page.
        /// </summary>
        private void SelectDemandCities() { _nationalView = "demandcities"; _selectedKey = null; _page = 0; }
        private void SelectTribute() { _nationalView = "tribute"; _selectedKey = null; _page = 0; }
        /// <summary>
        /// A row is highlighted when its Key equals the current selection; a null Key also matches
        /// a null selection.
        /// </summary>
        private bool Selected(TradeDashboardRowVM r) { return r.Key == _selectedKey; }
        private static long ArrivalOrder(LedgerEntry e) { return e.Sequence; }
        /// <summary>
        /// Income and purchase lines are picked by exact Kind strings, so any other kind counts
        /// toward neither.
        /// </summary>
        private static bool IncomeLine(LedgerEntry e) { return e.Kind == "销售" || e.Kind == "本地供货" || e.Kind == "本地销售"; }
        private static long IncomeAmount(LedgerEntry e) { return e.Amount; }
        private static bool PurchaseLine(LedgerEntry e) { return e.Kind == "采购" || e.Kind == "工坊收货"; }
        private static long PurchaseAmount(LedgerEntry e) { return e.Amount; }
        /// <summary>
        /// A loss needs negative Profit and positive Amount, excludes one kind, and applies only to
        /// entries with no item or of one specific kind. For example, Profit -50 and Amount 200
        /// with no ItemId qualifies, and CurrentLossCost then adds its Cost.
        /// </summary>
        private static bool CurrentLoss(LedgerEntry e) { return e.Profit < 0L && e.Amount > 0L && e.Kind != "资金损失" && (string.IsNullOrEmpty(e.ItemId) || e.Kind == "运输口粮"); }
        private static long CurrentLossCost(LedgerEntry e) { return e.Cost; }
        /// <summary>
        /// Stored losses are two recorded loss kinds, and their totals use Cost rather than Amount.
        /// </summary>
        private static bool StoredLoss(LedgerEntry e) { return e.Kind == "资金损失" || e.Kind == "货物损失"; }
        private static long StoredLossCost(LedgerEntry e) { return e.Cost; }
        /// <summary>
        /// Matches only snapshots of the open depot for the quarter being viewed.
        /// </summary>
        private bool CurrentSnapshot(QuarterSnapshot s) { return s.DepotId == _depot.Id && s.Quarter == _quarter; }
        private static KindItemKey KindItem(LedgerEntry e) { return new KindItemKey(e.Kind, e.ItemId); }
        private static long Quantity(LedgerEntry e) { return e.Quantity; }
        private static long Amount(LedgerEntry e) { return e.Amount; }
        private static long ProfitValue(LedgerEntry e) { return e.Profit; }

        /// <summary>
        /// Toggle sends "trade" for a player-led trip and "pause" otherwise, then reports the
        /// status. Recall asks player-led trips to confirm with their contract text first, while
        /// automatic trips are recalled at once.
        /// </summary>
        private sealed class TripCommands{public Shipment Trip;public TradeDashboardVM Owner;public bool Served(string id){return TaskRewards.Served(Trip,id);}public void ToggleTrade(){Owner._b.DashboardTripAction(Trip,Trip.PlayerLed?"trade":"pause");Owner._flash="商队当前状态："+Trip.Status+"；暂停："+(Trip.Paused?"是":"否")+"。";} public void Recall(){if(Trip.PlayerLed)Owner.ConfirmCost("提前返城",Owner._b.TaskContractText(Trip)+"\n确认后放弃后续站点，请与商队返回出发城交接。",()=>{Owner._b.DashboardTripAction(Trip,"recall");Owner._flash="已下令返城，请到出发城交接。";});else{Owner._b.DashboardTripAction(Trip,"recall");Owner._flash="已召回，自动派遣已关闭；交货后留城。";}} public void Track(){Owner.Track(Trip);} public void ReturnHome(){Owner._b.DashboardTripAction(Trip,"recall");Owner._flash="已下令返城，请到出发城交接。";}}
        /// <summary>
        /// A party matches only when its id equals the trip's party and the party is active.
        /// </summary>
        private sealed class LogisticsCommands{public LogisticsTrip Trip;public TradeDashboardVM Owner;public bool MatchesOrder(NationalOrder o){return o.Id==Trip.OrderId;}public bool IsTripParty(MobileParty p){return p.StringId==Trip.PartyId && p.IsActive;}public void MarkTarget(){Campaign.Current.VisualTrackerManager.RegisterObject(Owner._b.Place(Trip.TargetTownId));Owner._flash="已标记临时商队目的地。";}}
        /// <summary>
        /// Clicking an entry's item or place fills the search box with its display name and resets
        /// paging to the first page.
        /// </summary>
        private sealed class LedgerSearch{public LedgerEntry Entry;public TradeDashboardVM Owner;public void SearchItem(){Owner.Search=Owner._b.ItemName(Entry.ItemId);Owner._page=0;}public void SearchPlace(){Owner.Search=Owner._b.PlaceName(Entry.LocationId);Owner._page=0;}}
        private sealed class CityAllocations{public TradeDashboardVM Owner;public Settlement City;
            /// <summary>
            /// Both predicates accept allocations for this city that are not cancelled.
            /// </summary>
            public bool IsOpenForCity(CityAllocation a) { return a.TownId == City.StringId && !a.Cancelled; }
            public bool IsOpenAllocation(CityAllocation a) { return a.TownId == City.StringId && !a.Cancelled; }
        }
        /// <summary>
        /// Only towns of the kingdom pass; other settlements of the same faction are excluded.
        /// </summary>
        private sealed class KingdomTowns{public Kingdom Kingdom;public TradeDashboardVM Owner;public bool IsKingdomTown(Settlement s){return s.IsTown && s.MapFaction==Kingdom;}}
        /// <summary>
        /// A tab switch resets page, selection, weight town, logistics order, national view and
        /// search, so no filter from the old tab carries over.
        /// </summary>
        private sealed class TabSwitch{public KingdomTowns Towns;public string Tab,Label;public void Execute(){Towns.Owner.ActiveTab=Tab;Towns.Owner._page=0;Towns.Owner._selectedKey=null;Towns.Owner._weightTown=null;Towns.Owner._logisticsOrderId=null;Towns.Owner._nationalView=null;Towns.Owner.Search="";Towns.Owner._flash="已切换至「"+Label+"」。";}}
    }

    /// <summary>
    /// A party counts as logistics when any open logistics trip, or any open shipment with a
    /// charter, uses its party id. Animal cargo is checked only on open logistics trips, and cargo
    /// ids that do not resolve to an item are ignored. A missing behavior instance or a null party
    /// gives false in both checks.
    /// </summary>
    internal static class ContractCargoProtection
    {
        // A party on an open contract must never lose fleet throughput to livestock slaughter or troop upgrades.
        internal static bool IsLogistics(PartyBase party) { TradeBehavior b=TradeBehavior.Instance; return b!=null && party!=null && party.MobileParty!=null && (b.State.Logistics.Any(t=>!t.Closed && t.PartyId==party.MobileParty.StringId)||b.State.Shipments.Any(t=>!t.Closed && t.PartyId==party.MobileParty.StringId && t.Charter!=null)); }
        internal static bool CarriesContractAnimals(MobileParty party) { TradeBehavior b=TradeBehavior.Instance; return b!=null && party!=null && b.State.Logistics.Any(t=>!t.Closed && t.PartyId==party.StringId && t.Cargo.Any(l=>{ItemObject item=b.Item(l.ItemId);return item!=null&&item.ItemCategory!=null&&item.ItemCategory.IsAnimal;})); }
    }
    /// <summary>
    /// In Harmony, a prefix that returns false skips the game method, and __0 is that method's
    /// first argument. Upgrades are skipped for contract parties and for parties whose fleet
    /// profile is marked Upgraded.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(TaleWorlds.CampaignSystem.CampaignBehaviors.PartyUpgraderCampaignBehavior), "UpgradeReadyTroops")]
    internal static class LogisticsContractUpgradePatch
    { private static bool Prefix(PartyBase __0) { return !ContractCargoProtection.IsLogistics(__0) && (TradeBehavior.Instance==null || __0==null || TradeBehavior.Instance.FleetProfile(__0.MobileParty)==null || !TradeBehavior.Instance.FleetProfile(__0.MobileParty).Upgraded); } }
    /// <summary>
    /// When the party carries contract animals, the prefix sets the result to false and skips the
    /// original method; otherwise the game's slaughter runs as usual.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(TaleWorlds.CampaignSystem.CampaignBehaviors.FoodConsumptionBehavior), "SlaughterLivestock")]
    internal static class LogisticsContractSlaughterPatch
    { private static bool Prefix(MobileParty __0, ref bool __result) { if (!ContractCargoProtection.CarriesContractAnimals(__0)) return true; __result=false; return false; } }
}
