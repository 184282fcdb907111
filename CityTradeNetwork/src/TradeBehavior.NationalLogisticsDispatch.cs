/*
 * Moves goods for approved national trade orders with temporary caravan parties.
 * DispatchNationalLogistics walks the open orders, recalling or closing them and calling
 * DispatchNational for the cross-border leg. DispatchSupply gathers a seller city's share, and
 * DispatchPickup distributes imported goods to buyer cities. CreateLogisticsParty and NewLogistics
 * build a garrison-staffed party, register it in _parties and add a LogisticsTrip to
 * State.Logistics. LoadLogistics, UnloadLogistics and DispatchSupply keep each trip's Cargo lots
 * and the party's ItemRoster changing by the same quantities.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;

namespace CityTradeNetwork
{
public sealed partial class TradeBehavior : CampaignBehaviorBase
{
    /// <summary>
    /// Checks the origin, the house's 4000 cash and the leader in that order, and returns null with
    /// the first failing reason set. On success it charges the house 4000 and returns a
    /// quest-locked party of exactly 150 (national) or 50 men with bought rations.
    /// </summary>
    MobileParty CreateLogisticsParty(NationalHouse h, Settlement at, bool national, Hero leader, out string reason, IDictionary<string, int> reservedFood = null)
    {
        reason = null;
        if (at == null || at.Town == null || at.IsUnderSiege || at.MapFaction != Nation(h.KingdomId)) reason = "出发城无效或遭围攻";
        else if (h.Cash < 4000) reason = "国家商行缺少4000运输运营预留";
        else if (national && leader == null) reason = "需指派在驻地空闲的统治家族成员或同伴";
        if (reason != null) return null;
        // A national party belongs to the kingdom leader. A local one belongs to the first living,
        // free merchant notable, or else to any living, free notable.
        Hero owner = national ? Nation(h.KingdomId).Leader : at.Notables.FirstOrDefault(n => n.IsAlive && !n.IsPrisoner && n.IsMerchant) ?? at.Notables.FirstOrDefault(n => n.IsAlive && !n.IsPrisoner);
        // Takes the culture's first caravan template with no ship hulls, so the party travels by
        // land.
        PartyTemplateObject template = at.Culture.CaravanPartyTemplates.FirstOrDefault(t => t.ShipHulls.Count == 0);
        if (owner == null || template == null)
        {
            reason = "没有可用管事或商队模板";
            return null;
        }
        // Once the owner is found the leader is never null, so troopTarget is always people minus
        // one: 149 or 49.
        if (leader == null) leader = owner;
        int people = national ? 150 : 50;
        int troopTarget = Math.Max(0, people - (leader == null ? 0 : 1));
        MobileParty garrison = at.Town.GarrisonParty;
        // Only healthy non-hero garrison troops count, and 50 must stay behind. A national party
        // needs at least 199, a local one at least 99.
        if (garrison == null || garrison.MemberRoster.GetTroopRoster().Where(r => !r.Character.IsHero).Sum(r => r.Number - r.WoundedNumber) < troopTarget + 50)
        {
            reason = "出发城健康守军不足，需留50人守城";
            return null;
        }
        MobileParty p = CaravanPartyComponent.CreateCaravanParty(owner, at, template, false, leader, new ItemRoster(), false);
        // Strips every non-hero troop the caravan was created with, so the escort comes only from
        // the garrison below.
        foreach (TroopRosterElement c in p.MemberRoster.GetTroopRoster().ToList()) if (!c.Character.IsHero) p.MemberRoster.AddToCounts(c.Character, -c.Number, false, -c.WoundedNumber, 0, true, -1);
        // Takes healthy troops from the highest tier down. Wounded men are never moved, so both
        // rosters change only in healthy counts.
        foreach (TroopRosterElement donor in garrison.MemberRoster.GetTroopRoster().Where(r => !r.Character.IsHero).OrderByDescending(r => r.Character.Tier).ToList())
        {
            int n = Math.Min(troopTarget, donor.Number - donor.WoundedNumber);
            if (n <= 0) continue;
            garrison.MemberRoster.AddToCounts(donor.Character, -n, false, 0, 0, true, -1);
            p.MemberRoster.AddToCounts(donor.Character, n, false, 0, 0, true, -1);
            troopTarget -= n;
            if (troopTarget == 0) break;
        }
        // Adds the leader only if caravan creation did not already place them in the roster.
        if (leader != null && p.MemberRoster.GetTroopCount(leader.CharacterObject) == 0) p.MemberRoster.AddToCounts(leader.CharacterObject, 1, false, 0, 0, true, -1);
        // The 4000 charged to the house splits into 3800 trade gold for the party and 200 paid to
        // the origin town.
        p.PartyTradeGold = 3800;
        h.Cash -= 4000;
        at.Town.ChangeGold(200);
        p.Ai.SetDoNotMakeNewDecisions(true);
        p.SetPartyUsedByQuest(true);
        _parties[p.StringId] = p;
        // Rations are bought after registration and are paid from the 3800, so the trip's Cash
        // snapshot later reflects what remains.
        BuyLogisticsFood(p, at, reservedFood);
        // Refuses to hand back a party whose headcount differs from 150 or 50. This runs after
        // cash has moved and the party has been registered.
        if (p.MemberRoster.TotalManCount != people) throw new InvalidOperationException("物流编制不匹配，已停止派遣。");
        return p;
    }

    /// <summary>
    /// Aims for one food unit per party member, buying from the settlement's food stacks until the
    /// shortfall is covered or gold runs out.
    /// </summary>
    void BuyLogisticsFood(MobileParty p, Settlement at, IDictionary<string, int> reservedFood = null)
    {
        if (at == null || at.SettlementComponent == null) return;
        int cargoFood = State.Logistics.Where(t => !t.Closed && t.PartyId == p.StringId).Sum(t => t.Cargo.Where(l => Item(l.ItemId) != null && Item(l.ItemId).IsFood).Sum(l => l.Quantity));
        int ownFood = p.ItemRoster.Where(r => r.EquipmentElement.Item != null && r.EquipmentElement.Item.IsFood).Sum(r => r.Amount);
        // Food in open trip cargo belongs to orders and is not counted as rations. Example: 150
        // men, 200 food carried, 180 of it cargo, leaves 20 rations, so 130 are missing.
        int missing = Math.Max(0, p.MemberRoster.TotalManCount - Math.Max(0, ownFood - cargoFood));
        foreach (ItemRosterElement r in at.ItemRoster.Where(r => r.EquipmentElement.Item != null && r.EquipmentElement.Item.IsFood).ToList())
        {
            ItemObject item = r.EquipmentElement.Item;
            // Uses the town's market price when there is a town, otherwise the Price helper, and
            // never lets a price fall below 1.
            int price = at.Town != null ? Math.Max(1, at.Town.GetItemPrice(item)) : Math.Max(1, Price(at, item, p, true));
            int reserved = 0;
            if (reservedFood != null) reservedFood.TryGetValue(item.StringId, out reserved);
            int available = r.Amount - Math.Max(0, reserved);
            // Leaves reserved units and Config.MarketReserve in the market, and never spends
            // beyond the party's gold. Example: 300 in stock, 100 reserved, reserve 50, 3800 gold
            // at price 20 allows min(missing, 150, 190).
            int n = Math.Min(missing, Math.Min(Math.Max(0, available - Config.MarketReserve), p.PartyTradeGold / price));
            if (n <= 0) continue;
            // Goods and payment move together: the market loses n items and gains n*price gold,
            // and the party does the reverse.
            at.ItemRoster.AddToCounts(item, -n);
            p.ItemRoster.AddToCounts(item, n);
            p.PartyTradeGold -= n * price;
            at.SettlementComponent.ChangeGold(n * price);
            missing -= n;
            if (missing <= 0) break;
        }
    }

    LogisticsTrip NewLogistics(NationalOrder o, NationalHouse h, Settlement origin, Settlement target, string task, MobileParty p)
    {
        // The Id is unique per trip. OriginalPeople and Cash capture the party as it leaves, after
        // rations were bought.
        LogisticsTrip t = new LogisticsTrip
        {
            Id = "ctn_log_" + Guid.NewGuid().ToString("N"), OrderId = o.Id, KingdomId = h.KingdomId,
            OriginTownId = origin.StringId, TargetTownId = target.StringId, PartyId = p.StringId,
            Task = task, Transport = o.Transport, Cash = p.PartyTradeGold, StartedHour = Hour,
            LastProgress = Hour, OriginalPeople = p.MemberRoster.TotalManCount, LeaderId = p.LeaderHero == null ? null : p.LeaderHero.StringId
        };
        State.Logistics.Add(t);
        ApplyCityCaravanName(p);
        // The trip is already in State.Logistics when naming and food planning run.
        PlanLogisticsFood(t, p, origin);
        return t;
    }

    /// <summary>
    /// Moves a lot from the given stock list into the trip's cargo with no player share and adds
    /// the same units to the party's roster. Quantity is overwritten with this call's amount, not
    /// added to.
    /// </summary>
    void LoadLogistics(LogisticsTrip t, MobileParty p, List<Stock> from, string itemId, int quantity)
    {
        Stock take = Inventory.Take(from, itemId, quantity);
        take.PlayerShare = 0;
        Inventory.Put(t.Cargo, take);
        p.ItemRoster.AddToCounts(Item(itemId), quantity);
        t.Quantity = quantity;
        t.Loaded = true;
    }

    void UnloadLogistics(LogisticsTrip t, MobileParty p, List<Stock> to)
    {
        // Iterates a copy because each lot is handed to the destination list before Cargo is
        // cleared.
        foreach (Stock lot in t.Cargo.ToList())
        {
            p.ItemRoster.AddToCounts(Item(lot.ItemId), -lot.Quantity);
            Inventory.Put(to, lot);
        }
        t.Cargo.Clear();
    }

    int LogisticsCapacity(MobileParty p, string itemId)
    {
        ItemObject item = Item(itemId);
        if (item == null) return 0;
        // Free carrying weight divided by unit weight, with weight floored at 0.1. Example:
        // capacity 1000, cargo 400, weight 2 gives 300, and a weightless item gives 6000.
        return Math.Max(0, (int)((p.InventoryCapacity - CargoWeight(p)) / Math.Max(0.1f, item.Weight)));
    }

    /// <summary>
    /// Gathers one seller city's allocation. In the seller's home city the goods go straight into
    /// o.Gathered; elsewhere a 50-man party carries them toward the home city.
    /// </summary>
    void DispatchSupply(NationalOrder o, CityAllocation a)
    {
        NationalHouse seller = House(o.SellerId);
        Settlement town = Place(a.TownId), houseTown = Place(seller.TownId);
        if (town == null || !LegalHouseTown(seller, houseTown) || town.MapFaction != Nation(o.SellerId) || CityBusy(a.TownId)) return;
        Depot d = GetDepot(town, true);
        ItemObject item = Item(o.ItemId); if (!IsTradeItem(item)) return;
        // Materialize missing supply from the live market/merchant preview, but
        // only above every visible depot need plus city reserve.
        int surplus = Math.Max(0, Inventory.Count(d.Stock, o.ItemId) - d.Needs.Where(n => n.ItemId == o.ItemId).Sum(n => n.Target));
        bool marketBuy = surplus == 0; int unit = marketBuy ? Price(town, item, null, true) : o.UnitPrice;
        int depotReserve = Math.Max(d.Reserve, d.Needs.Where(n => n.ItemId == o.ItemId).Sum(n => n.Target));
        // Market buying happens only when the live price does not exceed the order's unit price,
        // and it leaves the larger of the depot reserve and the needs in the market.
        if (marketBuy) surplus = unit > o.UnitPrice ? 0 : Math.Max(0, town.ItemRoster.GetItemNumber(item) - depotReserve);
        // Example: allocation 500, 100 collected, 50 dispatched gives 350 remaining. With surplus
        // 200 and 3000 cash at unit 20 (150 affordable), qty is 150.
        int qty = Math.Min(Math.Max(0, a.Quantity - a.Collected - a.Dispatched - a.Lost), Math.Min(surplus, o.ProcurementCash / Math.Max(1, unit)));
        if (qty <= 0) { o.Status = "国内集货：等待城市安全盈余或采购预算"; return; }
        // Keeps the town's gold plus this payment within int.MaxValue.
        if (marketBuy) qty = Math.Min(qty, (int.MaxValue - town.Town.Gold) / Math.Max(1, unit));
        if (qty <= 0) { o.Status = "国内集货：市场收款已达上限"; return; }
        try { if (!marketBuy) NationalRules.CheckSupplyPayment(o, d, qty); }
        catch (OverflowException) { o.Status = "国内集货：城市收款余额达到上限，保留库存"; return; }
        MobileParty p = null; LogisticsTrip t = null;
        if (town != houseTown)
        {
            if (!LogisticsRetryReady("supply:" + a.TownId)) return;
            string reason;
            // Reserves the traded quantity so the party's ration purchase cannot eat into goods
            // about to be bought for the order.
            var reservedFood = new Dictionary<string, int> { { o.ItemId, qty } };
            p = CreateLogisticsParty(seller, town, false, null, out reason, reservedFood); if (p == null) { o.Status = "国内集货：" + reason; return; }
            t = NewLogistics(o, seller, town, houseTown, "供货", p); qty = Math.Min(qty, LogisticsCapacity(p, o.ItemId));
            if (qty == 0) { FinishLogistics(t, p, town); o.Status = "临时队运力不足"; return; }
            if (marketBuy)
            {
                // Rechecks the market because ration buying may have consumed the traded item if
                // it is food.
                qty = Math.Min(qty, Math.Max(0, town.ItemRoster.GetItemNumber(item)));
                if (qty == 0) { FinishLogistics(t, p, town); o.Status = "国内集货：编队口粮消耗后市场现货不足"; return; }
            }
        }
        // The checked multiplication throws instead of wrapping on huge quantities.
        int pay = checked(qty * unit); Stock lot;
        if (marketBuy) { town.ItemRoster.AddToCounts(item, -qty); town.Town.ChangeGold(pay); o.ProcurementCash -= pay;
            lot = new Stock { ItemId = o.ItemId, Quantity = qty, Basis = pay }; } else lot = NationalRules.PurchaseSupply(o, d, qty);
        lot.PlayerShare = 0; lot.Source = o.Id;
        // Market purchases record zero margin, and depot purchases record pay minus cost basis.
        Record(d, null, town, o.ItemId, marketBuy ? "国家市场采购（代运）" : "国家采购", qty, unit, pay, lot.Basis, marketBuy ? 0 : pay - lot.Basis, "实际交接，货权转国家，订单 " + o.Id);
        // Without a party the goods count as collected at once. With one they count as dispatched
        // and ride in the trip cargo.
        if (p == null) { Inventory.Put(o.Gathered, lot); a.Collected += qty; o.Collected += qty; }
        else { Inventory.Put(t.Cargo, lot); p.ItemRoster.AddToCounts(item, qty); t.Quantity = qty; t.Loaded = true; a.Dispatched += qty; }
    }

    void DispatchNational(NationalOrder o)
    {
        NationalHouse seller = House(o.SellerId), buyer = House(o.BuyerId);
        Settlement town = Place(seller.TownId); Settlement dest = Place(buyer.TownId);
        // Only one open national transport per seller kingdom exists at a time.
        if (!LegalHouseTown(seller, town) || !LegalHouseTown(buyer, dest) || State.Logistics.Any(existing => !existing.Closed && existing.Task == "国家运输" && existing.KingdomId == seller.KingdomId)) return;
        // A counterparty-confirmed cross-polity order may only cross the border
        // after its counterparty supplies are physically in the seller depot.
        if (o.DemandMandate && o.Supply.Any(a => a.Collected + a.Lost < a.Quantity)) { o.Status = "等待乙国各城市供货到仓后再跨境"; return; }
        List<NationalOrder> batch = NationalBatchOrders(o);
        if (!batch.Any()) return;
        int gathered = batch.Sum(x => Inventory.Count(x.Gathered, x.ItemId));
        // Default is no low-value dribble before the 2,000-unit cargo target.
        if (o.BatchRequired && !NationalEscortRules.CanLaunchBatch(gathered, batch.Any(x => x.BatchLaunched)))
        {
            foreach (NationalOrder x in batch) x.Status = "混合批次集货 " + gathered + "/" + batch.Sum(y => y.Quantity) + "；最低2000件后发运";
            return;
        }
        // Since && binds before ||, this waits if nothing is gathered, or if less than min(80,
        // unaccepted) is gathered while supply is still due. Example: 50 left and 30 gathered
        // waits until supply finishes, then ships 30.
        if (gathered <= 0 || gathered < Math.Min(80, o.Quantity - o.Accepted) && o.Supply.Any(a => a.Collected + a.Dispatched + a.Lost < a.Quantity)) return;
        // The leader may be null, in which case party creation fails and its reason becomes the
        // status.
        Hero leader = AvailableNationalLeader(o, seller, town);
        if (!LogisticsRetryReady("national:" + seller.KingdomId)) return;
        string r; MobileParty p = CreateLogisticsParty(seller, town, true, leader, out r); if (p == null) { o.Status = "国家运输待出发：" + r; return; }
        LogisticsTrip t = NewLogistics(o, seller, town, dest, "国家运输", p);
        if (o.BatchRequired)
        {
            t.Status = "混合批次装载，等待真实运力";
            // The manifest takes each batch order's entire gathered stock, skipping orders with
            // nothing gathered.
            foreach (NationalOrder x in batch.Where(x => Inventory.Count(x.Gathered, x.ItemId) > 0))
                t.Manifest.Add(new NationalCargoAllocation { OrderId = x.Id, ItemId = x.ItemId, Quantity = Inventory.Count(x.Gathered, x.ItemId) });
            // Cash reserve and real baggage are both hard limits for a lot mix.
            if (!EnsureNationalBatchCapacity(seller, p, town, t.Manifest))
            {
                // The party and trip stay registered but unloaded under this status.
                t.Status = "等待市场驮畜或运力预算";
                return;
            }
            foreach (NationalCargoAllocation entry in t.Manifest)
            {
                NationalOrder x = batch.First(y => y.Id == entry.OrderId);
                LoadLogistics(t, p, x.Gathered, x.ItemId, entry.Quantity);
                x.Status = "混合批次跨国运输";
            }
            foreach (NationalOrder x in batch) x.BatchLaunched = true;
            // Recomputed from cargo because each LoadLogistics call overwrites Quantity with only
            // its own lot.
            t.Quantity = Inventory.Units(t.Cargo); return;
        }
        gathered = Math.Min(gathered, LogisticsCapacity(p, o.ItemId));
        // A trip with no carrying room for this item is finished at the origin immediately.
        if (gathered == 0) { FinishLogistics(t, p, town); o.Status = "150人队缺少货物运力"; return; }
        LoadLogistics(t, p, o.Gathered, o.ItemId, gathered); o.Status = "跨国运输";
    }

    /// <summary>
    /// Distributes imported goods to one buyer city, up to what is both ready for it and still held
    /// in o.Imported.
    /// </summary>
    void DispatchPickup(NationalOrder o, CityAllocation a)
    {
        NationalHouse buyer = House(o.BuyerId); Settlement town = Place(a.TownId), dest = Place(buyer.TownId);
        if (a.Cancelled || town == null || !LegalHouseTown(buyer, dest) || town.MapFaction != Nation(o.BuyerId) || CityBusy(a.TownId)) return;
        int qty = Math.Min(a.Ready, Inventory.Count(o.Imported, o.ItemId)); if (qty <= 0) return;
        // When the receiving city is the buyer's home city the receipt is an
        // internal allocation: no caravan is created.
        if (town == dest)
        {
            // The receipt is checked before any goods leave Imported, so an overflow keeps the
            // cargo in custody.
            try { NationalRules.CheckCityReceipt(o, a, buyer, qty); }
            catch (OverflowException) { o.Status = "国内分发：国库收款余额达到上限，保留货物"; return; }
            Depot d = GetDepot(town, true); Stock lot = Inventory.Take(o.Imported, o.ItemId, qty);
            CompleteCityReceipt(o, a, d, lot); a.Ready -= qty; return;
        }
        if (!LogisticsRetryReady("pickup:" + a.TownId)) return;
        string reason;
        MobileParty p = CreateLogisticsParty(buyer, town, false, null, out reason);
        if (p == null) { o.Status = "国内分发：" + reason; return; }
        LogisticsTrip t = NewLogistics(o, buyer, town, dest, "提货", p);
        qty = Math.Min(qty, LogisticsCapacity(p, o.ItemId));
        // No room means the new trip is finished at once and no status is set.
        if (qty == 0) { FinishLogistics(t, p, town); return; }
        // Only reserves the pickup against the trip; no goods are moved here.
        NationalRules.ReservePickup(a, t, qty);
    }

    void CompleteCityReceipt(NationalOrder o, CityAllocation a, Depot d, Stock lot)
    {
        NationalHouse b = House(o.BuyerId);
        // Checked before releasing the temporary receipt reservation or
        // changing any quantity. A huge but still legal order can approach the
        // signed Int32 ceiling; the caller must not destroy the custody cargo.
        int pay = NationalRules.CheckCityReceipt(o, a, b, lot.Quantity), total = checked(b.Cash + pay);
        lot.PlayerShare = 0; lot.Source = "国家订单 " + o.Id;
        // Credits the buyer house with pay while releasing the same amount from the allocation's
        // reserved cash. The sum was computed with checked arithmetic above.
        Inventory.Put(d.Stock, lot); a.Delivered += lot.Quantity; a.ReservedCash -= pay; b.Cash = total;
        Record(d, null, Place(d.TownId), o.ItemId, "国家进口入库", lot.Quantity, o.UnitPrice, pay, 0, 0, "公共受托资金付款，按实际到城数量结算");
    }

    void DispatchNationalLogistics()
    {
        // Mixed loads are dispatched before orders are visited one by one.
        AutoDispatchMixedLoads();
        // Iterates a snapshot because recall and closing change orders during the loop. Each
        // order's failure is logged and deferred without stopping the others.
        foreach (NationalOrder o in State.NationalOrders.Where(o => o.Approved && !o.Closed).ToList()) try
        {
            // Recalls when dispatch is disabled, the treaty is no longer valid or the deadline has
            // passed.
            if (!o.Recalled && (!Config.Enabled || !TreatyValid(o.SellerId, o.BuyerId) || Hour > o.Deadline)) RecallNationalOrder(o);
            NationalHouse seller = House(o.SellerId), buyer = House(o.BuyerId);
            if (seller == null || buyer == null) continue;
            if (o.Recalled) NationalRules.Recall(o, buyer);
            // After a mixed batch has launched, a remainder with nothing left to
            // gather and no outbound trip is recalled rather than sent as a
            // small expedition.
            if (o.BatchRequired && o.BatchLaunched && !o.Recalled && o.Accepted < o.Quantity && Inventory.Units(o.Gathered) == 0 && o.Supply.All(a => a.Collected + a.Lost >= a.Quantity) && !State.Logistics.Any(t => !t.Closed && TripHasOrder(t, o.Id) && t.Task != "提货")) RecallNationalOrder(o);
            if (!o.Recalled && HouseAlive(seller) && seller.DispatchEnabled && Config.Enabled) DispatchNational(o);
            if (o.Recalled)
            {
                // A recalled reservation is a pledge the seller must keep until
                // the convoy and cargo have actually returned/released. Do not
                // close an order merely because its destination deadline is known.
                if (!State.Logistics.Any(t => !t.Closed && !t.AssetCustody && TripHasOrder(t, o.Id)) && Inventory.Units(o.Imported) == 0)
                {
                    ReleaseNationalReservations(o);
                    if (!NationalRules.HasPendingFunds(o)) { o.Closed = true; o.Status = "已召回清算，保留实际交付记录"; }
                }
            }
            // Completion requires every unit accepted, nothing left in Imported and no open,
            // non-custody trip carrying this order.
            if (o.Accepted == o.Quantity && Inventory.Units(o.Imported) == 0 && !State.Logistics.Any(t => !t.Closed && !t.AssetCustody && TripHasOrder(t, o.Id)))
            {
                ReleaseNationalReservations(o);
                // The final status reports total recipient losses, or a clean finish when there
                // were none.
                if (!NationalRules.HasPendingFunds(o)) { o.Closed = true; int lost = o.Recipients.Sum(a => a.Lost); o.Status = lost == 0 ? "已完成：入库或余货处置、运输队返城" : "已清算：国内运输损失 " + lost; }
            }
        }
        catch (Exception ex) { Log.Write("NATIONAL ORDER deferred order=" + o.Id + ": " + ex); }
    }
}
}
