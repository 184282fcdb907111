/*
 * Holds the whole saved trade state as public fields that Newtonsoft.Json writes and reads.
 * Deserialize accepts only Schema 1, fills a missing reputation map, runs Validate, and then marks
 * depots with no Purchased value as purchased. Validate throws on the first inconsistency it finds
 * among reputation, consumption, national houses, logistics trips, markets, orders, depots and
 * shipments. For mixed-cargo trips it instead repairs manifest entries in place and flags bad ones
 * through the trip status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
namespace CityTradeNetwork{public sealed class TradeState{
 /// <summary>
 /// Schema defaults to 1, the only value Deserialize accepts.
 /// </summary>
 public int CityModel;public long Sequence;public bool Initialized;public int PrunedEntries;public int NationalEscortReputation;public int CityEscortReputation;public int Schema=1;
 public List<Depot> Depots=new List<Depot>();public List<Shipment> Shipments=new List<Shipment>();public List<LedgerEntry> Ledger=new List<LedgerEntry>();
 public int PrunedThroughQuarter=-1,LastSnapshotQuarter=-1;public List<QuarterSnapshot> Snapshots=new List<QuarterSnapshot>();
 public List<NationalHouse> Houses=new List<NationalHouse>();public List<NationalMarketBatch> NationalMarkets=new List<NationalMarketBatch>();
 public List<NationalOrder> NationalOrders=new List<NationalOrder>();public List<LogisticsTrip> Logistics=new List<LogisticsTrip>();
 /// <summary>
 /// ConsumptionStartedHour starts at -1, the lowest value Validate allows.
 /// </summary>
 public Dictionary<string,int> CityEscortReputationByKingdom=new Dictionary<string,int>();public double ConsumptionStartedHour=-1;
 public List<CityConsumptionState> CityConsumption=new List<CityConsumptionState>();public List<NationalDemand> NationalDemands=new List<NationalDemand>();
 /// <summary>
 /// FindParty skips closed shipments; Validate allows at most one open shipment per party, so the
 /// match is unique.
 /// </summary>
 public Depot FindDepot(string id){return Depots.FirstOrDefault(d=>d.Id==id);}public Shipment FindParty(string id){return Shipments.FirstOrDefault(s=>!s.Closed&&s.PartyId==id);}
 public static string Serialize(TradeState value){return JsonConvert.SerializeObject(value);}
 /// <summary>
 /// A JSON text of "null" yields a null result and is rejected here.
 /// </summary>
 public static TradeState Deserialize(string value){var result=JsonConvert.DeserializeObject<TradeState>(value);if(result==null||result.Schema!=1)throw new InvalidOperationException("不支持的贸易存档版本");
  if(result.CityEscortReputationByKingdom==null)result.CityEscortReputationByKingdom=new Dictionary<string,int>();
  // The null-Purchased fill runs after Validate, so validation sees the raw value.
  result.Validate();foreach(var depot in result.Depots)if(!depot.Purchased.HasValue)depot.Purchased=true;return result;}
 public void Validate(){if(CityEscortReputation<0)throw new InvalidOperationException("城市护送信誉无效。");
  if(CityEscortReputationByKingdom!=null&&CityEscortReputationByKingdom.Any(p=>string.IsNullOrEmpty(p.Key)||p.Value<0))throw new InvalidOperationException("同势力城市信誉无效。");
  CityConsumptionRules.Validate(CityConsumption);NationalDemandRules.Validate(NationalDemands);
  if(!CityConsumptionRules.Finite(ConsumptionStartedHour)||ConsumptionStartedHour<-1)throw new InvalidOperationException("城市消费启用时间无效。");
  if(Houses==null||NationalOrders==null||Logistics==null)throw new InvalidOperationException("国家贸易数据缺失。");
  foreach(var house in Houses)NationalRules.Validate(house);
  // A null manifest becomes an empty list; the two mixed-cargo task names take the separate path
  // below.
  foreach(var trip in Logistics){NationalEscortRules.Validate(trip.Escort);if(trip.Manifest==null)trip.Manifest=new List<NationalCargoAllocation>();bool mixed=trip.Task=="混装供货"||trip.Task=="混装提货";
   // Plain trips need complete entries with positive quantities, no order listed twice, at most
   // 1000 entries, and a manifest only on the national-transport task.
   if(!mixed&&(trip.Manifest.Any(m=>m==null||string.IsNullOrEmpty(m.OrderId)||string.IsNullOrEmpty(m.ItemId)||m.Quantity<=0)||trip.Manifest.GroupBy(m=>m.OrderId).Any(g=>g.Count()>1)||trip.Manifest.Count>1000||(trip.Manifest.Count>0&&trip.Task!="国家运输")))throw new InvalidOperationException("国家运输混合货单无效。");
   if(!mixed&&trip.Manifest.Select(m=>NationalOrders.FirstOrDefault(o=>o.Id==m.OrderId)).Any(o=>o==null))throw new InvalidOperationException("混合货单关联订单缺失。");
   // Entries are clamped to 0 ≤ Loaded ≤ Reserved ≤ Quantity; Quantity 5 with nothing reserved or
   // loaded gets Reserved 5, and Reserved 8 drops to 5.
   if(mixed){foreach(var entry in trip.Manifest){if(entry==null)continue;if(entry.Reserved<=0&&entry.LoadedQuantity<=0&&entry.Quantity>0)entry.Reserved=entry.Quantity;if(entry.Reserved>entry.Quantity)entry.Reserved=entry.Quantity;if(entry.LoadedQuantity<0)entry.LoadedQuantity=0;if(entry.LoadedQuantity>entry.Reserved)entry.LoadedQuantity=entry.Reserved;
    var order=NationalOrders.FirstOrDefault(o=>o.Id==entry.OrderId);CityAllocation cell;
    // Supply trips look up the origin town among the order's suppliers, other trips among its
    // recipients.
    if(order!=null){if(trip.Task=="混装供货")cell=order.Supply.FirstOrDefault(a=>a.TownId==trip.OriginTownId);else cell=order.Recipients.FirstOrDefault(a=>a.TownId==trip.OriginTownId);}
    else cell=null;
    var bad=order==null||cell==null||order.ItemId!=entry.ItemId||entry.Quantity<=0||entry.Reserved<=0||entry.Quantity>cell.Quantity||entry.LoadedQuantity>entry.Reserved||(trip.Task=="混装供货"?order.SellerId!=trip.KingdomId:order.BuyerId!=trip.KingdomId);
    // A bad mixed entry marks the trip status instead of throwing, so the save still loads.
    if(bad)trip.Status="混装货单异常，保留资产等待处理";}
    // Mixed trips skip the batch checks that follow.
    continue;}
   // First cannot fail here because entries with missing orders already threw above.
   var linked=trip.Manifest.Select(m=>NationalOrders.First(o=>o.Id==m.OrderId)).ToList();
   foreach(var manifest in trip.Manifest){var match=NationalOrders.FirstOrDefault(o=>o.Id==manifest.OrderId);
    // Every linked order must be batch-bound, sold by the trip's kingdom, and share buyer and
    // transport with the first linked order.
    if(match==null||!match.BatchRequired||match.ItemId!=manifest.ItemId||manifest.Quantity>match.Quantity||match.SellerId!=trip.KingdomId||match.BuyerId!=linked[0].BuyerId||match.Transport!=linked[0].Transport)throw new InvalidOperationException("混合货单关联订单无效。");}
   // All orders on one manifest must belong to the same international batch.
   if(linked.Select(o=>o.BatchId).Distinct().Count()>1)throw new InvalidOperationException("混合货单跨越了不同国际批次。");}
  if(NationalMarkets==null)throw new InvalidOperationException("国家清算数据缺失。");foreach(var batch in NationalMarkets){Inventory.Validate(batch.Stock);if(batch.Cash<0||batch.Sold<0||batch.Revenue<0)throw new InvalidOperationException("市场清算账目无效。");}
  // At most one open logistics trip may exist per party.
  foreach(var order in NationalOrders)NationalRules.Validate(order);if(Logistics.Where(t=>!t.Closed).GroupBy(t=>t.PartyId).Any(g=>g.Count()>1))throw new InvalidOperationException("同一物流队重复派遣。");
  if(NationalOrders.Any(o=>o.Escrow<0||o.Accepted<0||o.Accepted>o.Quantity))throw new InvalidOperationException("国家订单账目无效。");
  if(Depots==null||Shipments==null||Ledger==null)throw new InvalidOperationException("贸易存档缺少数据");
  // Depot ids must be unique, since FindDepot returns the first match.
  if(Depots.Select(d=>d.Id).Distinct().Count()!=Depots.Count)throw new InvalidOperationException("商栈标识重复");
  if(Shipments.Select(s=>s.Id).Distinct().Count()!=Shipments.Count)throw new InvalidOperationException("订单标识重复");
  var active=Shipments.Where(s=>!s.Closed).ToList();
  // At most one open shipment is allowed per party.
  if(active.Select(s=>s.PartyId).Distinct().Count()!=active.Count)throw new InvalidOperationException("一支队伍领取了多个订单");
  foreach(var depot in Depots){if(depot.Cash<0)throw new InvalidOperationException("商栈余额为负");MountedRules.Validate(depot.Fleet);if(depot.StartupGranted<0)throw new InvalidOperationException("商栈初始运营拨款无效。");
   if(depot.CapitalGrants==null||depot.CapitalGrants.Any(g=>g==null||g.Day<0||g.Amount<=0))throw new InvalidOperationException("商栈周转拨款无效。");
   // The player's share of a depot can never exceed the depot's cash.
   if(depot.PlayerFunds<0||depot.PlayerFunds>depot.Cash)throw new InvalidOperationException("个人资金归属错误");Inventory.Validate(depot.Stock);}
  foreach(var trip in Shipments){TaskRewards.Validate(trip);TaskEscortRules.Validate(trip.TaskEscort);CharterRules.Validate(trip.Charter);CityEscortRules.Validate(trip.CityEscort);
   // A city escort requires a player-led city task on the current reward version with a version 2
   // charter, the same closed state, destinations equal to the route, and matching initial
   // headcount.
   if(trip.CityEscort!=null&&(trip.RewardVersion!=CityEscortRules.CurrentRewardVersion||!trip.PlayerLed||!trip.CityTask||trip.Charter==null||trip.Charter.Version!=2||trip.Closed!=trip.CityEscort.Closed||!trip.CityEscort.Destinations.SequenceEqual(trip.Route)||trip.CityEscort.OriginalPeople!=trip.Charter.InitialPeople))
    throw new InvalidOperationException("城市护送合同与订单状态不一致。");
   // A charter requires a player-led trip with no task escort, handed back exactly when the trip
   // is closed.
   if(trip.Charter!=null&&(!trip.PlayerLed||trip.TaskEscort!=null||trip.Charter.HandedBack!=trip.Closed))throw new InvalidOperationException("受托合同与订单状态不一致。");
   // Reserve, goal and retry delay must be non-negative and finite, while the last attempt may go
   // as low as -24.
   if(trip.OperatingReserve<0||trip.ResupplyGoal<0||trip.ResupplyRetryAfter<0||trip.ResupplyLastAttempt<-24||double.IsNaN(trip.ResupplyRetryAfter)||double.IsInfinity(trip.ResupplyRetryAfter)||double.IsNaN(trip.ResupplyLastAttempt)||double.IsInfinity(trip.ResupplyLastAttempt))throw new InvalidOperationException("运营预留或补给状态无效。");
   PlayerTaskRules.Validate(trip.PlayerStops);if(trip.Cash<0)throw new InvalidOperationException("订单余额为负");
   if(trip.PlayerFunds<0||trip.PlayerFunds>trip.Cash)throw new InvalidOperationException("在途资金归属错误");
   // Destination-targeted cargo is allowed only on activity version 1 and only for a destination
   // on the route.
   Inventory.Validate(trip.Cargo);if(trip.ActivityVersion<0||trip.ActivityVersion>1||trip.Cargo.Any(s=>!string.IsNullOrEmpty(s.DestinationId)&&(trip.ActivityVersion!=1||!trip.Route.Contains(s.DestinationId))))throw new InvalidOperationException("商路定向库存无效。");
   // Every shipment must belong to a depot that exists.
   if(!Depots.Any(d=>d.Id==trip.DepotId))throw new InvalidOperationException("订单所属商栈缺失");}
 }
}}
