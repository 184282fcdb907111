/*
 * Serializable kingdom-level trade data: a trade house holding cash, stock, per-town supply
 * weights and transport assets, a consignment stock list, and national orders that split
 * quantities over supplying and receiving cities and record clan votes. Every class opts in to
 * Json.NET, so only members marked JsonProperty persist; initializers give defaults for objects
 * built in code and for properties absent from saved data, and list fields start empty rather than
 * null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CityTradeNetwork
{
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class NationalHouse {
        /// <summary>
        /// Status starts at the awaiting-funds value; InitialCapitalGranted and InitialCapitalPaid
        /// track the opening capital separately from Cash.
        /// </summary>
        [JsonProperty]public string KingdomId,TownId,LeaderId,Status="待投入资金";[JsonProperty]public int Cash;[JsonProperty]public bool InitialCapitalGranted;
        /// <summary>
        /// Automatic orders and dispatch default to on, and transport defaults to automatic.
        /// </summary>
        [JsonProperty]public int InitialCapitalPaid;[JsonProperty]public bool AutoOrders=true,DispatchEnabled=true;[JsonProperty]public double LastOrderHour;[JsonProperty]public bool Liquidating;[JsonProperty]public string LiquidationTownId,LastTownId;[JsonProperty]public string Transport="自动";[JsonProperty]public List<Stock> Stock=new List<Stock>();
        [JsonProperty]public List<CitySupplyWeight> Weights=new List<CitySupplyWeight>();[JsonProperty]public List<TransportAsset> Assets=new List<TransportAsset>();
    }
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class TransportAsset
    {
        /// <summary>
        /// Count and Wounded are separate tallies held by one character in one town.
        /// </summary>
        [JsonProperty]public string CharacterId,TownId;[JsonProperty]public int Count;[JsonProperty]public int Wounded;[JsonProperty]public int Xp;
    }
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class NationalConsignment {
        [JsonProperty]public string KingdomId;
        [JsonProperty]public List<Stock> Stock=new List<Stock>();
    }
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class CitySupplyWeight { [JsonProperty]public string TownId,ItemId;[JsonProperty]public int Weight=100; }

    [JsonObject(MemberSerialization.OptIn)]
    public sealed class CityAllocation {
        /// <summary>
        /// Counters track one city's share of an order; MixedLoadRules.SupplyRemaining takes
        /// Quantity minus Collected, Dispatched and Lost.
        /// </summary>
        [JsonProperty]public string TownId;[JsonProperty]public int Quantity,Collected,Delivered,ReservedCash,Dispatched,Ready,Lost,SupplyDue,SupplyPaid;[JsonProperty]public bool Cancelled;[JsonProperty]public string RefundHeroId,Disposition;
        [JsonProperty]public int RefundTotal,Refunded,Disposed;
    }
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class NationalOrder {
        /// <summary>
        /// Status starts at the awaiting-council value, and Kind and Transport default like the
        /// demand and house records.
        /// </summary>
        [JsonProperty]public string Id,Kind="贸易",SellerId,BuyerId,ItemId,Status="待议事",Transport="自动",BatchId;[JsonProperty]public bool BatchRequired,BatchLaunched;[JsonProperty]public int Quantity,UnitPrice,Collected,Accepted;
        /// <summary>
        /// SellerApproved and BuyerApproved record each side's consent separately before
        /// MeetingDeadline.
        /// </summary>
        [JsonProperty]public int Escrow,ProcurementCash,SupplyEscrow;[JsonProperty]public bool Approved,Recalled,Closed,DemandMandate;[JsonProperty]public double CreatedHour,Deadline;[JsonProperty]public string LeaderId;[JsonProperty]public bool SellerApproved,BuyerApproved;[JsonProperty]public double MeetingDeadline;
        [JsonProperty]public bool ReceiptAllocationInitialized;
        /// <summary>Campaign hour at which both sides approved the order and its funds were reserved.</summary>
        [JsonProperty]public double ApprovedAt;
        /// <summary>
        /// Supply lists sending cities and Recipients receiving cities, both as CityAllocation
        /// rows.
        /// </summary>
        [JsonProperty]public List<CityAllocation> Supply=new List<CityAllocation>();
        [JsonProperty]public List<CityAllocation> Recipients=new List<CityAllocation>();[JsonProperty]public List<TradeVote> Votes=new List<TradeVote>();
        /// <summary>
        /// Seller-side votes are kept apart from Votes.
        /// </summary>
        [JsonProperty]public List<TradeVote> SellerVotes=new List<TradeVote>();
        [JsonProperty]public List<Stock> Gathered=new List<Stock>(),Imported=new List<Stock>();
        /// <summary>
        /// Version starts at 1 for new orders and for saved data lacking the field.
        /// </summary>
        [JsonProperty]public int Version=1,RefundTotal,Refunded;
    }
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class TradeVote { [JsonProperty]public string ClanId;[JsonProperty]public bool Supports;[JsonProperty]public int Weight=1; }
}
