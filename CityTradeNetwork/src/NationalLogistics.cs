/*
 * Serializable logistics records: a trip carrying phase, status, cargo, money, escort data and a
 * manifest of per-order cargo lines, each line tracking reservation, loading, handover and
 * release, plus a market batch of stock sold in one town. As with the other domain types, only
 * members marked JsonProperty persist, and lists start empty.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
namespace CityTradeNetwork
{
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class LogisticsTrip {
        /// <summary>
        /// A new trip starts on the outbound phase with a waiting-to-depart status and automatic
        /// transport.
        /// </summary>
        [JsonProperty]public string Id,PartyId,OrderId,KingdomId,OriginTownId,TargetTownId,Phase="去程",Status="待出发",Task,Transport="自动";
        [JsonProperty]public string FoodTownId;[JsonProperty]public bool FoodDone;[JsonProperty]public bool Returning,Closed;
        /// <summary>
        /// LastProgress, LastX and LastY keep the trip's last recorded progress and position.
        /// </summary>
        [JsonProperty]public bool Loaded,Recalled;[JsonProperty]public int Quantity,Cash,AssetCash;[JsonProperty]public double LastProgress,LastX,LastY;[JsonProperty]public string LeaderId;
        /// <summary>
        /// OriginalPeople, WagesPaid and ReservedQuantity are stored per trip alongside
        /// StartedHour.
        /// </summary>
        [JsonProperty]public int RecoveryAttempts;[JsonProperty]public double StartedHour; [JsonProperty]public int OriginalPeople,WagesPaid,ReservedQuantity;
        [JsonProperty]public List<Stock> Cargo=new List<Stock>(),OperatingStock=new List<Stock>();
        /// <summary>
        /// Each manifest line names an order and an item with its own reserved and loaded
        /// quantities.
        /// </summary>
        [JsonProperty]public List<NationalCargoAllocation> Manifest=new List<NationalCargoAllocation>();
        [JsonProperty]public bool ReservationReleased,HandoverDone;[JsonProperty]public double NextDispatchHour;
        /// <summary>
        /// Escort holds the contract; EscortOfferUntil and EscortOfferMade keep offer timing apart
        /// from the contract itself.
        /// </summary>
        [JsonProperty]public bool EstateSettled;[JsonProperty]public bool AssetCustody;[JsonProperty]public NationalEscortContract Escort;[JsonProperty]public double EscortOfferUntil;[JsonProperty]public bool EscortOfferMade;
        [JsonProperty]public bool EscortNoticeSent;
    }
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class NationalCargoAllocation
    {
        [JsonProperty]public string OrderId,ItemId;[JsonProperty]public int Quantity,Reserved,LoadedQuantity;
        [JsonProperty]public bool Loaded,Handovered,Released;
    }
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class NationalMarketBatch {
        [JsonProperty]public string Id,KingdomId,TownId,Reason;
        /// <summary>
        /// Sold and Revenue are long while Cash stays int.
        /// </summary>
        [JsonProperty]public long Sold,Revenue;[JsonProperty]public int Cash;
        [JsonProperty]public List<Stock> Stock=new List<Stock>();
    }
}
