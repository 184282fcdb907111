using System.Linq;
using TaleWorlds.CampaignSystem;

namespace CityTradeNetwork
{
    /// <summary>
    /// Ids are blank-checked, trimmed and matched against the prefix case-insensitively. Retiring
    /// sets an unfinished line's Target to Done, so finished quantities stay and nothing more is
    /// sought.
    /// </summary>
    public static class TradeItemRules
    {
        public static bool AllowedId(string id) { return !string.IsNullOrWhiteSpace(id) && !id.Trim().StartsWith("af_generated_reward_", System.StringComparison.OrdinalIgnoreCase); }
        // Actual caravans are loaded before a player reaches the departure page, so every unfinished
        // active, assigned or reserve target must be corrected when the public route stops carrying an
        // item. Cargo already sold/delivered to a player stop is preserved; it is not a live target.
        public static void RetireExcludedTargets(Shipment trip, System.Func<string,bool> allowed)
        { if(trip==null || trip.Closed)return; trip.Purchases.RemoveAll(n=>!allowed(n.ItemId)); foreach(PlayerStopPlan p in trip.PlayerStops.Where(x=>!x.Completed)) foreach(PlayerStopLine l in p.Deliveries.Concat(p.Purchases).Where(x=>!allowed(x.ItemId))) l.Target=l.Done; }
    }
}
