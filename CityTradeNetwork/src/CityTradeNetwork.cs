/*
 * Converts a trade economy to a city-centred model and supplies the money, stock, routing and
 * reward arithmetic that model uses. CityModel.Migrate folds all depots of each town into one
 * depot per town. It works on a serialized copy of TradeState, re-points shipments, ledger rows
 * and snapshots to the new id, and writes the results back only after validation. Spend and
 * Receive move money while tracking how much of a cash total is the player's, and
 * Stock.PlayerShare carries the same split for goods. RecognizeStartup must run before
 * StartupTransfer, which tops a depot up toward its startup target without taking the treasury
 * below a floor. Settings.Normalize clamps the tuning values these methods read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace CityTradeNetwork
{
    /// <summary>City-centered model.</summary>
    public static class CityModel
    {
        /// <summary>
        /// Merges each city's old public/private books additively into one
        /// city depot. This migration affects only the one-time
        /// CityModel==0 → 1 transition.
        /// </summary>
        public static void Migrate(TradeState state)
        {
            // An already migrated state returns untouched, so a second call does nothing.
            if (state.CityModel >= 1) return;
            // Everything below edits a serialize/deserialize round trip of the state. The state's
            // lists are replaced only after copy.Validate() returns, so a throw here, including a
            // checked overflow, leaves them as they were.
            var copy = TradeState.Deserialize(TradeState.Serialize(state));
            // ToList materialises the groups, so removing absorbed depots from copy.Depots later
            // does not disturb this enumeration.
            var groups = copy.Depots.GroupBy(d => d.TownId).ToList();
            foreach (var group in groups)
            {
                var old = group.ToList();
                // The surviving depot is the town's first public depot, or its first depot if none
                // is public; every other depot in the town is folded into it and removed.
                var keep = old.FirstOrDefault(d => d.IsPublic) ?? old[0];
                var id = "city:" + keep.TownId;
                // A non-unified public depot always reports IsPurchased, so only private or
                // already unified depots can mark the city as purchased.
                var purchased = old.Any(d => (d.Unified || !d.IsPublic) && d.IsPurchased);
                int cashTotal = 0;
                int playerTotal = 0;
                foreach (var d in old)
                {
                    cashTotal = checked(cashTotal + d.Cash);
                    // A unified depot contributes its PlayerFunds, a private one all its Cash and
                    // a public one nothing. For example, public Cash 500 plus a purchased private
                    // depot with Cash 300 gives Cash 800, PlayerFunds 300 and Purchased true.
                    playerTotal = checked(playerTotal + (d.Unified ? d.PlayerFunds : d.IsPublic ? 0 : d.Cash));
                    // Goods in non-unified depots get their share from the depot kind (public 0,
                    // private 1); unified depots keep the shares they already carry.
                    if (!d.Unified)
                    {
                        foreach (var s in d.Stock)
                            s.PlayerShare = d.IsPublic ? 0 : 1;
                    }
                    // Shipments follow their depot to the city id. Shipments from non-unified
                    // depots get PlayerFunds and cargo shares by the same rule, with a private
                    // shipment's whole Cash counted as the player's.
                    foreach (var s in copy.Shipments.Where(s => s.DepotId == d.Id))
                    {
                        s.DepotId = id;
                        if (!d.Unified)
                        {
                            s.PlayerFunds = d.IsPublic ? 0 : s.Cash;
                            foreach (var st in s.Cargo)
                                st.PlayerShare = d.IsPublic ? 0 : 1;
                        }
                    }
                    // Ledger and snapshot rows only get the new id here; duplicate snapshots for
                    // one quarter are collapsed after the loop.
                    foreach (var e in copy.Ledger.Where(e => e.DepotId == d.Id)) e.DepotId = id;
                    foreach (var q in copy.Snapshots.Where(q => q.DepotId == d.Id)) q.DepotId = id;
                    if (!ReferenceEquals(d, keep))
                    {
                        // Stock goes through Inventory.Put. Caravan ids are unioned without
                        // duplicates, and fleet entries are skipped when keep already has that
                        // PartyId. Consignments, grants and floats are appended as they are.
                        foreach (var stock in d.Stock) Inventory.Put(keep.Stock, stock);
                        keep.Caravans = keep.Caravans.Concat(d.Caravans).Distinct().ToList();
                        keep.Consignments.AddRange(d.Consignments);
                        keep.Fleet.AddRange(d.Fleet.Where(f => keep.Fleet.All(k => k.PartyId != f.PartyId)));
                        keep.CapitalGrants.AddRange(d.CapitalGrants);
                        keep.ContractFloats.AddRange(d.ContractFloats);
                        keep.TotalTrips = checked(keep.TotalTrips + d.TotalTrips);
                        // A purchased private depot's route and operating settings replace the
                        // kept depot's; if several qualify, the last one in group order wins.
                        if (!d.IsPublic && d.IsPurchased)
                        {
                            keep.Route = d.Route.ToList();
                            keep.Policy = d.Policy;
                            keep.Mode = d.Mode;
                            keep.AutoDispatch = d.AutoDispatch;
                            keep.Enabled = d.Enabled;
                        }
                        // Only needs with this purpose move over, keeping the higher Target when
                        // keep already has the same item and purpose. All other needs of the
                        // absorbed depot are dropped with it.
                        foreach (var need in d.Needs.Where(n => n.Purpose == "玩家储备"))
                        {
                            var existing = keep.Needs.FirstOrDefault(n => n.ItemId == need.ItemId && n.Purpose == need.Purpose);
                            if (existing == null) keep.Needs.Add(need);
                            else existing.Target = Math.Max(existing.Target, need.Target);
                        }
                        // Removing here does not affect the loop, which walks the separate old
                        // list.
                        copy.Depots.Remove(d);
                    }
                }
                // Once the kept depot is unified and public, IsPurchased reads the Purchased flag
                // alone.
                keep.Id = id;
                keep.Cash = cashTotal;
                keep.PlayerFunds = playerTotal;
                keep.Unified = true;
                keep.IsPublic = true;
                keep.Purchased = purchased;
            }
            // After re-pointing, a city can hold several snapshots for one quarter. They collapse
            // to one per DepotId and Quarter, keeping the latest Hour and summing the amounts.
            copy.Snapshots = copy.Snapshots.GroupBy(s => new { s.DepotId, s.Quarter }).Select(g => new QuarterSnapshot
            {
                DepotId = g.Key.DepotId,
                Quarter = g.Key.Quarter,
                Hour = g.Max(s => s.Hour),
                Cash = g.Sum(s => s.Cash),
                Stock = g.Sum(s => s.Stock),
                TransitStock = g.Sum(s => s.TransitStock),
                TransitCash = g.Sum(s => s.TransitCash)
            }).ToList();
            // The flag is set on the copy before Validate, so validation sees the migrated model.
            copy.CityModel = 1;
            copy.Validate();
            // Only these four collections and the flag are written back to state.
            state.Depots = copy.Depots;
            state.Shipments = copy.Shipments;
            state.Ledger = copy.Ledger;
            state.Snapshots = copy.Snapshots;
            state.CityModel = 1;
        }
        /// <summary>
        /// Takes amount from cash and the player's proportional part of it from personal, and
        /// returns that part. Example: cash 1000, personal 250, amount 400 gives paid 100, leaving
        /// 600 and 150. The long product avoids overflow. Flooring keeps personal at or below cash
        /// afterwards, and cash 0 forces amount 0, so no division by zero happens.
        /// </summary>
        public static int Spend(ref int cash, ref int personal, int amount)
        {
            if (amount < 0 || amount > cash || personal < 0 || personal > cash) throw new InvalidOperationException("资金来源与支出不一致。");
            int paid = cash == 0 ? 0 : (int)((long)personal * amount / cash);
            cash -= amount;
            personal -= paid;
            return paid;
        }
        /// <summary>A proceeds transfer; share is the buyer player's valuation share.</summary>
        public static void Receive(ref int cash, ref int personal, int amount, double share)
        {
            if (amount < 0 || double.IsNaN(share) || share < 0 || share > 1)
                throw new InvalidOperationException("无效资金归属。");
            // Both sums are checked before either ref is written, so an overflow leaves both
            // values unchanged. The player part is floored: amount 300 at share 0.5 adds 150, and
            // a share of 1 adds all 300.
            int updatedCash = checked(cash + amount), updatedPersonal = checked(personal + (int)Math.Floor(amount * share));
            cash = updatedCash;
            // Capping at the new cash keeps the player's part from exceeding the total.
            personal = Math.Min(updatedCash, updatedPersonal);
        }

        /// <summary>
        /// Only entries with PlayerShare exactly 1 count; partly shared stock is not included.
        /// </summary>
        public static int PersonalUnits(List<Stock> stock, string item) => stock.Where(s => s.ItemId == item && s.PlayerShare == 1).Sum(s => s.Quantity);
        public static Stock TakePersonal(List<Stock> stock, string item, int quantity)
        {
            // The filtered list holds the same Stock objects as stock. After Inventory.Take,
            // RemoveAll drops entries left at zero quantity from the caller's list, and the
            // returned part is marked fully player-owned.
            var personal = stock.Where(s => s.ItemId == item && s.PlayerShare == 1).ToList();
            Stock part = Inventory.Take(personal, item, quantity);
            stock.RemoveAll(s => s.Quantity == 0);
            part.PlayerShare = 1;
            return part;
        }

        /// <summary>
        /// With the defaults this is max(2500, 1800 + 2000) = 3800; the checked sum throws instead
        /// of wrapping.
        /// </summary>
        public static int StartupTarget(Settings config) => Math.Max(config.CitySeed, checked(config.DispatchGold + config.AiOperatingGold));
        /// <summary>
        /// A non-positive configured floor disables the floor, and an empty treasury gets the
        /// configured value. Otherwise the floor is half the treasury, at least 2000 and at most
        /// the configured value. With configured 20000: treasury 10000 gives 5000, 3000 gives 2000
        /// and 100000 gives 20000.
        /// </summary>
        public static int TreasuryFloor(int configured, int treasury) => configured <= 0 ? 0 : treasury <= 0 ? configured : Math.Min(configured, Math.Max(2000, treasury / 2));
        /// <summary>
        /// Runs once per depot: capital the depot already had, up to the target, counts as startup
        /// money already granted. It also sets the flag that StartupTransfer requires.
        /// </summary>
        public static void RecognizeStartup(Depot depot, int target, long legacyPublicCapital)
        {
            if (depot.StartupRecognized) return;
            if (target < 0 || legacyPublicCapital < 0) throw new InvalidOperationException("初始运营资金来源无效。");
            depot.StartupGranted = (int)Math.Min(target, legacyPublicCapital);
            depot.StartupRecognized = true;
        }
        /// <summary>A public-books operating transfer. The minimum is a physical floor, never a recessive desired balance.</summary>
        public static int StartupTransfer(Depot depot, ref int treasury, int target, int minimumTreasury)
        {
            if (target < 0 || minimumTreasury < 0 || treasury < 0 || depot.Cash < 0 ||
                depot.StartupGranted < 0 || !depot.StartupRecognized)
                throw new InvalidOperationException("初始运营资金账目无效。");
            // The move is the smallest of the target still owed, the treasury above its floor and
            // the headroom below int.MaxValue in depot Cash, each at least 0 and computed in long.
            // Example: target 3800, granted 1000, treasury 25000, floor 20000 moves 2800.
            int move = (int)Math.Max(0L, Math.Min(Math.Max(0L, (long)target - depot.StartupGranted),
                Math.Min(Math.Max(0L, (long)treasury - minimumTreasury), int.MaxValue - depot.Cash)));
            treasury -= move;
            depot.Cash += move;
            // Growing StartupGranted by the move makes later calls move nothing once the target is
            // reached.
            depot.StartupGranted += move;
            return move;
        }
        /// <summary>
        /// Returns the first reason that blocks buying operating rights, or null when the purchase
        /// may proceed. Because checks run in this order, a purchased town reports that even when
        /// the player is absent. The last check rejects a cost that would push the treasury past
        /// int.MaxValue.
        /// </summary>
        public static string PurchaseReason(bool purchased, bool ownsTown, bool present, int gold, int cost, int treasury)
        {
            if (purchased) return "已经持有本城经营权。";
            if (!ownsTown) return "只能购买玩家家族所属城市的经营权；当前可接受本城交易任务。";
            if (!present) return "请亲自到达本城购买经营权。";
            if (gold < cost) return "钱包不足，购置费为 " + cost + " 第纳尔。";
            if (treasury > int.MaxValue - cost) return "城镇金库已满，请稍后购买。";
            return null;
        }

        public static List<string> PlanTowns(string home, IEnumerable<string> candidates, int maximum, Func<string, string, double> distance, Func<string, double> score)
        {
            // An infinite radius also makes the three-radius travel budget infinite.
            return PlanTowns(home, candidates, maximum, distance, score, double.PositiveInfinity);
        }
        /// <summary>Bounded nearest route: outbound, every stop, and return all stay inside the radius.</summary>
        public static List<string> PlanTowns(string home, IEnumerable<string> candidates, int maximum, Func<string, string, double> distance, Func<string, double> score, double radius)
        {
            return PlanTowns(home, candidates, maximum, distance, score, radius, null);
        }
        /// <summary>
        /// Greedy route within the radius and a total travel allowance of three
        /// radii. The optional opportunity function adds a distance-damped bonus
        /// for each leg.
        /// </summary>
        public static List<string> PlanTowns(string home, IEnumerable<string> candidates, int maximum, Func<string, string, double> distance, Func<string, double> score, double radius, Func<string, string, double> opportunity)
        {
            // A NaN or non-positive radius admits no stop.
            if (double.IsNaN(radius) || radius <= 0) return new List<string>();
            // A candidate must be non-empty, not home and listed once, with a finite positive
            // distance both ways within the radius. Finite rejects zero, so towns at distance 0
            // from home drop out.
            var remaining = candidates.Where(id => !string.IsNullOrEmpty(id) && id != home)
                .Distinct()
                .Where(id => Finite(distance(home, id)) && distance(home, id) <= radius
                    && Finite(distance(id, home)) && distance(id, home) <= radius)
                .ToList();
            var route = new List<string>();
            string current = home;
            double travelled = 0;
            // Whatever the caller passes, the stop count ends up between 3 and 8, the same range
            // Settings gives MaxStops.
            maximum = Math.Max(3, Math.Min(8, maximum));
            while (route.Count < maximum)
            {
                // The next stop must lie within the radius of the current town. Distance travelled
                // plus this leg plus the way home must fit in three radii; the return leg is
                // checked but never added to travelled.
                string best = remaining.Where(id => Finite(distance(current, id)) && distance(current, id) <= radius
                        && Finite(distance(id, home)) && travelled + distance(current, id) + distance(id, home) <= radius * 3)
                    .OrderByDescending(id => (route.Count == 0 ? score(id) : 1d / Math.Max(1, distance(current, id))) +
                        (opportunity == null ? 0 : Math.Max(0, opportunity(current, id)) / Math.Pow(Math.Max(1, distance(current, id)), 0.65)))
                    .ThenBy(id => id, StringComparer.Ordinal).FirstOrDefault();
                // The loop ends when no candidate fits, so a route may be shorter than maximum or
                // empty; home is never in the list.
                if (best == null) break;
                travelled += distance(current, best);
                route.Add(best); remaining.Remove(best); current = best;
            }
            return route;
        }
        private static bool Finite(double distance) => !double.IsNaN(distance) && !double.IsInfinity(distance) && distance > 0;
        public static int TaskReward(int towns, bool complete, bool cancelled, int publicCash, int wallet)
        {
            // A reward is paid only for a completed, uncancelled task with at least one town.
            if (!complete || cancelled || towns <= 0) return 0;
            // The reward is 100 per town capped at 800, then capped by public cash and the
            // wallet's room below int.MaxValue, and floored at 0. For example 5 towns give 500 and
            // 10 give 800, but with publicCash 300 the reward is 300.
            return (int)Math.Max(0, Math.Min(Math.Min(800L, towns * 100L), Math.Min(publicCash, int.MaxValue - wallet)));
        }
    }

    public sealed class Settings
    {
        /// <summary>Clamps every value. NaN and infinity return to safe defaults.</summary>
        public void Normalize()
        {
            // Integer fields go through Clamp and double fields through Ratio; the escort
            // tolerance has its own rule, and the bool switches are not touched.
            CitySeed = Clamp(CitySeed, 0, 10000);
            PrivateDepotPurchaseCost = Clamp(PrivateDepotPurchaseCost, 1000, 1000000);
            MinCityTreasury = Clamp(MinCityTreasury, 0, 1000000);
            MaxAiCaravansPerCity = Clamp(MaxAiCaravansPerCity, 0, 2);
            AiRecruitCost = Clamp(AiRecruitCost, 1000, 50000);
            AiOperatingGold = Clamp(AiOperatingGold, 1000, 20000);
            DispatchGold = Clamp(DispatchGold, 100, 20000); CargoUnits = Clamp(CargoUnits, 10, 250);
            TradeVolumeMultiplier = Clamp(TradeVolumeMultiplier, 1, 5);
            MarketReserve = Clamp(MarketReserve, 0, 500); InputTarget = Clamp(InputTarget, 0, 500);
            FoodTarget = Clamp(FoodTarget, 0, 1000);
            // The Ratio fallbacks (5 here, and 0.5, 2 and 0.9 below) equal the fields' defaults.
            ProsperityDemandPercent = Ratio(ProsperityDemandPercent, 0, 30, 5);
            AutoRouteRadius = Clamp(AutoRouteRadius, 40, 200);
            // The MaxStops range matches the clamp PlanTowns applies to its maximum.
            MaxStops = Clamp(MaxStops, 3, 8); WaitHours = Clamp(WaitHours, 1, 72); MaxLedgerEntries = Clamp(MaxLedgerEntries, 5000, 200000);
            ExportFraction = Ratio(ExportFraction, 0, 1, 0.5); MaxBuyValueRatio = Ratio(MaxBuyValueRatio, 0.5, 5, 2);
            MinSellCostRatio = Ratio(MinSellCostRatio, 0.1, 3, 0.9); CityConsumptionStrength = Clamp(CityConsumptionStrength, 0, 3);
            NationalEscortTolerancePercent = NationalEscortRules.NormalizeTolerance(NationalEscortTolerancePercent);
        }

        private static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
        /// <summary>
        /// NaN and infinity get the fallback; every other value is clamped into the range.
        /// </summary>
        private static double Ratio(double value, double min, double max, double fallback)
            => double.IsNaN(value) || double.IsInfinity(value) ? fallback : Math.Max(min, Math.Min(max, value));
        /// <summary>
        /// Every field is a bool, int or double, so the memberwise clone shares no state with the
        /// original.
        /// </summary>
        public Settings Copy() => (Settings)MemberwiseClone();
        public bool Enabled = true; public bool AiEconomyEnabled = true; public bool CollectWorkshopOutput = true;
        public bool PlayerNotifications = true;
        public int CitySeed = 2500; public int PrivateDepotPurchaseCost = 10000;
        public int MinCityTreasury = 20000;
        public int MaxAiCaravansPerCity = 1;
        public int DispatchGold = 1800; public int CargoUnits = 80; public int TradeVolumeMultiplier = 3;
        public int MarketReserve = 12; public int InputTarget = 35; public int FoodTarget = 80;
        public double ProsperityDemandPercent = 5;
        public int AutoRouteRadius = 120; public int MaxStops = 4; public int WaitHours = 12;
        public int MaxLedgerEntries = 60000;
        public double ExportFraction = 0.5; public double MaxBuyValueRatio = 2.0; public double MinSellCostRatio = 0.9;
        public int AiRecruitCost = 10000; public int AiOperatingGold = 2000;
        public bool CityConsumptionEnabled = true;
        public int CityConsumptionStrength = 2;
        public int NationalEscortTolerancePercent = 60;
        public bool CityConsumptionProsperity = true;
    }

    /// <summary>
    /// Holds a quantity of one item with its total cost Basis; PlayerShare says how much of the lot
    /// is the player's.
    /// </summary>
    public sealed class Stock
    {
        public string ItemId;
        public int Quantity;
        public long Basis;
        public string Source;
        public string DestinationId;
        /// <summary>Effective player valuation share, 0 through 1.</summary>
        public double PlayerShare;
        public Stock Take(int quantity)
        {
            if (quantity <= 0 || quantity > Quantity) throw new InvalidOperationException("库存不足");
            // Cost moves in proportion, truncated, and taking everything left moves the whole
            // remaining Basis. Quantity 3 with Basis 100: taking 1 moves 33 and leaves 67; taking
            // the other 2 moves all 67.
            var cost = quantity == Quantity ? Basis : Basis * quantity / Quantity;
            Quantity -= quantity; Basis -= cost;
            return new Stock { ItemId = ItemId, Quantity = quantity, Basis = cost, Source = Source, PlayerShare = PlayerShare, DestinationId = DestinationId };
        }
    }

    /// <summary>
    /// Migrate merges needs by ItemId and Purpose, keeping the larger Target.
    /// </summary>
    public sealed class Need
    {
        public string ItemId;
        public int Target;
        public string Purpose;
    }

    public sealed class Depot
    {
        public string Id;
        public string TownId;
        public bool IsPublic;
        /// <summary>
        /// Null counts as not purchased in both branches of IsPurchased.
        /// </summary>
        public bool? Purchased;
        [JsonIgnore]
        public bool IsPurchased => Unified ? Purchased == true : IsPublic || Purchased == true;
        [JsonIgnore]
        public bool CanOperate => Unified || IsPurchased;
        public bool Enabled = true;
        public bool AutoDispatch = true;
        public bool Unified;
        public List<CapitalGrant> CapitalGrants = new List<CapitalGrant>();
        public List<CapitalGrant> ContractFloats = new List<CapitalGrant>();
        public int Reserve = 12;
        public int DispatchThreshold = 12;
        public string Policy = "生产优先";
        public string Mode = "固定商路";
        public string Transport = "自动";
        public List<string> Route = new List<string>();
        public List<Stock> Stock = new List<Stock>();
        public List<Need> Needs = new List<Need>();
        public List<string> Caravans = new List<string>();
        public List<MountedCaravan> Fleet = new List<MountedCaravan>();
        public List<NationalConsignment> Consignments = new List<NationalConsignment>();
        /// <summary>
        /// The player's part of Cash; Migrate sets it from the depots it merges.
        /// </summary>
        public int PlayerFunds;
        public int Cash;
        /// <summary>
        /// RecognizeStartup sets both fields, and StartupTransfer requires the flag and raises
        /// StartupGranted.
        /// </summary>
        public bool StartupRecognized;
        public int StartupGranted;
        public bool? AutomaticRoute;
        public double LastDispatch;
        public int TotalTrips;
    }

    /// <summary>
    /// A caravan trip tied to a depot by DepotId; Migrate rewrites DepotId and, for non-unified
    /// origins, PlayerFunds and cargo shares.
    /// </summary>
    public sealed class Shipment
    {
        public string Id;
        public string DepotId;
        public string PartyId;
        public string LeaderId;
        public string LeaderName;
        public bool PlayerLed;
        public bool PlayerOwned;
        public List<string> Route = new List<string>();
        public List<string> Visited = new List<string>();
        public List<Stock> Cargo = new List<Stock>();
        public List<Need> Purchases = new List<Need>();
        public List<TaskStopReward> StopRewards = new List<TaskStopReward>();
        public List<PlayerStopPlan> PlayerStops = new List<PlayerStopPlan>();
        public string Status = "装货";
        public bool Paused;
        public bool Closed;
        public bool Returning;
        public bool OneShot;
        public bool NeedsDispatch;
        public int Cash;
        public int InitialCash;
        public int PrivateCash;
        public int CargoLimit;
        public string Transport = "自动";
        public int Stop;
        public double StartHour;
        public double LastArrival;
        public string ArrivalLocationId;
        public double ResupplyLastAttempt = -24;
        public string ResupplyTargetId;
        public string ResupplyArrivalId;
        public string ResupplyFailedId;
        public double ResupplyRetryAfter;
        public int ResupplyGoal;
        public bool SupplyPrepared;
        public double LastSeen;
        public string LastSeenAt;
        public int PlayerFunds;
        public string QuestId;
        public bool CityTask;
        public bool QuestCancelled;
        public int RewardVersion;
        public int CargoRewardPercent;
        public long RewardCargoValue;
        public long RewardLostValue;
        public long RewardTradedValue;
        public long RewardCarryover;
        public bool RewardSettled;
        public long RewardDue;
        public int RewardPaid;
        public TaskEscortContract TaskEscort;
        public CharterContract Charter;
        public CityEscortContract CityEscort;
        public int OperatingReserve;
        public int ActivityVersion;
        public double LastProgressHour;
        public double ProgressX;
        public double ProgressY;
        public int RecoveryAttempts;
    }

    /// <summary>
    /// After migration there is one row per depot and quarter. Cash is summed as int, while stock
    /// and transit values are long.
    /// </summary>
    public sealed class QuarterSnapshot
    {
        public int Quarter;
        public string DepotId;
        public double Hour;
        public int Cash;
        public long Stock;
        public long TransitStock;
        public long TransitCash;
    }

    /// <summary>
    /// Migrate changes only DepotId on these rows.
    /// </summary>
    public sealed class LedgerEntry
    {
        public long Sequence;
        public int Quarter;
        public int Year;
        public int Season;
        public double Hour;
        public string DepotId;
        public string ShipmentId;
        public string Leader;
        public string LocationId;
        public string ItemId;
        public string Kind;
        public int Quantity;
        public int UnitPrice;
        public long Amount;
        public long Cost;
        public long Profit;
        public string Note;
    }

}
