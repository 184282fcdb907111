// Stand-in for the game's API: settlements, towns, villages, markets and workshops (TaleWorlds.CampaignSystem.Settlements).
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements.Workshops;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem.Settlements
{
    /// <summary>A point on the map; land unless it is at sea.</summary>
    public struct CampaignVec2
    {
        public Vec2 Vec; public bool IsOnLand;
        public CampaignVec2(Vec2 vec, bool isOnLand = true) { Vec = vec; IsOnLand = isOnLand; }
        public Vec2 ToVec2() { return Vec; }
        public static Vec2 operator -(CampaignVec2 a, CampaignVec2 b) { return a.Vec - b.Vec; }
    }

    public sealed class Settlement : MBObjectBase
    {
        public TextObject Name { get; set; }
        public CampaignVec2 Position { get; set; }
        /// <summary>
        /// This stub returns the settlement's own position; the game keeps a separate gate position
        /// for each settlement.
        /// </summary>
        public CampaignVec2 GatePosition { get { return Position; } }
        public Vec2 GetPosition2D { get { return Position.Vec; } }
        public bool HasPort { get; set; }
        public bool IsUnderSiege { get; set; }
        public Town Town { get; internal set; }
        public Village Village { get; internal set; }
        public bool IsTown { get { return Town != null; } }
        public bool IsVillage { get { return Village != null; } }
        public SettlementComponent SettlementComponent { get { return (SettlementComponent)Town ?? Village; } }
        public ItemRoster ItemRoster { get; } = new ItemRoster();
        public Clan OwnerClan { get; set; }
        public Hero Owner { get { return OwnerClan == null ? null : OwnerClan.Leader; } }
        public IFaction MapFaction { get { return OwnerClan == null ? null : OwnerClan.MapFaction; } }
        public CultureObject Culture { get; set; }
        public PartyBase Party { get; }
        public List<Hero> Notables { get; } = new List<Hero>();
        public Settlement() { Party = new PartyBase(this); }
        public static Settlement CurrentSettlement { get { return MobileParty.MainParty == null ? null : MobileParty.MainParty.CurrentSettlement; } }
        public static MBReadOnlyList<Settlement> All { get { return MBObjectManager.Instance.GetObjectTypeList<Settlement>(); } }
        public static Settlement Find(string id) { return MBObjectManager.Instance.GetObject<Settlement>(id); }
    }

    /// <summary>A settlement's treasury and market. The price of an item follows the market's supply of it.</summary>
    public abstract class SettlementComponent
    {
        public Settlement Settlement { get; internal set; }
        public int Gold { get; set; }
        public void ChangeGold(int change) { Gold = (int)Math.Max(0, Math.Min(int.MaxValue, (long)Gold + change)); }

        /// <summary>1 at the normal stock of 20 units, dearer as stock falls, cheaper as it grows, within 0.4..3.</summary>
        public float GetItemPriceIndex(ItemObject item)
        {
            int stock = Settlement.ItemRoster.GetItemNumber(item);
            // The index comes only from this settlement's own stock of the item, through this
            // fixed curve; the game derives it from the town market's supply and demand data. For
            // example, 5 units give 30 / 15 = 2, and 50 units give 0.5.
            return (float)Math.Max(0.4, Math.Min(3.0, 30.0 / (stock + 10.0)));
        }

        /// <summary>What the market asks from a buyer, or pays a seller (a tenth less).</summary>
        public int GetItemPrice(ItemObject item, MobileParty tradingParty = null, bool isSelling = false)
        {
            // The tradingParty argument is ignored in this stub; in the game, the trading party's
            // trade skill and perks change the price, through the game's price-factor model.
            if (item == null) return 0;
            double price = item.Value * GetItemPriceIndex(item) * (isSelling ? 0.9 : 1.0);
            return Math.Max(1, (int)Math.Round(price));
        }
    }

    public sealed class SellLog
    {
        public ItemCategory Category { get; } public int Number { get; }
        public SellLog(ItemCategory category, int number) { Category = category; Number = number; }
    }

    public sealed class Town : SettlementComponent
    {
        public float Prosperity { get; set; }
        public float FoodStocks { get; set; }
        /// <summary>The food change of the last day.</summary>
        public float FoodChange { get; set; }
        public MobileParty GarrisonParty { get; set; }
        public List<Workshop> Workshops { get; } = new List<Workshop>();
        /// <summary>What the market sold to its people on the last day.</summary>
        public List<SellLog> SoldItems { get; } = new List<SellLog>();
        public float GetItemCategoryPriceIndex(ItemCategory category)
        {
            var items = Settlement.ItemRoster.Where(e => e.EquipmentElement.Item.ItemCategory == category).ToList();
            return items.Count == 0 ? 3f : items.Average(e => GetItemPriceIndex(e.EquipmentElement.Item));
        }
        public static MBReadOnlyList<Town> AllTowns { get { return new MBReadOnlyList<Town>(Settlement.All.Where(s => s.IsTown).Select(s => s.Town)); } }
    }

    public sealed class VillageType : MBObjectBase
    {
        public List<ValueTuple<ItemObject, float>> Productions { get; } = new List<ValueTuple<ItemObject, float>>();
    }

    public sealed class Village : SettlementComponent
    {
        public enum VillageStates { Normal, BeingRaided, Looted }
        public Settlement Bound { get; set; }
        public VillageType VillageType { get; set; }
        public VillageStates VillageState { get; set; }
        public bool IsDeserted { get; set; }
    }
}

namespace TaleWorlds.CampaignSystem.Settlements.Workshops
{
    public sealed class WorkshopType : MBObjectBase
    {
        public sealed class Production
        {
            public List<ValueTuple<ItemCategory, int>> Inputs { get; } = new List<ValueTuple<ItemCategory, int>>();
            public List<ValueTuple<ItemCategory, int>> Outputs { get; } = new List<ValueTuple<ItemCategory, int>>();
        }
        public TextObject Name { get; set; }
        public List<Production> Productions { get; } = new List<Production>();
        public static MBReadOnlyList<WorkshopType> All { get { return MBObjectManager.Instance.GetObjectTypeList<WorkshopType>(); } }
    }

    public sealed class Workshop
    {
        public Settlement Settlement { get; }
        public WorkshopType WorkshopType { get; set; }
        public Hero Owner { get; set; }
        public string Tag { get; }
        public TextObject Name { get { return WorkshopType == null ? new TextObject(Tag) : WorkshopType.Name; } }
        public Workshop(Settlement settlement, string tag) { Settlement = settlement; Tag = tag; }
    }
}
