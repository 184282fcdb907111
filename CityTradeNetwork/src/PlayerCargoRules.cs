/*
 * Works out how much cargo is free of open shipments' reservations, and how many borrowed guards
 * are exempt from wages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace CityTradeNetwork {
 internal static class PlayerCargoRules {
  internal const string Terms="任务货物为托管货物，不作为队伍口粮或军团共享口粮，也不自动宰杀；仍占实际运力，遇袭、遗失和站点交易照常计账。请另备个人口粮。借用商栈护卫不向玩家收每日工资，原有部队照常计薪。";
  internal static int FreeQuantity(int actual,long reserved){return (int)Math.Max(0,Math.Max(0,actual)-Math.Max(0,reserved));}
  internal static long Reserved(IEnumerable<Shipment> shipments,string partyId,string itemId){return shipments.Where(t=>!t.Closed&&t.PartyId==partyId).SelectMany(t=>t.Cargo).Where(c=>c.ItemId==itemId).Sum(c=>c.Quantity);}
  /// <summary>
  /// Guards are exempt only while the loan has not been returned to the depot, capped at both the
  /// troops actually present and ActiveCount.
  /// </summary>
  internal static int ExemptGuards(TaskEscortContract loan,int actual){return loan!=null&&!loan.ReturnedToDepot?Math.Min(Math.Max(0,actual),Math.Max(0,loan.ActiveCount)):0;}
 }
}
