/*
 * Keeps the trade behaviour informed of changes to the player's troop roster, and holds the pure
 * rules for trip supplies, cash reserves, ship funding and capital top-ups. Three Harmony
 * postfixes react only when the main party's member roster changes, and call the behaviour's
 * task-guard check through PatchSafe.Run. The static rule classes take plain numbers and callbacks
 * and keep no state. The capital rules rate-limit themselves from a caller-supplied history of
 * past grants.
 */
#nullable disable
namespace CityTradeNetwork
{
    /// <summary>
    /// This postfix and the two after it share one body: each runs only when a behaviour instance
    /// exists and the roster changed is the main party's member roster.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(TaleWorlds.CampaignSystem.Roster.TroopRoster),"AddToCountsAtIndex")]
    internal static class TaskEscortRosterPatch
    {
        private static void Postfix(TaleWorlds.CampaignSystem.Roster.TroopRoster __instance)
        {var b=TradeBehavior.Instance;if(b!=null&&TaleWorlds.CampaignSystem.Party.MobileParty.MainParty!=null&&__instance==TaleWorlds.CampaignSystem.Party.MobileParty.MainParty.MemberRoster){PatchSafe.Run("task-guard-roster",()=>b.ObserveTaskGuards());}}
    }
    [HarmonyLib.HarmonyPatch(typeof(TaleWorlds.CampaignSystem.Roster.TroopRoster),"SetElementNumber")]
    internal static class TaskEscortSetRosterPatch
    {
        private static void Postfix(TaleWorlds.CampaignSystem.Roster.TroopRoster __instance)
        {var b=TradeBehavior.Instance;if(b!=null&&TaleWorlds.CampaignSystem.Party.MobileParty.MainParty!=null&&__instance==TaleWorlds.CampaignSystem.Party.MobileParty.MainParty.MemberRoster){PatchSafe.Run("task-guard-roster",()=>b.ObserveTaskGuards());}}
    }
    [HarmonyLib.HarmonyPatch(typeof(TaleWorlds.CampaignSystem.Roster.TroopRoster),"Clear")]
    internal static class TaskEscortClearRosterPatch
    {
        private static void Postfix(TaleWorlds.CampaignSystem.Roster.TroopRoster __instance)
        {var b=TradeBehavior.Instance;if(b!=null&&TaleWorlds.CampaignSystem.Party.MobileParty.MainParty!=null&&__instance==TaleWorlds.CampaignSystem.Party.MobileParty.MainParty.MemberRoster){PatchSafe.Run("task-guard-roster",()=>b.ObserveTaskGuards());}}
    }
    public static class TravelSupplyRules
    {
        /// <summary>
        /// Walks the route from start, skipping empty or repeated stops, and stops after the third
        /// town. Days are ceil(total / (speed*24)) + towns + 2, clamped to 5..60. For example, 480
        /// distance at speed 4 with two towns gives 5+2+2=9. Any invalid leg distance returns 10.
        /// </summary>
        public static int WindowDays(System.Collections.Generic.IList<string> route,int start,bool returning,string origin,string home,double speed,
                System.Func<string,bool> isTown,System.Func<string,string,double> distance)
        {
            double total=0; int towns=0; string from=origin;
            // When returning, i starts at route.Count and the condition fails at once, so only the
            // leg from origin to home is counted.
            for(int i=returning?route.Count:System.Math.Max(0,start);!returning&&i<route.Count;i++)
            {string to=route[i]; if(string.IsNullOrEmpty(to)||to==from)continue; double d=distance(from,to); if(double.IsNaN(d)||double.IsInfinity(d)||d<0)return 10; total+=d; from=to; if(isTown(to)&&++towns>=3)break;}
            // The leg home is added only when fewer than three towns were reached.
            if(towns<3&&from!=home){double d=distance(from,home);if(double.IsNaN(d)||double.IsInfinity(d)||d<0)return 10;total+=d;}
            double raw=total/(System.Math.Max(1d,speed)*24);
            if(double.IsNaN(raw)||double.IsInfinity(raw))return 10;
            return (int)System.Math.Max(5,System.Math.Min(60,System.Math.Ceiling(raw)+towns+2));
        }
        public static bool NeedsResupply(int available,int threshold){return available<threshold;}
        /// <summary>
        /// The refill counts as done once after reaches the larger of the goal and the two-day
        /// amount.
        /// </summary>
        public static bool RefillComplete(int before,int after,int goal,int twoDays){return after>=System.Math.Max(goal,twoDays);}
        /// <summary>
        /// Polls with no target, when the hour is earlier than the last attempt, or once the
        /// interval (at least 0.1) has passed.
        /// </summary>
        public static bool ShouldPollDiversion(bool hasTarget,double hour,double lastAttempt,double interval)
        {return !hasTarget||hour<lastAttempt||hour-lastAttempt>=System.Math.Max(0.1,interval);}
        public static int Days(double distance,double speed)
        {
            if(double.IsNaN(distance)||double.IsInfinity(distance)||distance<0||double.IsNaN(speed)||double.IsInfinity(speed)||speed<=0)return 7;
            // Travel days are ceil(distance/speed/24), capped at 29, plus one, with a floor of 2.
            // Distance 100 at speed 5 gives 0.83, ceil 1, so 2 days. Invalid input gives 7.
            return System.Math.Max(2,System.Math.Min(30,(int)System.Math.Min(29,System.Math.Ceiling(distance/System.Math.Max(1,speed)/24))+1));
        }
        public static int Food(double daily,int days)
        {
            if(double.IsNaN(daily)||double.IsInfinity(daily)||days<0)throw new System.InvalidOperationException("补给估算无效。");
            // Negative daily need counts as zero.
            return (int)System.Math.Min(int.MaxValue,System.Math.Ceiling(System.Math.Max(0,daily)*days));
        }
        public static int Reserve(int wages,int days,int wanted,int available,int price)
        {return (int)System.Math.Min(int.MaxValue,(long)System.Math.Max(0,wages)*System.Math.Max(1,days)+(long)System.Math.Max(0,wanted-available)*System.Math.Max(1,price));}
        public static bool ShipFunding(long cost,int tripCash,int depotCash,int reserve,int portGold,
            out int fromTrip,out int fromDepot)
        {
            fromTrip=fromDepot=0;
            if(cost<=0||cost>int.MaxValue||tripCash<0||depotCash<0||reserve<0||portGold+cost>int.MaxValue)return false;
            // Only cash above the reserve is usable in each pool, and the trip pool pays first.
            // Cost 500 with pools 400 and 600 and reserve 100 takes 300 from the trip and 200 from
            // the depot.
            long trip=System.Math.Max(0,(long)tripCash-reserve),depot=System.Math.Max(0,(long)depotCash-reserve);
            if(trip+depot<cost)return false;
            fromTrip=(int)System.Math.Min(trip,cost);
            fromDepot=(int)cost-fromTrip;
            return true;
        }
    }
    /// <summary>
    /// Day and amount of one capital grant, read by the windowed sums below.
    /// </summary>
    public sealed class CapitalGrant
    {public int Day,Amount;}
    public static class WorkingCapitalRules
    {
        public static int Suggest(int dispatch,long weeklyCosts)
        {return (int)System.Math.Min(100000,System.Math.Max(dispatch,System.Math.Max(0,weeklyCosts)*2/7));}
        public static int ContractFloat(long publicCash,int target,long treasury,int floor,int day,
            System.Collections.Generic.IEnumerable<CapitalGrant> history)
        {
            if(publicCash<0||target<=0||treasury<0||floor<0||day<0||history==null)return 0;
            long shortfall=target-publicCash;if(shortfall<=0)return 0;
            long recent=System.Linq.Enumerable.Sum(System.Linq.Enumerable.Where(
                history,g=>g.Day>day-3&&g.Day<=day),g=>(long)g.Amount);
            // Any net positive grant within the last three days blocks a new float.
            if(recent>0)return 0;
            long week=System.Linq.Enumerable.Sum(System.Linq.Enumerable.Where(
                history,g=>g.Day>day-7&&g.Day<=day),g=>(long)g.Amount);
            long room=System.Math.Max(0,target*2L-week);
            long limit=System.Math.Min(treasury-floor,int.MaxValue-publicCash);
            // The float is limited by the shortfall, by twice the target less this week's grants,
            // and by the treasury above the floor. For example, target 1000, cash 200 and treasury
            // 5000 over a floor of 1000 give 800.
            return(int)System.Math.Max(0,System.Math.Min(shortfall,System.Math.Min(room,limit)));
        }
        public static int Grant(int cash,long assets,int treasury,int floor,int target,int day,int seed,long ordinaryProfit,
            long ordinarySales,System.Collections.Generic.IEnumerable<CapitalGrant> history)
        {
            if(cash<0||assets<0||target<0||day<0||history==null)return 0;
            // Refuses when the loss exceeds the larger of 500 and a tenth of sales. Sales of 8000
            // allow 800, so a profit of -900 gets nothing.
            long lossAllowance=System.Math.Max(500,System.Math.Max(0,ordinarySales)/10);
            if(ordinaryProfit<-lossAllowance)return 0;
            long budget=System.Math.Min(2500,System.Math.Max(0,seed));
            long recent=System.Linq.Enumerable.Sum(System.Linq.Enumerable.Where(history,g=>g.Day>=day-6&&g.Day<=day),g=>(long)g.Amount);
            long today=System.Linq.Enumerable.Sum(System.Linq.Enumerable.Where(history,g=>g.Day==day),g=>(long)g.Amount);
            // Takes the smallest of: the budget less today's grants, three budgets less the
            // seven-day total, the treasury above the floor, and target less cash and assets. Seed
            // 1000 with 2500 granted this week, and target 5000 against cash 1000 plus assets
            // 3500, gives 500.
            return(int)System.Math.Max(0,System.Math.Min(
                System.Math.Min(budget-today,budget*3-recent),
                System.Math.Min(System.Math.Max(0,(long)treasury-floor),
                System.Math.Min(int.MaxValue-cash,(long)target-cash-assets))));
        }
    }
    public enum TradeStopResult{Continue,Waiting,Closed}
}
