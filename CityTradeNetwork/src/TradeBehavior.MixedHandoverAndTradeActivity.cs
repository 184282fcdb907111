/*
 * Runs mixed-cargo national logistics trips and computes the stock, incoming and gap figures that
 * decide whether a trade route has work. LoadMixedPickup moves each manifest entry's reserved
 * units from the order's imported stock into the trip cargo and the party roster, then sends the
 * trip home. DeliverMixedPickup later settles each entry with the origin city, and holds the party
 * when payment or receipt checks fail. ReturnMixedSupply and LoseMixedLogistics unwind
 * reservations for trips that come back or are lost. All four adjust the city allocation counters
 * Dispatched, Ready and Lost, and the entry Released flag keeps an entry from being settled twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.Core;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
namespace CityTradeNetwork
{
    public sealed partial class TradeBehavior : CampaignBehaviorBase
    {
    private void LoadMixedPickup(LogisticsTrip t, MobileParty p)
    {
        // The manifest is copied because entries that load nothing are removed inside the loop.
        foreach (NationalCargoAllocation entry in
            t.Manifest.ToList())
        {
            NationalOrder order=State.NationalOrders.FirstOrDefault(o=>o.Id==entry.OrderId);
            CityAllocation allocation=order?.Recipients.FirstOrDefault(a=>a.TownId==t.OriginTownId);
            ItemObject item=Item(entry.ItemId);if (order==null||
                allocation==null||item==null) continue;
            int available=Inventory.Count(order.Imported,entry.ItemId);
            // Example: Reserved 30 with 18 in imported stock gives load 18 and shortage 12;
            // Dispatched drops by 12, Lost grows by 12 and the entry shrinks to 18.
            int load=Math.Min(entry.Reserved,available);
            int shortage=Math.Max(0,entry.Reserved-load);
            if (load<=0)
            {
                // With nothing to load, the whole reservation is taken out of Dispatched and
                // counted lost, and the entry leaves the manifest so delivery never sees it.
                allocation.Dispatched=Math.Max(0,allocation.Dispatched-entry.Reserved);
                allocation.Lost+=entry.Reserved;t.Manifest.Remove(entry);
                Log.Write("MIXED PICKUP SHORT "+t.Id+" order="+order.Id+" quantity="+entry.Reserved);
                continue;
            }
            if (shortage>0)
            {
                allocation.Dispatched=Math.Max(0,allocation.Dispatched-shortage);
                allocation.Lost+=shortage;
                Log.Write("MIXED PICKUP SHORT "+t.Id+" order="+order.Id+" quantity="+shortage);
            }
            Stock lot=Inventory.Take(order.Imported,entry.ItemId,load);
            lot.PlayerShare=0;lot.Source="混装提货 "+order.Id;
            Inventory.Put(t.Cargo,lot);
            p.ItemRoster.AddToCounts(item,load);
            // Reserved and Quantity are cut to the real load, so later release and loss steps only
            // count units that were carried.
            entry.Reserved=load;entry.Quantity=load;
            entry.Loaded=true;entry.LoadedQuantity=load;
        }
        t.Quantity=Inventory.Units(t.Cargo);
        // The trip turns for home even when nothing was loaded; the status text tells the two
        // cases apart.
        t.Loaded=t.Cargo.Any();t.Returning=true;t.Phase="返程";
        t.Status=t.Loaded?"混装提货已完成装货，返城逐单交付":"没有可提货物，返城";
        t.LastProgress=Hour;
    }
    private void DeliverMixedPickup(LogisticsTrip t,MobileParty p,NationalHouse h,Settlement home)
    {
        Depot depot=GetDepot(home,true);
        foreach (NationalCargoAllocation entry in
            t.Manifest.ToList())
        {
            // Entries settled on an earlier attempt are skipped, so a held trip can retry delivery
            // without paying twice.
            if (entry.Released) continue;
            NationalOrder order=State.NationalOrders.FirstOrDefault(o=>o.Id==entry.OrderId);
            CityAllocation city=order?.Recipients.FirstOrDefault(a=>a.TownId==t.OriginTownId);
            if (order==null||city==null||entry.LoadedQuantity<=0)
            {
                // Entries with no order, no city or nothing loaded give their reservation back to
                // Ready instead of counting it lost.
                if (city!=null&&!entry.Released)
                {
                    city.Dispatched=Math.Max(0,city.Dispatched-entry.Reserved);
                    city.Ready+=entry.Reserved;
                }
                entry.Released=true;continue;
            }
            ItemObject item=Item(entry.ItemId);
            int loaded=Inventory.Count(t.Cargo,entry.ItemId);
            // Cargo can hold fewer units than were loaded; example: LoadedQuantity 20 with 15 in
            // cargo delivers 15 and records 5 lost.
            int delivered=Math.Min(entry.LoadedQuantity,loaded);
            if (delivered>0)
            {
                // The product is taken in long so a large quantity times unit price cannot
                // overflow before it is compared with the city's reserved cash.
                if ((long)delivered*order.UnitPrice>city.ReservedCash)
                {
                    t.Status="城市付款预留不足，保留货物";
                    // Returning here leaves later entries untouched and the cargo aboard; entries
                    // already released stay settled.
                    p.SetMoveModeHold();return;
                }
                // Receipt checks run before any cargo is removed, so a failure holds the party
                // with all goods still on board.
                try { NationalRules.CheckCityReceipt(order,city,h,delivered); }
                catch (OverflowException) { t.Status="国库收款余额达到上限，保留货物待结算";p.SetMoveModeHold();return; }
                catch (InvalidOperationException ex) { t.Status="城市收货校验失败，保留货物："+ex.Message;p.SetMoveModeHold();return; }
                Stock lot=Inventory.Take(t.Cargo,entry.ItemId,delivered);
                p.ItemRoster.AddToCounts(item,-delivered);
                CompleteCityReceipt(order,city,depot,lot);
            }
            int lost=Math.Max(0,entry.LoadedQuantity-delivered);
            // Dispatched falls by the full loaded amount, since delivered units are settled by the
            // receipt and the rest are recorded as lost.
            city.Dispatched=Math.Max(0,city.Dispatched-entry.LoadedQuantity);
            city.Lost+=lost;entry.Released=true;entry.Handovered=true;
            if (lost>0) Log.Write("MIXED PICKUP LOSS "+t.Id+" order="+order.Id+" quantity="+lost);
        }
        t.Quantity=Inventory.Units(t.Cargo);
        // The trip is only finished once the cargo is empty; any units left over keep the party
        // holding.
        if (t.Cargo.Any()) { t.Status="混装交付未完成，保留货物";p.SetMoveModeHold();return; }
        FinishLogistics(t,p,home);
    }
    private void ReturnMixedSupply(LogisticsTrip t,MobileParty p,NationalHouse h,Settlement home)
    {
        // Supply cargo goes back into the national house stock before the per-entry reservations
        // are undone.
        UnloadLogistics(t,p,h.Stock);
        foreach (NationalCargoAllocation entry in t.Manifest)
        {
            NationalOrder order=State.NationalOrders.FirstOrDefault(o=>o.Id==entry.OrderId);
            CityAllocation city=order?.Supply.FirstOrDefault(a=>a.TownId==t.OriginTownId);
            // Entries already handed over at the house were released there.
            if (city!=null&&!entry.Released)
            {
                // The escrow is refunded for each supply allocation still holding an unreleased
                // entry, and the order is marked as recalled.
                city.Dispatched=Math.Max(0,city.Dispatched-entry.Reserved);
                NationalRules.RefundSupplyEscrow(order,city);
                order.Status="混装召回，货物已退回国库";
            }
        }
        FinishLogistics(t,p,home);
    }
    private void LoseMixedLogistics(LogisticsTrip t,string why)
    {
        // The Closed check makes loss handling run once per trip, even if several events report
        // it.
        if (t.Closed) return;
        // A null manifest is read as empty, so the trip is still closed.
        foreach (NationalCargoAllocation entry in t.Manifest??new List<NationalCargoAllocation>())
        {
            NationalOrder order=State.NationalOrders.FirstOrDefault(o=>o.Id==entry.OrderId);
            // Entries already handed over or released were settled then and are not lost again.
            if (order==null||entry.Released) continue;
            // Supply trips count the whole reservation as lost and refund the escrow; pickup trips
            // lose only what was loaded and return unloaded reservations to Ready.
            if (t.Task=="混装供货")
            {
                CityAllocation city=order.Supply.FirstOrDefault(a=>a.TownId==t.OriginTownId);
                if (city!=null)
                {
                    city.Dispatched=Math.Max(0,city.Dispatched-entry.Reserved);
                    city.Lost+=entry.Reserved;
                    NationalRules.RefundSupplyEscrow(order,city);
                }
            }
            else
            {
                CityAllocation city=order.Recipients.FirstOrDefault(a=>a.TownId==t.OriginTownId);
                if (city!=null)
                {
                    city.Dispatched=Math.Max(0,city.Dispatched-entry.Reserved);
                    if (entry.Loaded) city.Lost+=entry.LoadedQuantity;
                    else city.Ready+=entry.Reserved;
                }
            }
            order.Status="混装运输损失待处理："+why;
        }
        // Only the trip record is cleared here; the counts in the party's item roster are not
        // changed.
        t.Closed=true;t.Status=why;t.Cargo.Clear();t.Cash=0;
        Log.Write("MIXED LOGISTICS LOST "+t.Id+" "+why);
    }
    // Units still owed by active national supply contracts for this
    // city and item.
    private int NationalSupplyCommitments(Depot depot,string item) {
        // Each allocation's remainder is floored at zero before summing in long, then clamped to
        // int; example: Quantity 100, Collected 30, Dispatched 20, Lost 5 owes 45.
        return (int)Math.Min(int.MaxValue,State.NationalOrders.Where(o=>o.Approved&&!o.Closed&&!o.Recalled&&
            o.ItemId==item).SelectMany(o=>o.Supply).Where(a=>a.TownId==depot.TownId&&!a.Cancelled).
            Sum(a=>Math.Max(0L,(long)a.Quantity-a.Collected-a.Dispatched-a.Lost)));
    }
    internal int ExportableUnits(Depot depot,string id) {
        // Unknown towns and non-trade items have nothing to export.
        ItemObject i=Item(id);Settlement s=Place(depot.TownId);
        if(!IsTradeItem(i)||s==null) return 0;
        // The largest target among this item's needs is used, or 0 when the depot has no need for
        // it.
        int target=depot.Needs.Where(n=>n.ItemId==id).Select(n=>n.Target).DefaultIfEmpty(0).Max();
        bool protect=depot.Needs.Any(n=>n.ItemId==id&&n.Purpose=="玩家储备");
        // When the item is held as a player reserve, the town's market
        // roster is not counted as source stock.
        int sourceStock=protect?0:s.ItemRoster.GetItemNumber(i);
        return TradeActivityRules.Exportable(Inventory.Count(depot.Stock,id),
            sourceStock,target,NationalSupplyCommitments(depot,id));
    }
    /// <summary>
    /// The except shipment is left out so a shipment being planned does not count its own cargo as
    /// already incoming.
    /// </summary>
    private int IncomingActivityUnits(string town,string item,Shipment except=null)
    {
        // Relay cargo lots bound for this town on open outbound shipments; a returning shipment
        // no longer delivers them.
        return (int)Math.Min(int.MaxValue,State.Shipments.Where(s=>!s.Closed&&!s.Returning&&s!=except)
            .SelectMany(s=>s.Cargo).Where(c=>c.DestinationId==town&&c.ItemId==item).Sum(c=>(long)c.Quantity));
    }
    // Outstanding shipments are keyed by the depot ID, national and
    // activity deliveries by the town ID.
    internal int CityIncomingUnits(Depot depot,string item){
        // The three sources are added in long and clamped, so large totals saturate at
        // int.MaxValue instead of wrapping.
        return (int)Math.Min(int.MaxValue,Accounting.Outstanding(State.Shipments,depot.Id,item)+
            (long)IncomingNationalUnits(depot.TownId,item)+
            IncomingActivityUnits(depot.TownId,item));
    }
    // Remaining procurement gap of an operating depot town, excluding
    // player reserve needs. Incoming units are summed in long arithmetic.
    private int DestinationGap(Settlement town,ItemObject item,Shipment except=null){
        // Gaps exist only in towns that have an operating, enabled depot and a need for the item
        // that is not a player reserve.
        if(town==null||!town.IsTown||!IsTradeItem(item))return 0;
        Depot depot=State.Depots.FirstOrDefault(d=>d.TownId==town.StringId&&d.CanOperate&&d.Enabled);
        if(depot==null)return 0;
        // Only the first matching need is used, even when several non-reserve needs name the item.
        Need need=depot.Needs.FirstOrDefault(n=>n.ItemId==item.StringId&&n.Purpose!="玩家储备");
        if(need==null)return 0;
        // The except shipment is left out of both the outstanding shipments and the relay cargo,
        // so replanning it does not shrink its own gap.
        long incoming=(long)IncomingNationalUnits(town.StringId,item.StringId)+
            Accounting.Outstanding(State.Shipments.Where(s=>s!=except),depot.Id,item.StringId)+
            IncomingActivityUnits(town.StringId,item.StringId,except);
        return TradeActivityRules.Gap(need.Target,town.ItemRoster.GetItemNumber(item),
            Inventory.Count(depot.Stock,item.StringId),(int)Math.Min(int.MaxValue,incoming));
    }
    /// <summary>
    /// The kept reserve is the larger of Config.MarketReserve and a third of the biggest
    /// non-reserve target, plus national supply commitments; example: reserve 10, target 45,
    /// commitments 5 keeps 20, so a roster of 32 has surplus 12. Towns without a depot keep only
    /// Config.MarketReserve.
    /// </summary>
    private int SourceMarketSurplus(Settlement town,ItemObject item){if(!IsTradeItem(item))return 0;int reserve=Config.MarketReserve;Depot depot=State.Depots.FirstOrDefault(d=>d.TownId==town.StringId);if(depot!=null)reserve=(int)Math.Min(int.MaxValue,Math.Max(reserve,(int)Math.Ceiling(depot.Needs.Where(n=>n.ItemId==item.StringId&&n.Purpose!="玩家储备").Select(n=>n.Target).DefaultIfEmpty(0).Max()/3.0))+(long)NationalSupplyCommitments(depot,item.StringId));return Math.Max(0,town.ItemRoster.GetItemNumber(item)-reserve);}
    // Reachability is not enough: a route only has work if an export
    // sale, a procurement purchase or a complementary trade can be made.
    private bool HasExecutableWork(Depot depot,MobileParty party,List<string> route)
    {
        // Route entries that are unknown, not towns or not allowed for this party are dropped
        // before any check.
        List<Settlement> towns=route.Select(Place).Where(s=>s!=null&&s.IsTown&&
            IsAllowed(s,party,Place(depot.TownId))).ToList();
        if(towns.Count==0)return false;
        foreach(Stock lot in depot.Stock){
            ItemObject item=Item(lot.ItemId);if(item==null)continue;
            if(ExportableUnits(depot,lot.ItemId)==0)continue;
            // An export counts only if the town has a gap, can pay, and pays at least 12% over the
            // lot's average cost; example: basis 1000 over 10 units needs a price of 112 or more.
            if(towns.Any(s=>DestinationGap(s,item)>0&&
                s.Town.Gold>=Price(s,item,party,false)&&
                Price(s,item,party,false)>=(double)lot.Basis/Math.Max(1,lot.Quantity)*1.12))return true;
        }
        // The operating reserve is planned for the leg from the depot town to the first route
        // town, and what is left of the capped cash is floored at zero.
        int budget=Math.Max(0,Math.Min(depot.Cash,PlayerTaskRules.DispatchBudget(Config,false))-
            PlannedOperatingReserve(party,Place(depot.TownId),towns[0]));
        if (budget==0)return false;
        foreach(Need need in OrderNeeds(depot)){
            ItemObject item=Item(need.ItemId);if(item==null)continue;
            // A purchase counts only if the town has surplus, the price fits the budget and the
            // value ratio cap, and the party can carry at least one unit's weight.
            if(towns.Any(s=>SourceMarketSurplus(s,item)>0&&Price(s,item,party,true)<=budget&&
                Price(s,item,party,true)<=item.Value*Config.MaxBuyValueRatio&&
                party.InventoryCapacity-CargoWeight(party)>=item.Weight))return true;
        }
        // Only neighbouring towns in route order are scored as complementary pairs.
        for(int i=0;i+1<towns.Count;i++)
            if(ComplementaryScore(towns[i],towns[i+1])>0)return true;
        return false;
    }
    // Profit score for carrying source surplus to a destination gap,
    // at most 40 units per item.
    private double ComplementaryScore(Settlement from,Settlement to)
    {
        if(from==null||to==null||!to.IsTown)return 0;
        // The price scan is cached for six hours.
        Tuple<Settlement,Settlement> key=Tuple.Create(from,to);
        double cached;
        if(_activityScores.TryGet(key,Hour,6,out cached))return cached;
        double distance=RouteDistance(from,to);
        // At most 48 distinct trade goods are scanned: items without modifiers whose stock is
        // above the market reserve.
        double value=from.ItemRoster.Where(r=>r.Amount>Config.MarketReserve&&r.EquipmentElement.Item!=null&&
                r.EquipmentElement.ItemModifier==null).Select(r=>r.EquipmentElement.Item).Distinct().
            Where(i=>IsTradeItem(i)&&i.IsTradeGood).Take(48).Select(item=>{
                int fromPrice=Price(from,item,null,true),toPrice=Price(to,item,null,false);
                // The destination gap is 0 unless the target town has an operating depot with a
                // matching need, so such pairs score nothing.
                int amount=Math.Min(SourceMarketSurplus(from,item),DestinationGap(to,item));
                if(amount<=0||!TradeActivityRules.Profitable(fromPrice,toPrice,distance))return 0d;
                // Example: amount 60, buy price 50, sell price 80 scores 40 × 30 / 50 = 24.
                return Math.Min(amount,40)*(toPrice-fromPrice)/(double)Math.Max(1,fromPrice);
            }).Sum();
        _activityScores.Put(key,value,Hour);return value;
    }
    }
}
