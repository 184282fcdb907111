/*
 * Static rules for a trade order between two kingdoms: splitting quantities over towns by weight,
 * escrowing buyer cash on approval, paying the seller on accepted delivery, refunding on recall,
 * and tracking each receiving town's units through the Ready, Dispatched, Lost, Delivered and
 * Disposed counters. Activate validates everything, reserves seller and town funds, and calls
 * Approve. AllocateReceipt feeds arrived units through Allocate. ReservePickup and ReleasePickup
 * then move those units between counters for each pickup trip. On the supply side, ProcurementCash
 * pays towns either directly (PurchaseSupply) or through SupplyEscrow until SettleSupply or
 * RefundSupplyEscrow. Amount arithmetic is checked, so overflow throws instead of wrapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CityTradeNetwork
{
    public static class NationalRules
    {
        /// <summary>
        /// Splits quantity over towns by largest remainder. Each town first gets the floor of its
        /// proportional share, then the leftover units go one each to the largest remainders, with
        /// ties broken by ordinal TownId. Example: quantity 10 over A, B and C, each with weight 1,
        /// gives floors 3, 3, 3 with one unit left. All remainders are 1, so A wins the tie, giving
        /// A=4, B=3, C=3. Towns ending with zero are dropped from the result.
        /// </summary>
        public static List<CityAllocation> Allocate(int quantity, IEnumerable<CitySupplyWeight> candidates)
        {
            if (quantity < 0) throw new InvalidOperationException("无效订单数量。");
            // Null entries, entries with an empty TownId and entries with non-positive weight are
            // ignored. Duplicate TownIds are merged by summing their weights. Ordinal ordering
            // makes the tie-break deterministic.
            var weights = candidates.Where(w => w != null && !string.IsNullOrEmpty(w.TownId) && w.Weight > 0)
                .GroupBy(w => w.TownId).Select(g => new CitySupplyWeight { TownId = g.Key, Weight = g.Sum(w => w.Weight) }).OrderBy(w => w.TownId, StringComparer.Ordinal).ToList();
            // A zero quantity, or no usable weights, returns an empty list rather than dividing by
            // zero.
            var allocations = new List<CityAllocation>(); long sum = weights.Sum(w => (long)w.Weight); if (quantity == 0 || sum == 0) return allocations;
            int remaining = quantity;
            foreach (var weight in weights)
            {
                // The product is widened to long so quantity times weight cannot overflow. Integer
                // division floors the share.
                int share = (int)((long)quantity * weight.Weight / sum);
                allocations.Add(new CityAllocation { TownId = weight.TownId, Quantity = share }); remaining -= share;
            }
            // Each floor loses less than one unit, so remaining is smaller than the number of
            // towns and Take hands out at most one extra unit per town. The remainder is
            // recomputed from the merged weight found by TownId.
            foreach (var allocation in allocations.OrderByDescending(a => (long)quantity * weights.First(w => w.TownId == a.TownId).Weight % sum).ThenBy(a => a.TownId, StringComparer.Ordinal).Take(remaining)) allocation.Quantity++;
            return allocations.Where(a => a.Quantity > 0).ToList();
        }

        /// <summary>
        /// Result is the smallest of the three inputs, floored at zero. Example: wanted 5, stock 3,
        /// capacity -1 gives 0.
        /// </summary>
        public static int EligibleQuantity(int wanted, int stock, int capacity) { return Math.Max(0, Math.Min(wanted, Math.Min(stock, capacity))); }

        /// <summary>
        /// Only positive-weight votes count, and for each clan only its last vote in input order
        /// counts. Passing needs a strict weighted majority (supports times 2 above the total), so
        /// a tie fails, as does an empty vote set.
        /// </summary>
        public static bool Passed(IEnumerable<TradeVote> votes)
        {
            var effective = votes.Where(v => v.Weight > 0).GroupBy(v => v.ClanId).Select(g => g.Last()).ToList();
            return effective.Any() && effective.Where(v => v.Supports).Sum(v => (long)v.Weight) * 2 > effective.Sum(v => (long)v.Weight);
        }

        public static void Approve(NationalOrder order, NationalHouse buyer)
        {
            // A DemandMandate order skips both vote checks, but both sides' approval flags are
            // always required. The buyer house must match order.BuyerId.
            if (order.Approved || order.Closed || order.Recalled || !order.DemandMandate && (!Passed(order.Votes) || !Passed(order.SellerVotes)) || !order.BuyerApproved || !order.SellerApproved || order.Kind != "贸易" || order.Quantity <= 0 || order.UnitPrice <= 0 || order.BuyerId != buyer.KingdomId)
                throw new InvalidOperationException("订单无效、重复或表决未通过。");
            // checked makes an overflowing total throw instead of wrapping.
            int payment = checked(order.Quantity * order.UnitPrice);
            Accounting.TransferCash(ref buyer.Cash, ref order.Escrow, payment);
            // Flags are set only after the transfer call returns.
            order.Approved = true; order.Status = "国内集货";
        }

        public static int Accept(NationalOrder order, NationalHouse seller, int actual)
        {
            // actual may be zero, but never more than the quantity not yet accepted.
            if (!order.Approved || order.Closed || order.Recalled || seller == null || seller.KingdomId != order.SellerId || actual < 0 || actual > order.Quantity - order.Accepted) throw new InvalidOperationException("实际交付数量无效。");
            // The seller is paid only for units actually delivered; the rest of the escrow stays
            // for later deliveries or a recall.
            int payment = checked(actual * order.UnitPrice);
            Accounting.TransferCash(ref order.Escrow, ref seller.Cash, payment);
            order.Accepted += actual; order.Status = order.Accepted == order.Quantity ? "跨国已交付，国内分发" : "部分交付";
            return payment;
        }

        public static void Recall(NationalOrder order, NationalHouse buyer)
        {
            if (buyer == null || buyer.KingdomId != order.BuyerId) throw new InvalidOperationException("退款国家不符。");
            // The first recall fixes RefundTotal at the escrow held then. Later calls keep it, so
            // repeated calls can finish a partial refund.
            if (!order.Recalled) { order.Recalled = true; order.RefundTotal = order.Escrow; }
            // Rebuilds the total as Refunded plus Escrow if it was captured as zero while escrow
            // has since become positive.
            if (order.RefundTotal == 0 && order.Escrow > 0) order.RefundTotal = checked(order.Refunded + order.Escrow);
            // May move only part of the escrow. Example: buyer Cash at int.MaxValue - 10 and
            // Escrow 50 refunds 10, leaving 40 shown as pending.
            int refunded = TransferAvailable(ref order.Escrow, ref buyer.Cash);
            order.Refunded = checked(order.Refunded + refunded);
            order.Status = order.Escrow > 0 ? "已召回，待退款 " + order.Escrow : "关系终止，安全清算";
        }

        /// <summary>
        /// Moves as much of from as fits into to without overflow and returns the amount moved.
        /// Example: from 100 and to at int.MaxValue - 30 moves 30. Negative balances throw.
        /// </summary>
        public static int TransferAvailable(ref int from, ref int to)
        {
            if (from < 0 || to < 0) throw new InvalidOperationException("资金余额无效。");
            int amount = Math.Min(from, int.MaxValue - to);
            from -= amount; to += amount; return amount;
        }

        public static void CancelReceipt(CityAllocation a, string heroId, string disposition)
        {
            // Repeated cancels do nothing, so the recorded hero, refund total and disposition keep
            // their first values.
            if (a.Cancelled) return;
            a.Cancelled = true; a.RefundHeroId = heroId; a.RefundTotal = a.ReservedCash; a.Disposition = disposition;
        }

        public static int RefundCity(CityAllocation a, ref int heroGold)
        {
            // Refunds only cancelled shares that have a hero to pay. Like Recall, it may be
            // partial and can be called again.
            if (!a.Cancelled || string.IsNullOrEmpty(a.RefundHeroId)) return 0;
            int refunded = TransferAvailable(ref a.ReservedCash, ref heroGold);
            a.Refunded = checked(a.Refunded + refunded); return refunded;
        }

        public static void DisposeReceipt(NationalOrder o, CityAllocation a, List<Stock> to)
        {
            if (!a.Cancelled || a.Ready <= 0 || string.IsNullOrEmpty(a.Disposition)) return;
            // Never moves more than the imported stock actually holds, even if Ready is larger.
            int amount = Math.Min(a.Ready, Inventory.Count(o.Imported, o.ItemId)); if (amount <= 0) return;
            Inventory.Move(o.Imported, to, o.ItemId, amount); a.Ready -= amount; a.Disposed = checked(a.Disposed + amount);
        }

        /// <summary>
        /// True while any money tied to the order is still held, whether in order escrow,
        /// procurement, supply escrow, a town's supply due, or a recipient town's reservation.
        /// </summary>
        public static bool HasPendingFunds(NationalOrder o) { return o.Escrow > 0 || o.ProcurementCash > 0 || o.SupplyEscrow > 0 || o.Supply.Any(a => a.SupplyDue > 0) || o.Recipients.Any(a => a.ReservedCash > 0); }
        /// <summary>
        /// A claim exists when the house is the seller on an order whose buyer escrow is still
        /// held, or when a cancelled recipient share still holds reserved cash.
        /// </summary>
        public static bool EstateHasThirdPartyClaims(NationalHouse h, IEnumerable<NationalOrder> orders) { return orders.Where(o => o.BuyerId == h.KingdomId || o.SellerId == h.KingdomId).Any(o => (o.BuyerId != h.KingdomId && o.Escrow > 0) || o.Recipients.Any(a => a.Cancelled && a.ReservedCash > 0)); }

        public static void ClearPickupForMarket(CityAllocation a, LogisticsTrip t, int physicalCargo)
        {
            if (t.ReservationReleased) return;
            // Units still at the house return to Ready. physicalCargo can only cover units that
            // have left the house.
            int stock = PickupStockAtHouse(t), reserved = t.ReservedQuantity > 0 ? t.ReservedQuantity : t.Quantity;
            if (physicalCargo < 0 || physicalCargo > reserved - stock) throw new InvalidOperationException("清算货量超过提货预留。");
            // ReleasePickup with zero delivered books every unit not at the house as Lost, and the
            // cargo cleared to market then moves from Lost to Disposed. Example: reserved 10, 4 at
            // house, cargo 6 gives Ready +4, Lost +6 then -6, Disposed +6.
            ReleasePickup(a, t, 0, stock); a.Lost -= physicalCargo; a.Disposed = checked(a.Disposed + physicalCargo);
        }

        public static bool SellMarketUnit(NationalMarketBatch batch, string itemId, int price, ref int marketCash, ref int proceeds, out Stock sold)
        {
            // Sets the out value first so it is null on every false return.
            sold = null;
            // Fails without changing anything on a non-positive price, too little buyer cash, a
            // proceeds overflow, or no stock of the item.
            if (price <= 0 || marketCash < price || proceeds < 0 || int.MaxValue - proceeds < price || Inventory.Count(batch.Stock, itemId) <= 0) return false;
            sold = Inventory.Take(batch.Stock, itemId, 1); marketCash -= price; proceeds += price; batch.Sold++; batch.Revenue = checked(batch.Revenue + price); return true;
        }

        public static void Validate(NationalHouse house)
        {
            // InitialCapitalPaid must lie between 0 and the initial capital, and must equal it
            // exactly once the grant is flagged.
            if (house.Cash < 0 || house.InitialCapitalPaid < 0 || house.InitialCapitalPaid > NationalEscortRules.InitialCapital || (house.InitialCapitalGranted && house.InitialCapitalPaid != NationalEscortRules.InitialCapital)) throw new InvalidOperationException("国家商行余额或初始拨款记录无效。");
            Inventory.Validate(house.Stock);
        }
        public static void Validate(NationalOrder order)
        {
            if (string.IsNullOrEmpty(order.Id) || order.Quantity <= 0 || order.UnitPrice <= 0 || order.Escrow < 0 || order.ProcurementCash < 0 || order.SupplyEscrow < 0 || order.Accepted < 0 || order.Accepted > order.Quantity || order.Refunded < 0 || order.Refunded > order.RefundTotal) throw new InvalidOperationException("国家订单账目无效。");
            Inventory.Validate(order.Gathered); Inventory.Validate(order.Imported);
            // Supply shares and recipient shares are checked by the same rules.
            foreach (var a in order.Supply.Concat(order.Recipients))
                if (a.Quantity < 0 || a.Dispatched < 0 || a.Collected < 0 || a.Delivered < 0 || a.ReservedCash < 0 || a.Ready < 0 || a.Lost < 0 || a.Disposed < 0 || a.Refunded < 0 || a.SupplyDue < 0 || a.SupplyPaid < 0 || a.Refunded > a.RefundTotal || a.Delivered > a.Quantity || a.Collected > a.Quantity) throw new InvalidOperationException("城市物流份额无效。");
        }

        public static void Activate(NationalOrder order, NationalHouse buyer, NationalHouse seller, IList<Depot> cities)
        {
            // Requires distinct buyer and seller, unused procurement cash, and recipient towns
            // that are unique with positive quantities summing exactly to the order quantity. The
            // buyer identity is checked inside Approve.
            if (order == null || buyer == null || seller == null || cities == null || seller.KingdomId != order.SellerId || order.SellerId == order.BuyerId || order.ProcurementCash != 0 || order.Recipients.Any(a => a.Quantity <= 0 || string.IsNullOrEmpty(a.TownId)) || order.Recipients.Sum(a => (long)a.Quantity) != order.Quantity || order.Recipients.Select(a => a.TownId).Distinct().Count() != order.Recipients.Count) throw new InvalidOperationException("订单双方或城市分配无效。");
            int purchasePrice = checked(order.Quantity * order.UnitPrice); if (seller.Cash < purchasePrice) throw new InvalidOperationException("供货国采购周转预算不足。");
            // A town can only spend its public money, meaning Cash minus PlayerFunds. All checks
            // finish before any balance changes.
            foreach (var a in order.Recipients) { int p = checked(a.Quantity * order.UnitPrice); var city = cities.SingleOrDefault(d => d.TownId == a.TownId); if (city == null || a.ReservedCash != 0 || city.Cash - city.PlayerFunds < p) throw new InvalidOperationException("受益城市公共资金不足。"); }
            // Approve moves the buyer's payment into escrow. The seller's purchase budget is then
            // parked in ProcurementCash.
            Approve(order, buyer); seller.Cash -= purchasePrice; order.ProcurementCash = purchasePrice;
            foreach (var a in order.Recipients) { int p = checked(a.Quantity * order.UnitPrice); cities.Single(d => d.TownId == a.TownId).Cash -= p; a.ReservedCash = p; }
        }

        public static void AllocateReceipt(NationalOrder order, int actual)
        {
            if (actual < 0) throw new InvalidOperationException("到货数量无效。");
            // A town's open share is its quantity minus every unit already accounted for, floored
            // at zero.
            var remaining = order.Recipients.Select(a => new CitySupplyWeight { TownId = a.TownId, Weight = Math.Max(0, a.Quantity - a.Delivered - a.Lost - a.Dispatched - a.Ready - a.Disposed) }).ToList();
            if (actual > remaining.Sum(a => a.Weight)) throw new InvalidOperationException("到货超过城市待分发份额。");
            // Example: open shares A=6 and B=2 with 4 arrived units gives A 3 and B 1.
            foreach (var allocation in Allocate(actual, remaining)) order.Recipients.Single(a => a.TownId == allocation.TownId).Ready += allocation.Quantity;
        }

        public static void RestoreReceiptReservations(NationalOrder order, IEnumerable<LogisticsTrip> allTrips)
        {
            // Runs once per order to rebuild receipt counters from open pickup trips and imported
            // stock.
            if (order.ReceiptAllocationInitialized) return;
            var pickups = allTrips.Where(t => !t.Closed && t.OrderId == order.Id && t.Task == "提货").ToList();
            foreach (var allocation in order.Recipients)
            {
                allocation.Ready = 0;
                var trips = pickups.Where(t => t.OriginTownId == allocation.TownId).ToList();
                // A trip with no recorded reservation adopts its Quantity as its reservation.
                foreach (var t in trips) if (t.ReservedQuantity == 0) t.ReservedQuantity = t.Quantity;
                allocation.Dispatched = trips.Where(t => !t.ReservationReleased).Sum(t => t.ReservedQuantity);
            }
            int heldAtHouses = pickups.Where(t => !t.ReservationReleased).Sum(PickupStockAtHouse);
            // Units still sitting at the house for unreleased pickups are excluded before the rest
            // is spread as Ready.
            AllocateReceipt(order, Math.Max(0, Inventory.Units(order.Imported) - heldAtHouses));
            order.ReceiptAllocationInitialized = true;
        }

        public static void ReservePickup(CityAllocation a, LogisticsTrip trip, int quantity)
        {
            // A trip holds a single reservation. Reserving twice, or after release, throws.
            if (a.Cancelled || quantity <= 0 || quantity > a.Ready || trip.ReservedQuantity != 0 || trip.ReservationReleased) throw new InvalidOperationException("提货预留无效或重复。");
            a.Ready -= quantity; a.Dispatched = checked(a.Dispatched + quantity); trip.ReservedQuantity = quantity; trip.Quantity = quantity;
        }

        public static void ReleasePickup(CityAllocation a, LogisticsTrip trip, int delivered, int returnedToHouse)
        {
            if (trip.ReservationReleased) return;
            // Falls back to trip.Quantity when no reservation was recorded.
            int reserved = trip.ReservedQuantity > 0 ? trip.ReservedQuantity : trip.Quantity;
            if (delivered < 0 || returnedToHouse < 0 || delivered + returnedToHouse > reserved || delivered > a.Quantity - a.Delivered) throw new InvalidOperationException("提货清算数量无效。");
            a.Dispatched = Math.Max(0, a.Dispatched - reserved);
            a.Ready = checked(a.Ready + returnedToHouse);
            // Whatever was reserved but neither delivered nor returned counts as lost. Example:
            // reserved 10, delivered 7, returned 2 adds 1 to Lost.
            a.Lost = checked(a.Lost + reserved - delivered - returnedToHouse);
            trip.ReservationReleased = true;
        }

        public static int PickupStockAtHouse(LogisticsTrip trip)
        {
            int reserved = trip.ReservedQuantity > 0 ? trip.ReservedQuantity : trip.Quantity;
            // Before loading, the whole reservation is at the house. After loading, trip.Quantity
            // counts as carried. Example: reserved 10 with 8 loaded leaves 2.
            return trip.Loaded ? Math.Max(0, reserved - trip.Quantity) : reserved;
        }

        public static int CheckCityReceipt(NationalOrder order, CityAllocation allocation, NationalHouse buyer, int quantity)
        {
            // Only validates and returns the payment. Nothing is changed here.
            if (allocation.Cancelled || buyer == null || buyer.KingdomId != order.BuyerId || quantity <= 0 || quantity > allocation.Quantity - allocation.Delivered) throw new InvalidOperationException("城市收货数量或付款国家无效。");
            int payment = checked(quantity * order.UnitPrice); if (payment > allocation.ReservedCash) throw new InvalidOperationException("城市提货预留不足。");
            // checked throws if the buyer's cash plus the payment would overflow.
            int finalBalance = checked(buyer.Cash + payment); if (finalBalance < 0) throw new InvalidOperationException("国家商行余额无效。");
            return payment;
        }

        public static void CheckSupplyPayment(NationalOrder order, Depot city, int quantity)
        {
            // The town must hold enough units, and the payment must fit within ProcurementCash.
            if (quantity <= 0 || order.UnitPrice <= 0 || Inventory.Count(city.Stock, order.ItemId) < quantity) throw new InvalidOperationException("城市供货数量无效。");
            int payment = checked(quantity * order.UnitPrice); if (payment > order.ProcurementCash) throw new InvalidOperationException("国家采购预留不足。");
            // PlayerFunds must stay within 0 and Cash.
            int finalPublic = checked(city.Cash + payment); if (finalPublic < 0 || city.PlayerFunds < 0 || city.PlayerFunds > city.Cash) throw new InvalidOperationException("城市资金归属无效。");
        }

        public static Stock PurchaseSupply(NationalOrder order, Depot city, int quantity)
        {
            CheckSupplyPayment(order, city, quantity);
            // Works on a copied stock list and commits it, with the cash changes, only after Take
            // and Receive succeed.
            var stock = city.Stock.Select(s => new Stock { ItemId = s.ItemId, Source = s.Source, Quantity = s.Quantity, Basis = s.Basis, PlayerShare = s.PlayerShare }).ToList();
            var sold = Inventory.Take(stock, order.ItemId, quantity);
            int payment = checked(quantity * order.UnitPrice);
            int cash = city.Cash, funds = city.PlayerFunds;
            CityModel.Receive(ref cash, ref funds, payment, sold.PlayerShare);
            city.Stock = stock; city.Cash = cash; city.PlayerFunds = funds;
            // PurchaseSupply pays the town at once, unlike TakeSupplyForDelivery.
            order.ProcurementCash -= payment;
            return sold;
        }

        public static Stock TakeSupplyForDelivery(NationalOrder order, Depot city, CityAllocation allocation, int quantity)
        {
            // The stock goes at once, but payment moves from ProcurementCash into SupplyEscrow and
            // the town's SupplyDue, awaiting SettleSupply or RefundSupplyEscrow.
            CheckSupplyPayment(order, city, quantity);
            if (allocation == null || allocation.Cancelled) throw new InvalidOperationException("供货城市份额无效。");
            var stock = city.Stock.Select(s => new Stock { ItemId = s.ItemId, Source = s.Source, Quantity = s.Quantity, Basis = s.Basis, PlayerShare = s.PlayerShare }).ToList();
            var sold = Inventory.Take(stock, order.ItemId, quantity);
            int payment = checked(quantity * order.UnitPrice);
            city.Stock = stock;
            order.ProcurementCash = checked(order.ProcurementCash - payment);
            order.SupplyEscrow = checked(order.SupplyEscrow + payment);
            allocation.SupplyDue = checked(allocation.SupplyDue + payment);
            return sold;
        }

        public static int SettleSupply(NationalOrder order, CityAllocation allocation, Depot city, int accepted, int reserved)
        {
            // reserved is the escrowed unit count being settled. Only accepted units are paid to
            // the town, and the rest goes back to procurement. Example: UnitPrice 5, reserved 10,
            // accepted 8 gives escrow -50, town +40, procurement +10.
            if (allocation == null || accepted < 0 || reserved < accepted || order == null || city == null) throw new InvalidOperationException("供货验收数量无效。");
            int reservedPayment = checked(reserved * order.UnitPrice), acceptedPayment = checked(accepted * order.UnitPrice);
            int refund = checked(reservedPayment - acceptedPayment);
            // Throws and leaves the escrow untouched when the share or the order holds too little.
            if (allocation.SupplyDue < reservedPayment || order.SupplyEscrow < reservedPayment) throw new InvalidOperationException("供货托管款不足，保留待结算。");
            // Computed before any change, so an overflow throws with nothing altered.
            int finalPublic = checked(city.Cash + acceptedPayment);
            order.SupplyEscrow -= reservedPayment;
            order.ProcurementCash = checked(order.ProcurementCash + refund);
            allocation.SupplyDue -= reservedPayment;
            allocation.SupplyPaid = checked(allocation.SupplyPaid + acceptedPayment);
            city.Cash = finalPublic;
            return acceptedPayment;
        }

        public static void RefundSupplyEscrow(NationalOrder order, CityAllocation allocation)
        {
            // Returns the town's whole SupplyDue to procurement, capped by the order's escrow.
            // Example: due 30 with escrow 20 refunds 20 and leaves 10 due.
            if (order == null || allocation == null || allocation.SupplyDue <= 0) return;
            int refund = allocation.SupplyDue;
            if (order.SupplyEscrow < refund) refund = order.SupplyEscrow;
            order.SupplyEscrow -= refund;
            order.ProcurementCash = checked(order.ProcurementCash + refund);
            allocation.SupplyDue -= refund;
        }
    }
}
