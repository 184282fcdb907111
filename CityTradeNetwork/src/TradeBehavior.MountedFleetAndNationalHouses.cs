/*
 * Handles two features: upgraded mounted caravans, and one national trade house per kingdom. A
 * mounted caravan merges its escorts into one mounted troop type, buys missing riders from its
 * home town's garrison with depot cash, and gets a speed bonus only while every troop in it is
 * mounted. Each refresh gives every living kingdom a house, picks its seat town and tops up its
 * cash from an AI leader. When the player leads the kingdom, they can move or fund the house and
 * propose purchase orders, which split the goods across supplying and receiving cities and open a
 * clan vote they can join before the meeting deadline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Inventory;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ScreenSystem;

namespace CityTradeNetwork
{
    public sealed partial class TradeBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Turns every non-hero troop other than the target into the target type, keeping counts,
        /// wounded and XP, and returns how many were converted. For example, 10 targets with 500 XP
        /// and 5 escorts with 300 XP become 15 targets with 800 XP, and the method returns 5. The
        /// escort list is copied with ToList because the roster changes during the loop.
        /// </summary>
        internal static int ApplyMountedTraining(TroopRoster roster, CharacterObject target)
        {
            var escorts = roster.GetTroopRoster().Where(r => !r.Character.IsHero && r.Character != target).ToList();
            long totalXp = roster.GetTroopRoster().Where(r => r.Character == target).Sum(r => (long)r.Xp) + escorts.Sum(r => (long)r.Xp);
            // The XP total is summed as a long and checked before any count changes, so when it
            // throws the roster is left as it was.
            if (totalXp > int.MaxValue) throw new InvalidOperationException("护卫经验过高，不能安全合并为同一骑兵编制；未扣费。");
            foreach (var escort in escorts) { roster.AddToCounts(escort.Character, -escort.Number, false, -escort.WoundedNumber, -escort.Xp, true, -1); roster.AddToCounts(target, escort.Number, false, escort.WoundedNumber, escort.Xp, true, -1); }
            return escorts.Sum(r => r.Number);
        }
        /// <summary>
        /// Tops up an upgraded caravan only while it is idle in its home town, out of battle, the
        /// town is not under siege and State.FindParty has no entry for it. Each outcome is written
        /// to fleet.Status.
        /// </summary>
        private void MaintainMountedCaravan(Depot d, MobileParty p)
        {
            MountedCaravan fleet = FleetProfile(p);
            var t = Place(d.TownId);
            if (fleet == null || !fleet.Upgraded || !Config.Enabled || !d.Enabled || t == null || p.CurrentSettlement != t || p.Party.MapEvent != null || t.IsUnderSiege || State.FindParty(p.StringId) != null) return;
            if (!CanManage(d)) { fleet.Status = "经营权或城镇归属已变化，暂不调用本城守军补员"; return; }
            if (State.Shipments.Any(x => x.PartyId == p.StringId && x.Charter != null && !x.Charter.Settled)) { fleet.Status = "待原受托合同押金实际结清，再补骑兵"; return; }
            // Wounded men count toward TotalManCount, so they fill places in the formation.
            int need = MountedRules.Missing(fleet.Target, p.MemberRoster.TotalManCount);
            if (need == 0) { fleet.Status = fleet.Hold ? "留城整备；编制完整（伤员仍计编制）" : "编制完整"; return; }
            var g = t.Town.GarrisonParty;
            if (g == null) { fleet.Status = "待骑兵补员：本城没有守军"; return; }
            int garrisonFloor = 50;
            // The garrison keeps at least 50 men, and wounded are excluded from the surplus. For
            // example, 120 men with 20 wounded gives 50 available.
            int available = Math.Max(0, g.MemberRoster.TotalManCount - g.MemberRoster.TotalWounded - garrisonFloor);
            int filled = 0;
            // Only non-hero mounted troops of tier 3 or 4 qualify, with tier 3 taken first. The
            // list is copied because the garrison roster is changed inside the loop.
            foreach (var r in g.MemberRoster.GetTroopRoster().Where(r => !r.Character.IsHero && r.Character.IsMounted && r.Character.Tier >= 3 && r.Character.Tier <= 4).OrderBy(r => r.Character.Tier).ToList())
            {
                float raw = TaleWorlds.CampaignSystem.Campaign.Current.Models.PartyWageModel.GetTroopRecruitmentCost(r.Character, p.Owner ?? Hero.MainHero, false).ResultNumber;
                // Skips costs that are not finite, not positive, or too large to convert to int.
                if (float.IsNaN(raw) || float.IsInfinity(raw) || raw <= 0 || raw >= 2147483648f) continue;
                int cost = (int)Math.Ceiling(raw);
                // The count is capped by the remaining need, the garrison surplus, the healthy men
                // of this type, and what the depot can pay while keeping 1000. For example, cash
                // 5000 and cost 400 allow (5000-1000)/400 = 10.
                int n = Math.Min(need, Math.Min(available, Math.Min(r.Number - r.WoundedNumber, Math.Max(0, d.Cash - 1000) / cost)));
                // A second cap keeps the town's gold from passing int.MaxValue after it is paid.
                n = Math.Min(n, (int)Math.Min(int.MaxValue, ((long)int.MaxValue - t.Town.Gold) / cost));
                if (n <= 0) continue;
                g.MemberRoster.AddToCounts(r.Character, -n);
                p.MemberRoster.AddToCounts(r.Character, n);
                int paid = n * cost;
                // Because n was limited by cash minus 1000, the payment n * cost cannot overflow.
                // The same amount leaves the depot and goes to the town's gold.
                CityModel.Spend(ref d.Cash, ref d.PlayerFunds, paid);
                t.Town.ChangeGold(paid);
                Record(d, null, t, null, "骑兵补员", n, cost, paid, paid, -paid, "真实健康中阶骑兵由本城守军调入；守城至少50人，运营金留1000；合同结算后补员");
                need -= n; available -= n; filled += n;
                if (need == 0) break;
            }
            fleet.Status = (filled > 0 ? "已补" + filled + "名骑兵；" : "") + (need > 0 ? "仍缺" + need + "人：待本城健康中阶骑兵或运营金（保留1000）" : "编制完整");
        }
        /// <summary>
        /// Matches by reference, so it is true only for the exact roster of an active, owned party
        /// listed as an upgraded fleet.
        /// </summary>
        internal bool IsMountedRoster(TroopRoster roster) => SessionReady && State.Depots.SelectMany(d => d.Fleet).Any(f => f.Upgraded && MobileParty.All.Any(p => p.IsActive && p.StringId == f.PartyId && OwnsParty(p) && object.ReferenceEquals(p.MemberRoster, roster)));
        internal float MountedSpeedBonus(MobileParty p, float speed)
        {
            MountedCaravan fleet = FleetProfile(p);
            // Any troop entry with a positive count that is not mounted, heroes included, cancels
            // the bonus. A party at sea also gets nothing.
            return !SessionReady || !Config.Enabled || p == null || !p.IsActive || p.IsCurrentlyAtSea || fleet == null || !fleet.Upgraded || !OwnsParty(p) || p.MemberRoster.GetTroopRoster().Any(r => r.Number > 0 && !r.Character.IsMounted) ? 0 : MountedRules.SpeedBonus(speed);
        }
    public Kingdom Nation(string id) { return Kingdom.All.FirstOrDefault(k => k.StringId == id); }
    public NationalHouse House(string id) { return State.Houses.FirstOrDefault(h => h.KingdomId == id); }
    /// <summary>
    /// Only the player as leader of their own living kingdom can manage a house, and only while the
    /// house is not liquidating and the behavior has not faulted.
    /// </summary>
    public bool CanManageNational(NationalHouse house)
    {
        var k = house == null ? null : Nation(house.KingdomId);
        return SessionReady && !_faulted && k != null && !k.IsEliminated && !house.Liquidating && Clan.PlayerClan != null && Clan.PlayerClan.Kingdom == k && k.Leader == Hero.MainHero;
    }
    /// <summary>
    /// Both kingdoms must exist, be alive and be at peace, and the game's trade agreement behavior
    /// must report an agreement from seller to buyer.
    /// </summary>
    private bool TreatyValid(string sellerId, string buyerId)
    {
        var seller = Nation(sellerId);
        var buyer = Nation(buyerId);
        if (seller == null || buyer == null || seller.IsEliminated || buyer.IsEliminated || FactionManager.IsAtWarAgainstFaction(seller, buyer)) return false;
        var behavior = Campaign.Current.GetCampaignBehavior<ITradeAgreementsCampaignBehavior>();
        return behavior != null && behavior.HasTradeAgreement(seller, buyer, out _);
    }
    /// <summary>
    /// Membership follows the town's current map faction, so captured towns drop out at once.
    /// </summary>
    private IEnumerable<Depot> NationalCities(string id) { return State.Depots.Where(d => { var t = Place(d.TownId); return t != null && t.IsTown && t.MapFaction != null && t.MapFaction.StringId == id; }); }
    /// <summary>
    /// Runs over each living kingdom and creates a missing house. The seat is re-chosen when it is
    /// gone, foreign, or the leader changed to someone other than the player.
    /// </summary>
    private void RefreshHouses()
    {
        foreach (var k in Kingdom.All.Where(k => !k.IsEliminated))
        {
            var h = House(k.StringId);
            if (h == null) State.Houses.Add(h = new NationalHouse { KingdomId = k.StringId });
            NationalEscortRules.SeedHouse(h);
            var cities = k.Settlements.Where(s => s.IsTown).ToList();
            var current = Place(h.TownId);
            if (current != null && current.IsTown) h.LastTownId = current.StringId;
            bool leaderChanged = h.LeaderId != (k.Leader == null ? null : k.Leader.StringId);
            if (current == null || current.MapFaction != k || (leaderChanged && k.Leader != Hero.MainHero))
            {
                // Seat preference is a town of the leader's clan, then the ruling clan, then any
                // town. Ordering by StringId keeps the choice stable between runs.
                var town = cities.Where(s => s.OwnerClan != null && k.Leader != null && s.OwnerClan.Leader == k.Leader).OrderBy(s => s.StringId).FirstOrDefault()
                    ?? cities.Where(s => s.OwnerClan == k.RulingClan).OrderBy(s => s.StringId).FirstOrDefault()
                    ?? cities.OrderBy(s => s.StringId).FirstOrDefault();
                h.TownId = town == null ? null : town.StringId;
            }
            h.LeaderId = k.Leader == null ? null : k.Leader.StringId;
            if (h.TownId != null) h.LastTownId = h.TownId;
            h.Status = h.TownId == null ? "无合法城市，暂停新交接" : (h.Cash == 0 ? "待投入资金" : "运行");
            // An AI leader funds the house up to 100000, paying only from gold above 100000. For
            // example, with house cash 40000 and leader gold 130000, min(60000, 30000) = 30000
            // moves.
            if (k.Leader != null && k.Leader != Hero.MainHero && h.Cash < 100000 && k.Leader.Gold > 100000)
            {
                int amount = Math.Min(100000 - h.Cash, k.Leader.Gold - 100000);
                k.Leader.ChangeHeroGold(-amount);
                h.Cash = checked(h.Cash + amount);
            }
        }
    }
    public void MoveNationalHouse(NationalHouse house, string townId)
    {
        var t = Place(townId);
        if (!CanManageNational(house) || t == null || !t.IsTown || t.MapFaction != Nation(house.KingdomId)) throw new InvalidOperationException("只有国家领袖可将商行迁往本国城市。");
        house.TownId = townId; house.LastTownId = townId;
        Log.Write("NATIONAL RELOCATE kingdom=" + house.KingdomId + " town=" + townId);
    }
    /// <summary>
    /// The checked addition and the gold check both run before any gold is taken, so a failure
    /// leaves both balances unchanged.
    /// </summary>
    public void FundNationalHouse(NationalHouse house, string text)
    {
        if (!CanManageNational(house)) throw new InvalidOperationException("只有国家领袖可以投入国库。");
        int a = DepotFinance.ParseAmount(text);
        int next = checked(house.Cash + a);
        if (Hero.MainHero.Gold < a) throw new InvalidOperationException("个人金币不足。");
        Hero.MainHero.ChangeHeroGold(-a);
        house.Cash = next;
    }
    /// <summary>
    /// Requires leader rights and a valid treaty from seller to buyer, then builds the order
    /// through CreateDemandOrder with a null final argument.
    /// </summary>
    public NationalOrder ProposeNationalOrder(NationalHouse buyer, string sellerId, string itemId, int quantity, int price)
    {
        if (!CanManageNational(buyer) || !TreatyValid(sellerId, buyer.KingdomId)) throw new InvalidOperationException("需国家领袖权限及有效贸易协定。");
        return CreateDemandOrder(buyer, sellerId, itemId, quantity, price, null);
    }
    /// <summary>
    /// Validates everything before adding to State.NationalOrders, so a throw leaves no order
    /// behind. Only one unfinished batch is allowed per seller-buyer direction.
    /// </summary>
    private NationalOrder CreateNationalProposal(NationalHouse buyer, string sellerId, string itemId, int quantity, int price)
    {
        var seller = House(sellerId);
        ItemObject item = Item(itemId);
        if (seller == null || seller.TownId == null || buyer.TownId == null || !IsTradeItem(item) || (!item.IsTradeGood && !item.IsFood) || quantity <= 0 || quantity > 10000 || price <= 0) throw new InvalidOperationException("货单商品、数量、价格或商行驻地无效。");
        int gross = checked(quantity * price);
        if (buyer.Cash < gross) throw new InvalidOperationException("国家采购预算不足。");
        if (State.NationalOrders.Any(existing => !existing.Closed && !existing.Recalled && existing.SellerId == sellerId && existing.BuyerId == buyer.KingdomId && existing.Accepted < existing.Quantity)) throw new InvalidOperationException("该方向已有待执行批次。");
        // A receiving city qualifies when its public funds (cash minus player funds) cover at
        // least one unit. Its weight is its remaining need, capped at 10000.
        var recipients = NationalCities(buyer.KingdomId).Where(d => d.Cash - d.PlayerFunds >= price).Select(d => new CitySupplyWeight { TownId = d.TownId, Weight = Math.Min(10000, NeedForNational(d, itemId)) }).ToList();
        var supply = NationalCities(sellerId).Select(d => new CitySupplyWeight { TownId = d.TownId, Weight = SupplyWeight(seller, d, itemId) }).ToList();
        // The delivery deadline is 168 * 6 = 1008 hours. Clans may vote for 48 hours.
        var order = new NationalOrder { Id = "ctn_order_" + Guid.NewGuid().ToString("N"), SellerId = sellerId, BuyerId = buyer.KingdomId, ItemId = itemId, Quantity = quantity, UnitPrice = price, Transport = buyer.Transport, CreatedHour = Hour, Deadline = Hour + 168 * 6, MeetingDeadline = Hour + 48, Supply = NationalRules.Allocate(quantity, supply), Recipients = NationalRules.Allocate(quantity, recipients), ReceiptAllocationInitialized = true };
        if (!order.Supply.Any() || !order.Recipients.Any()) throw new InvalidOperationException("没有可供货或有需求的受益城市。");
        foreach (var a in order.Recipients)
        {
            var d = GetDepot(Place(a.TownId), true);
            // The product is taken as a long so large allocations cannot overflow before the
            // check.
            if ((long)a.Quantity * price > d.Cash - d.PlayerFunds) throw new InvalidOperationException("受益城市公共资金无法承担已分配货款，请缩小本批数量。");
        }
        AddNationalVotes(order, Nation(buyer.KingdomId), order.Votes, false); AddNationalVotes(order, Nation(sellerId), order.SellerVotes, true);
        State.NationalOrders.Add(order); return order;
    }
    private int SupplyWeight(NationalHouse h, Depot d, string itemId)
    {
        // A manual weight for the town wins, either for this item or with an empty item id meaning
        // all items.
        var w = h.Weights.FirstOrDefault(x => x.TownId == d.TownId && (x.ItemId == itemId || string.IsNullOrEmpty(x.ItemId)));
        if (w != null) return w.Weight;
        var t = Place(d.TownId);
        ItemObject item = Item(itemId);
        int need = d.Needs.Where(n => n.ItemId == itemId).Sum(n => n.Target);
        // The surplus is depot stock above need plus market stock above the larger of reserve and
        // need. For example, stock 30, need 10, market 50, reserve 20 gives 20 + 30 = 50.
        int townCount = t == null || item == null ? 0 : Math.Max(0, t.ItemRoster.GetItemNumber(item) - Math.Max(d.Reserve, need));
        return Math.Min(10000, Math.Max(0, Inventory.Count(d.Stock, itemId) - need) + townCount);
    }
    private int NeedForNational(Depot d, string itemId)
    {
        var t = Place(d.TownId); ItemObject item = Item(itemId); int target = d.Needs.Where(n => n.ItemId == itemId).Sum(n => n.Target);
        // Undelivered amounts already allocated to this town by open orders for the item are
        // counted, so the need is not requested twice.
        int open = State.NationalOrders.Where(o => !o.Recalled && !o.Closed && o.ItemId == itemId).Sum(o => o.Recipients.Where(a => a.TownId == d.TownId).Sum(a => Math.Max(0, a.Quantity - a.Delivered)));
        return Accounting.RemainingNeed(target, item == null || t == null ? 0 : t.ItemRoster.GetItemNumber(item), Inventory.Count(d.Stock, itemId), open);
    }
    private void AddNationalVotes(NationalOrder order, Kingdom k, List<TradeVote> votes, bool selling)
    {
        if (k == null) return;
        // The player's clan is skipped and votes separately through CastNationalVote. Vote weight
        // is the clan tier, at least 1.
        foreach (var clan in k.Clans.Where(c => !c.IsEliminated && !c.IsUnderMercenaryService))
        {
            if (clan == Clan.PlayerClan) continue;
            // A clan supports when it owns a town in its own side's allocation, or when it is the
            // ruling clan.
            bool involved = (selling ? order.Supply : order.Recipients).Any(a => Place(a.TownId) != null && Place(a.TownId).OwnerClan == clan);
            votes.Add(new TradeVote { ClanId = clan.StringId, Weight = Math.Max(1, clan.Tier), Supports = involved || clan == k.RulingClan });
        }
    }
    public void CastNationalVote(NationalOrder order, bool supports)
    {
        var clan = Clan.PlayerClan;
        // Voting is closed for demand mandates, once the order is decided, recalled or closed, or
        // after the meeting deadline.
        if (clan == null || clan.Kingdom == null || order.DemandMandate || order.Approved || order.Recalled || order.Closed || Hour > order.MeetingDeadline) throw new InvalidOperationException("本次议事已关闭或没有参会资格。");
        var list = clan.Kingdom.StringId == order.BuyerId ? order.Votes : clan.Kingdom.StringId == order.SellerId ? order.SellerVotes : null;
        if (list == null) throw new InvalidOperationException("不是本次议事参与国。");
        // Any earlier vote by the clan is removed first, so voting again replaces it.
        list.RemoveAll(v => v.ClanId == clan.StringId);
        list.Add(new TradeVote { ClanId = clan.StringId, Supports = supports, Weight = Math.Max(1, clan.Tier) });
    }
    }
}
