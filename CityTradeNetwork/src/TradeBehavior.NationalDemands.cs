/*
 * Runs the national demand pipeline. A city lord submits a budgeted purchase demand for one of
 * their towns, and the kingdom's management approves or rejects it. A periodic pass auto-approves
 * demands in kingdoms the player does not lead and merges approved demands into one order per
 * partner and item, with one recipient share per city. The order is activated once the seller side
 * approves. State.NationalDemands and State.NationalOrders are the shared state. The methods here
 * only compare balances and hand activation to NationalRules.Activate. The file ends with small
 * helpers for escort ticks, escort lookup and hostility checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;
namespace CityTradeNetwork
{
    public sealed partial class TradeBehavior : CampaignBehaviorBase
    {
        public void SubmitNationalDemand(NationalHouse h, string townId, string partnerId, string itemId, int quantity, int maxUnitPrice, string kind)
        {
            var clan = Clan.PlayerClan;
            var town = Place(townId);
            if (_faulted || !Config.Enabled) throw new InvalidOperationException("城市贸易当前停用或异常暂停。");
            // The town must be a town owned by the player's clan and must sit in the clan's own
            // kingdom; a clan in mercenary service is refused.
            if (!CanViewNational(h) || clan.IsUnderMercenaryService || town == null || !town.IsTown || town.OwnerClan != clan || town.MapFaction != clan.Kingdom) throw new InvalidOperationException("只能申报本家族所属的本国城市。");
            // Only the trade kind passes; every other kind is refused before any amount check.
            if (kind != "贸易") throw new InvalidOperationException("实物纳贡尚未适配唯一结算来源，当前不启用。");
            NationalDemandRules.CheckAmount(quantity, maxUnitPrice);
            var depot = GetDepot(town, true);
            // Sums the top budget (quantity × max unit price) of every pending demand already
            // filed for this town, in long so that large products cannot wrap.
            var reservedByCity = State.NationalDemands.Where(d => d.TownId == townId && NationalDemandRules.Pending(d)).Sum(d => (long)d.Quantity * d.MaxUnitPrice);
            // Free public money is depot cash minus player funds. Example: pending budgets of
            // 2,000 plus a new 50 × 30 = 1,500 make 3,500; with cash 5,000 and player funds 2,000
            // only 3,000 is free, so the demand is rejected. Nothing is charged here.
            if (reservedByCity + (long)quantity * maxUnitPrice > depot.Cash - depot.PlayerFunds) throw new InvalidOperationException("本城可用公共资金不能覆盖当前待批需求的最高预算，请减少数量或先撤回其他需求。提交仍不扣款。");
            if (!NationalRawMaterials().Any(i => i.StringId == itemId) || !NationalDemandPartners(h).Any(p => p.KingdomId == partnerId)) throw new InvalidOperationException("请选择有效贸易伙伴及村庄原料、工坊产出商品。");
            // One pending demand per kingdom, town and item, and none while an unfinished order is
            // still bringing this item to this town.
            if (NationalDemandRules.Duplicate(State.NationalDemands, h.KingdomId, townId, itemId) || HasCityNationalIncoming(townId, itemId)) throw new InvalidOperationException("此城此商品已有待批需求或未完成货单，请先完成或撤回。");
            // The demand starts with no status set here and records CreatedHour, which the
            // processing pass uses to expire it.
            State.NationalDemands.Add(new NationalDemand { Id = "ctn_demand_" + Guid.NewGuid().ToString("N"), KingdomId = h.KingdomId, ClanId = clan.StringId, TownId = townId, PartnerId = partnerId, ItemId = itemId, Quantity = quantity, MaxUnitPrice = maxUnitPrice, Kind = kind, CreatedHour = Hour });
            Log.Write("NATIONAL DEMAND submitted town=" + townId + " item=" + itemId + " quantity=" + quantity);
        }
        private bool HasCityNationalIncoming(string townId, string itemId)
        {
            // Counts any open, unrecalled order, approved or not, that still owes this town units.
            // A recipient share is unfinished while delivered + lost + disposed is below its
            // quantity.
            return State.NationalOrders.Any(o => !o.Closed && !o.Recalled && o.ItemId == itemId && o.Recipients.Any(a => a.TownId == townId && !a.Cancelled && a.Delivered + a.Lost + a.Disposed < a.Quantity));
        }
        private int IncomingNationalUnits(string townId, string itemId)
        {
            // Unlike the check above, this counts only approved orders. Each share's remainder is
            // clamped at zero and summed in long, then capped at int.MaxValue. Example: quantity
            // 100, delivered 60, lost 5, disposed 0 gives 35.
            return (int)Math.Min(int.MaxValue, State.NationalOrders.Where(o => o.Approved && !o.Closed && !o.Recalled && o.ItemId == itemId).SelectMany(o => o.Recipients).Where(a => a.TownId == townId && !a.Cancelled).Sum(a => Math.Max(0L, (long)a.Quantity - a.Delivered - a.Lost - a.Disposed)));
        }
        public void WithdrawNationalDemand(NationalHouse h, NationalDemand d)
        {
            // Only the clan that filed the demand can withdraw it, and only while it is still
            // pending; demands already merged into orders must be recalled instead.
            if (!CanViewNational(h) || d == null || !State.NationalDemands.Contains(d) || d.KingdomId != h.KingdomId || d.ClanId != Clan.PlayerClan.StringId || !NationalDemandRules.Pending(d)) throw new InvalidOperationException("只能撤回本人尚未批准的需求。已生成货单请由领袖召回。");
            d.Status = "已撤回";
        }
        public void RejectNationalDemand(NationalHouse h, NationalDemand d)
        {
            RequireNationalManagement(h);
            if (d == null || !State.NationalDemands.Contains(d) || d.KingdomId != h.KingdomId || !NationalDemandRules.Pending(d)) throw new InvalidOperationException("需求不属于本国或已处理。");
            d.Status = "已驳回";
        }
        public void ApproveNationalDemand(NationalHouse h, NationalDemand d)
        {
            RequireNationalManagement(h);
            if (d == null || !State.NationalDemands.Contains(d) || d.KingdomId != h.KingdomId || !NationalDemandRules.Pending(d)) throw new InvalidOperationException("需求不属于本国或已处理。");
            var town = Place(d.TownId);
            // Ownership is checked again at approval, because the town may have changed hands or
            // kingdoms since the demand was filed.
            if (town == null || town.OwnerClan == null || town.OwnerClan.StringId != d.ClanId || town.MapFaction != Nation(h.KingdomId)) throw new InvalidOperationException("申报城市归属已变化，请由当前领主重新申报。");
            d.Status = "已批准";
        }
        private void ConsolidateApprovedDemands(NationalHouse buyer)
        {
            // Groups approved demands by partner and item, in ordinal key order, so that offers
            // are built in the same sequence on every pass.
            var groups = State.NationalDemands.Where(d => d.KingdomId == buyer.KingdomId && NationalDemandRules.Approved(d)).GroupBy(d => new { d.PartnerId, d.ItemId }).OrderBy(g => g.Key.PartnerId, StringComparer.Ordinal).ThenBy(g => g.Key.ItemId, StringComparer.Ordinal).ToList();
            foreach (var group in groups)
            {
                // While an open demand-driven order for this buyer, seller and item exists, the
                // group is skipped and its demands stay approved for a later pass.
                if (State.NationalOrders.Any(o => !o.Closed && !o.Recalled && o.DemandMandate && o.BuyerId == buyer.KingdomId && o.SellerId == group.Key.PartnerId && o.ItemId == group.Key.ItemId)) continue;
                try { CreateAggregateOffer(buyer, group.Key.PartnerId, group.Key.ItemId, group.ToList()); }
                catch (InvalidOperationException ex)
                {
                    var key = buyer.KingdomId + "|" + group.Key.PartnerId + "|" + group.Key.ItemId;
                    DateTime last;
                    // Deferral messages are throttled per kingdom|partner|item key to one every
                    // five real minutes, measured in UTC wall-clock time, not game hours.
                    if (!_offerDeferredLog.TryGetValue(key, out last) || DateTime.UtcNow >= last.AddMinutes(5)) { _offerDeferredLog[key] = DateTime.UtcNow; Log.Write("NATIONAL OFFER deferred kingdom=" + buyer.KingdomId + " item=" + group.Key.ItemId + ": " + ex.Message); }
                }
            }
        }
        private NationalOrder CreateAggregateOffer(NationalHouse buyer, string sellerId, string itemId, List<NationalDemand> demands)
        {
            var seller = House(sellerId);
            var item = Item(itemId);
            // Every demand passed in must be approved and must match this seller and item, or the
            // whole batch is refused.
            if (demands == null || demands.Count == 0 || demands.Any(d => d == null || !NationalDemandRules.Approved(d) || d.PartnerId != sellerId || d.ItemId != itemId)) throw new InvalidOperationException("待汇总需求无效。");
            if (!Config.Enabled || !HouseAlive(buyer) || !HouseAlive(seller) || Nation(buyer.KingdomId).Leader == null || Nation(sellerId).Leader == null || buyer.TownId == null || seller.TownId == null || !TreatyValid(sellerId, buyer.KingdomId) || item == null || !NationalRawMaterials().Any(i => i == item)) throw new InvalidOperationException("贸易关系、商行驻地或村庄商品已失效。");
            // The price is the item's base value, floored at 1. A demand whose ceiling is below
            // that blocks the entire group until it is filed again.
            int price = Math.Max(1, item.Value);
            if (demands.Any(d => d.MaxUnitPrice < price)) throw new InvalidOperationException("当前对方商行报价为基础价值，请提高最高单价后重新申报。");
            int total = 0;
            var alloc = new List<CityAllocation>();
            // Towns are taken in ordinal order. Each demand's full quantity becomes its own
            // recipient share, and the checked addition throws OverflowException rather than
            // wrapping the total.
            foreach (var d in demands.OrderBy(d => d.TownId, StringComparer.Ordinal))
            {
                var town = Place(d.TownId);
                var depot = town == null ? null : GetDepot(town, true);
                if (town == null || town.OwnerClan == null || town.OwnerClan.StringId != d.ClanId || town.MapFaction != Nation(buyer.KingdomId) || depot == null) throw new InvalidOperationException("申报城市归属已变化，请由当前领主重新申报。");
                int share = d.Quantity; total = checked(total + share); alloc.Add(new CityAllocation { TownId = d.TownId, Quantity = share });
            }
            long full = NationalDemandRules.CheckAmount(total, price);
            // Each house must separately hold at least the full order value.
            if (buyer.Cash < full || seller.Cash < full) throw new InvalidOperationException("双方商行实际周转预算不足，尚未扣款。");
            // Each recipient depot must still have free public money for its own share at the
            // fixed price; a failure here leaves the demands untouched.
            foreach (var a in alloc) { var town = Place(a.TownId); var depot = town == null ? null : GetDepot(town, true); if (depot == null || depot.Cash - depot.PlayerFunds < (long)a.Quantity * price) throw new InvalidOperationException("收货城市公共资金不足或归属变化；尚未扣款。"); }
            // The deadline is 1008 hours after creation, the same window used to expire demands.
            // The seller side counts as approved at once unless the player leads the seller
            // kingdom.
            var order = new NationalOrder { Id = "ctn_order_" + Guid.NewGuid().ToString("N"), SellerId = sellerId, BuyerId = buyer.KingdomId, ItemId = itemId, Quantity = total, UnitPrice = price, Transport = buyer.Transport, CreatedHour = Hour, Deadline = Hour + 1008, MeetingDeadline = Hour, Supply = new List<CityAllocation>(), Recipients = alloc, ReceiptAllocationInitialized = true, DemandMandate = true, BuyerApproved = true, SellerApproved = Nation(sellerId).Leader != Hero.MainHero, BatchRequired = false };
            State.NationalOrders.Add(order);
            // Linking by OrderId is how ActivateDemandOrder later finds the demands behind this
            // order.
            foreach (var d in demands) { d.OrderId = order.Id; d.Status = "已汇总"; }
            // If automatic activation fails, the order stays in the list with seller approval
            // cleared and the reason kept in its status, waiting for the seller's leader.
            if (order.SellerApproved) { try { PrepareSupplyAllocation(order); ActivateDemandOrder(order); } catch (InvalidOperationException ex) { order.SellerApproved = false; order.Status = "等待供货国领袖确认：" + ex.Message; } }
            else order.Status = "等待供货国领袖确认；尚未扣款";
            Log.Write("NATIONAL OFFER order=" + order.Id + " demands=" + demands.Count + " quantity=" + total + " approved=" + order.Approved);
            return order;
        }
        private void PrepareSupplyAllocation(NationalOrder o)
        {
            // Safe to call twice: a null order or one that already has supply shares returns
            // without change.
            if (o == null || o.Supply.Count > 0) return;
            var seller = House(o.SellerId);
            if (seller == null || !HouseAlive(seller)) throw new InvalidOperationException("供货国商行不可用。");
            // Splits the order quantity across the seller's cities in proportion to SupplyWeight
            // for this item.
            o.Supply = NationalRules.Allocate(o.Quantity, NationalCities(o.SellerId).Select(d => new CitySupplyWeight { TownId = d.TownId, Weight = SupplyWeight(seller, d, o.ItemId) }).ToList());
            if (!o.Supply.Any()) throw new InvalidOperationException("没有可供货的乙国城市份额。");
        }
        private NationalOrder CreateDemandOrder(NationalHouse buyer, string sellerId, string itemId, int quantity, int price, string recipientTown)
        {
            var seller = House(sellerId);
            var item = Item(itemId);
            // This first amount check validates the quantity and offered price; full is computed
            // again below once the real price is known.
            int full = NationalDemandRules.CheckAmount(quantity, price);
            if (!Config.Enabled || !HouseAlive(buyer) || !HouseAlive(seller) || Nation(buyer.KingdomId).Leader == null || Nation(sellerId).Leader == null || buyer.TownId == null || seller.TownId == null || !TreatyValid(sellerId, buyer.KingdomId) || item == null || !NationalRawMaterials().Any(i => i == item)) throw new InvalidOperationException("贸易关系、商行驻地或村庄商品已失效。");
            if (price < item.Value) throw new InvalidOperationException("当前对方商行报价为基础价值，请提高最高单价后重新申报。");
            // The stored price is always the base value (at least 1), whatever was offered.
            // Example: an offer of 50 for an item worth 30 records 30.
            price = Math.Max(1, item.Value); full = NationalDemandRules.CheckAmount(quantity, price);
            if (buyer.Cash < full || seller.Cash < full) throw new InvalidOperationException("双方商行实际周转预算不足，尚未扣款。");
            // With no recipient town, any open order between these kingdoms for this item that is
            // not fully accepted blocks a new one. With a town, only orders that include that town
            // block it.
            if (State.NationalOrders.Any(existing => !existing.Closed && !existing.Recalled && existing.SellerId == sellerId && existing.BuyerId == buyer.KingdomId && existing.ItemId == itemId && existing.Accepted < existing.Quantity && (recipientTown == null || existing.Recipients.Any(a => a.TownId == recipientTown)))) throw new InvalidOperationException("本城此商品已有未完成货单，请等待或召回。");
            // Without a named town, the quantity is spread over buyer cities that can afford at
            // least one unit, weighted by their need capped at 10000.
            var alloc = recipientTown == null ? NationalRules.Allocate(quantity, NationalCities(buyer.KingdomId).Where(d => d.Cash - d.PlayerFunds >= price).Select(d => new CitySupplyWeight { TownId = d.TownId, Weight = Math.Min(10000, NeedForNational(d, itemId)) }).ToList()) : new List<CityAllocation> { new CityAllocation { TownId = recipientTown, Quantity = quantity } };
            if (recipientTown != null && HasCityNationalIncoming(recipientTown, itemId)) throw new InvalidOperationException("本城已有此商品未完成货单。");
            foreach (var a in alloc) { var recipient = Place(a.TownId); var depot = recipient == null ? null : GetDepot(recipient, true); if (recipient == null || recipient.MapFaction != Nation(buyer.KingdomId) || depot == null || depot.Cash - depot.PlayerFunds < (long)a.Quantity * price) throw new InvalidOperationException("收货城市公共资金不足或归属变化；尚未扣款。"); }
            if (!alloc.Any()) throw new InvalidOperationException("没有有需求的收货城市。");
            var order = new NationalOrder { Id = "ctn_order_" + Guid.NewGuid().ToString("N"), SellerId = sellerId, BuyerId = buyer.KingdomId, ItemId = itemId, Quantity = quantity, UnitPrice = price, Transport = buyer.Transport, CreatedHour = Hour, Deadline = Hour + 1008, MeetingDeadline = Hour, Supply = new List<CityAllocation>(), Recipients = alloc, ReceiptAllocationInitialized = true, DemandMandate = true, BuyerApproved = true, SellerApproved = Nation(sellerId).Leader != Hero.MainHero, BatchRequired = false };
            State.NationalOrders.Add(order);
            if (order.SellerApproved) { try { PrepareSupplyAllocation(order); ActivateDemandOrder(order); } catch (InvalidOperationException ex) { order.SellerApproved = false; order.Status = "等待供货国领袖确认：" + ex.Message; } }
            else order.Status = "等待供货国领袖确认；尚未扣款";
            Log.Write("NATIONAL DEMAND order=" + order.Id + " quantity=" + quantity + " approved=" + order.Approved);
            return order;
        }
        public void ApproveNationalExport(NationalHouse seller, NationalOrder o)
        {
            RequireNationalManagement(seller);
            if (o == null || !State.NationalOrders.Contains(o) || !o.DemandMandate || o.SellerId != seller.KingdomId || o.Approved || o.Closed || o.Recalled || !TreatyValid(o.SellerId, o.BuyerId)) throw new InvalidOperationException("无法批准此供货请求。");
            o.SellerApproved = true;
            // Any failure rolls seller approval back before rethrowing, so a failed approval
            // leaves the order approvable again.
            try { PrepareSupplyAllocation(o); ActivateDemandOrder(o); } catch { o.SellerApproved = false; throw; }
        }
        private void ActivateDemandOrder(NationalOrder o)
        {
            var requests = State.NationalDemands.Where(d => d.OrderId == o.Id).ToList();
            // For orders built from demands, each demand's town must still belong to the clan that
            // filed it and must be one of the recipients. Orders with no linked demands pass
            // straight through.
            foreach (var r in requests) { var t = Place(r.TownId); if (t == null || t.OwnerClan == null || t.OwnerClan.StringId != r.ClanId || !o.Recipients.Any(a => a.TownId == r.TownId)) throw new InvalidOperationException("申报城市已易主，请召回未扣款批次后重新申报。"); }
            // Covers orders whose supply shares were not built before activation.
            if (o.Supply.Count == 0) PrepareSupplyAllocation(o);
            // Every recipient must still lie in the buyer kingdom and every supply city in the
            // seller kingdom.
            if (o.Recipients.Any(a => Place(a.TownId) == null || Place(a.TownId).MapFaction != Nation(o.BuyerId)) || o.Supply.Any(a => Place(a.TownId) == null || Place(a.TownId).MapFaction != Nation(o.SellerId))) throw new InvalidOperationException("参与城市归属已变化。");
            if (!HouseAlive(House(o.BuyerId)) || !HouseAlive(House(o.SellerId)) || House(o.BuyerId).TownId == null || House(o.SellerId).TownId == null) throw new InvalidOperationException("国家商行暂无有效驻地。");
            // ApprovedAt is stamped only after Activate returns without throwing.
            NationalRules.Activate(o, House(o.BuyerId), House(o.SellerId), State.Depots); o.ApprovedAt = Hour;
        }
        private void ProcessNationalDemandRequests()
        {
            // Each pending demand is checked in turn; a failed check writes a status saying
            // nothing was charged and moves on to the next demand.
            foreach (var d in State.NationalDemands.Where(NationalDemandRules.Pending))
            {
                var town = Place(d.TownId);
                var buyer = Nation(d.KingdomId);
                var house = House(d.KingdomId);
                if (!HouseAlive(house) || town == null || town.OwnerClan == null || town.OwnerClan.StringId != d.ClanId || town.MapFaction != buyer) { d.Status = "城市或国家归属失效；未扣款"; continue; }
                if (!TreatyValid(d.PartnerId, d.KingdomId)) { d.Status = "贸易关系失效；未扣款"; continue; }
                // A demand expires 1008 hours after it was submitted.
                if (Hour - d.CreatedHour > 1008) { d.Status = "需求过期；未扣款"; continue; }
                // Kingdoms not led by the player approve automatically; the pass below then
                // consolidates all of a kingdom's approved demands together.
                if (Config.Enabled && buyer.Leader != Hero.MainHero) d.Status = "已批准";
            }
            // This second pass consolidates the demands approved above and those the player
            // approved manually. Consolidation failures are swallowed, so the demands stay
            // approved for the next pass.
            foreach (var h in State.Houses.Where(h => h != null && HouseAlive(h)))
            {
                // A failure for one house is ignored so that the remaining houses are still
                // consolidated on this pass.
                try { ConsolidateApprovedDemands(h); }
                catch (InvalidOperationException) { }
            }
        }
        internal void TickNationalEscortsSafe()
        {
            // Any exception from travel or battle updates is caught so the campaign tick
            // continues; logging goes through Due with 30000 as its interval.
            try { TickNationalEscortTravel(); TickNationalEscortBattle(); }
            catch (Exception ex) { if (Due(ref _nationalErrorLog, 30000)) Log.Write("NATIONAL ESCORT update deferred: " + ex); }
        }
        /// <summary>
        /// Resolves the contract's hero by string id among living heroes; a null contract or a
        /// missing hero gives null.
        /// </summary>
        private Hero EscortHero(NationalEscortContract c) { return c == null ? null : Hero.AllAliveHeroes.FirstOrDefault(h => h.StringId == c.HeroId); }
        internal MobileParty NationalEscortParty(NationalEscortContract c)
        {
            MobileParty p;
            // A party is returned only if it is cached under the contract's party id and is still
            // active.
            return c != null && _parties.TryGetValue(c.EscortPartyId, out p) && p.IsActive ? p : null;
        }
        /// <summary>
        /// Picks the first logistics trip whose escort belongs to the player and is not yet closed.
        /// </summary>
        private LogisticsTrip CurrentNationalEscort() { return State.Logistics.FirstOrDefault(t => t.Escort != null && t.Escort.Player && !t.Escort.Closed); }
        private bool EscortNonHostile(MobileParty p, NationalOrder o)
        {
            var sellerKingdom = o == null ? null : Nation(o.SellerId); var buyerKingdom = o == null ? null : Nation(o.BuyerId);
            // A party counts as non-hostile only when it has a faction and is at war with neither
            // the seller nor the buyer kingdom; a null order gives false.
            return p != null && p.MapFaction != null && sellerKingdom != null && buyerKingdom != null && !FactionManager.IsAtWarAgainstFaction(p.MapFaction, sellerKingdom) && !FactionManager.IsAtWarAgainstFaction(p.MapFaction, buyerKingdom);
        }
    }
}
