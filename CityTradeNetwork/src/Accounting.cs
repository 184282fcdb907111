/*
 * Static helpers for ledger totals, outstanding shipment quantities, remaining need and cash moves
 * between two balances; only TransferCash changes state, through its ref arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace CityTradeNetwork
{
    public static class Accounting
    {
        public static long Realized(IEnumerable<LedgerEntry> entries)=>entries.Sum(e=>e.Profit);
        /// <summary>
        /// Counts open shipments at the depot: ActivityVersion 0 counts purchase targets, returning
        /// shipments count cargo, others take the larger of purchase targets and cargo with no
        /// DestinationId; sums run in long and are clamped to int.MaxValue.
        /// </summary>
        public static int Outstanding(IEnumerable<Shipment> trips,string depot,string item)=>(int)Math.Min(int.MaxValue,trips.Where(s=>!s.Closed&&s.DepotId==depot).Sum(s=>s.ActivityVersion==0?s.Purchases.Where(n=>n.ItemId==item).Sum(n=>(long)n.Target):(s.Returning?s.Cargo.Where(c=>c.ItemId==item).Sum(c=>(long)c.Quantity):Math.Max(s.Purchases.Where(n=>n.ItemId==item).Sum(n=>(long)n.Target),s.Cargo.Where(c=>c.ItemId==item&&string.IsNullOrEmpty(c.DestinationId)).Sum(c=>(long)c.Quantity)))));
        public static int RemainingNeed(int target,int inMarket,int inDepot,int reserved)=>Math.Max(0,target-inMarket-inDepot-reserved);
        public static void TransferCash(ref int from,ref int to,int amount)
        {
            // Negative or overdrawn amounts throw; the checked sum is computed before either
            // balance changes, so an overflow leaves both untouched.
            if(amount<0||from<amount)throw new InvalidOperationException("资金不足");checked
            {int moved=to+amount;from-=amount;to=moved;}
        }
    }
}
