using System;
using System.Linq;

namespace CityTradeNetwork
{
    /// <summary>
    /// Route-progress rules for a Shipment; several of them normalise and so mutate the trip's Stop
    /// and Returning.
    /// </summary>
    public static class TradeCycle
    {
        // City coordinates are truncated to whole map units by the game. A gate can legitimately
        // be a little more than one map unit from its town node, so strict distance equality drops
        // arrivals and breaks departure from the gate network. Keep the tolerance generous enough
        // to recognise the real node, but still require the caravan to physically be near it.
        public const double VillageGateTolerance = 1.5;
        // Treat a nearby village as the trading stop only when the caravan itself has arrived and
        // no settlement has captured it. Merely touching a village latches onto the village only
        // while its travel destination is the village itself; continuing elsewhere must not trade
        // first and make the village look like completed work.
        public static string TradingStop(Shipment trip, string homeId, string currentSettlementId, bool arrivalIsVillage, bool sameNavigationLayer, double gateDistance)
        {
            // A settlement the caravan is inside always wins; the village-gate check only applies
            // outside any settlement.
            if (!string.IsNullOrEmpty(currentSettlementId)) return currentSettlementId;
            // The negated comparisons also reject NaN; a distance of 1.5 passes and 1.51 is
            // refused.
            if (trip.Closed || trip.PlayerLed || trip.Paused || trip.Returning || !arrivalIsVillage || !sameNavigationLayer || !(gateDistance >= 0) || !(gateDistance <= VillageGateTolerance) || string.IsNullOrEmpty(trip.ArrivalLocationId)) return null;
            if (NextStop(trip, homeId) != trip.ArrivalLocationId) return null; // arrived village but is NOT our intended stop
            if (trip.Returning || trip.Visited.Contains(trip.ArrivalLocationId)) return null;
            return trip.ArrivalLocationId;
        }
        /// <summary>
        /// A repeated arrival at the same location returns false and keeps LastArrival, so the wait
        /// timer is not restarted.
        /// </summary>
        public static bool Arrive(Shipment trip, string locationId, double hour) { if (trip.ArrivalLocationId == locationId) return false; trip.ArrivalLocationId = locationId; trip.LastArrival = hour; return true; }
        /// <summary>
        /// True only when the location is the current stop and every later entry is empty, home,
        /// this same place or already visited; e.g. route [A, B] with B visited makes A final.
        /// </summary>
        public static bool IsFinalStop(Shipment trip, string locationId, string homeId) { if (locationId == homeId || trip.Returning || trip.Closed) return false; NormalizeProgress(trip, homeId); if (trip.Returning || trip.Route[trip.Stop] != locationId) return false; for (int i = trip.Stop + 1; i < trip.Route.Count; i++) { if (string.IsNullOrEmpty(trip.Route[i]) || trip.Route[i] == homeId || trip.Route[i] == locationId || trip.Visited.Contains(trip.Route[i])) continue; return false; } return true; }
        /// <summary>
        /// Elapsed time is clamped at 0; with waitHours 6, arriving at hour 10 and asking at hour
        /// 15 gives 5 &lt; 6, so the caravan keeps waiting.
        /// </summary>
        public static bool ShouldWait(Shipment trip, string locationId, string homeId, double hour, int waitHours, bool traded, bool unfinishedCargo) { return !trip.PlayerLed && !trip.Closed && !trip.Returning && !traded && unfinishedCargo && !IsFinalStop(trip, locationId, homeId) && Math.Max(0, hour - trip.LastArrival) < waitHours; }
        /// <summary>
        /// Clamps Stop into 0..Count and then skips empty, home and visited entries; an empty route
        /// sets Returning at once.
        /// </summary>
        public static void NormalizeProgress(Shipment trip, string homeId) { trip.Stop = Math.Max(0, Math.Min(trip.Stop, trip.Route.Count)); while (trip.Stop < trip.Route.Count && (string.IsNullOrEmpty(trip.Route[trip.Stop]) || trip.Route[trip.Stop] == homeId || trip.Visited.Contains(trip.Route[trip.Stop]))) trip.Stop++; if (trip.Stop >= trip.Route.Count) trip.Returning = true; }
        // A duplicate arrival event must never advance the route twice.
        public static void Advance(Shipment trip, string locationId, string homeId) { if (trip.Closed) return; if (trip.Stop >= 0 && trip.Stop < trip.Route.Count && trip.Route[trip.Stop] == locationId) trip.Stop++; NormalizeProgress(trip, homeId); }
        /// <summary>
        /// After normalising, Stop is either in range or Returning is set, so the index cannot
        /// overrun.
        /// </summary>
        public static string NextStop(Shipment trip, string homeId) { NormalizeProgress(trip, homeId); return trip.Returning ? homeId : trip.Route[trip.Stop]; }
        /// <summary>
        /// &amp;&amp; binds tighter than ||: a public depot needs either unified and purchased, or
        /// the AI economy enabled. Private depots allow 2 automatic trips, and the "临时订单" mode
        /// never auto-dispatches.
        /// </summary>
        public static bool CanAutoDispatch(Depot depot, Settings config, int activeAutomaticTrips) { return config.Enabled && depot.CanOperate && depot.Enabled && depot.AutoDispatch && depot.Mode != "临时订单" && (!depot.IsPublic || depot.Unified && depot.IsPurchased || config.AiEconomyEnabled) && activeAutomaticTrips < (depot.IsPublic ? config.MaxAiCaravansPerCity : 2); }
        /// <summary>
        /// Only closed automatic trips that are not one-shot can be repeated, and only under the
        /// same dispatch limits.
        /// </summary>
        public static bool CanRepeat(Shipment trip, Depot depot, Settings config, int activeAutomaticTrips) { return trip.Closed && !trip.PlayerLed && !trip.OneShot && CanAutoDispatch(depot, config, activeAutomaticTrips); }
    }
}
