/*
 * Keeps goods as lots in a list, merging a new lot into one with the same item, source, player
 * share and destination. Take draws a quantity of one item across lots in list order and returns a
 * single merged lot, removing lots it empties. Move chains Take and Put, so the goods leave one
 * list and arrive in the other as one combined lot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace CityTradeNetwork{public static class Inventory{
 public static int Count(List<Stock> stocks,string id)=>stocks.Where(s=>s.ItemId==id).Sum(s=>s.Quantity);
 public static int Units(List<Stock> stocks)=>stocks.Sum(s=>s.Quantity);
 public static long Value(List<Stock> stocks)=>stocks.Sum(s=>s.Basis);
 public static void Put(List<Stock> stocks,Stock incoming){if(incoming.Quantity<=0||incoming.Basis<0)throw new InvalidOperationException("无效货物");
  // Lots merge only when all four keys match, so lots with different player shares stay apart.
  var s=stocks.FirstOrDefault(x=>x.ItemId==incoming.ItemId&&x.Source==incoming.Source&&x.PlayerShare==incoming.PlayerShare&&x.DestinationId==incoming.DestinationId);
  if(s==null)stocks.Add(incoming);else{s.Quantity=checked(s.Quantity+incoming.Quantity);s.Basis=checked(s.Basis+incoming.Basis);}}
 public static Stock Take(List<Stock> stocks,string id,int quantity){if(quantity<=0||Count(stocks,id)<quantity)throw new InvalidOperationException("库存不足");
  // The ToList snapshot lets emptied lots be removed from the list inside the loop.
  var result=new Stock{ItemId=id,Source="合并货物"};foreach(var stock in stocks.Where(s=>s.ItemId==id).ToList()){var amount=Math.Min(quantity-result.Quantity,stock.Quantity);if(amount<=0)break;
   var part=stock.Take(amount);bool byBasis=result.Basis+part.Basis>0;double total=byBasis?result.Basis+part.Basis:result.Quantity+part.Quantity;
   // Player share is weighted by basis, or by quantity when all basis so far is zero; taking 10
   // units of basis 100 with share 1 and 10 of basis 300 with share 0 gives (100+0)/400 = 0.25.
   result.PlayerShare=total==0?0:(result.PlayerShare*(byBasis?result.Basis:result.Quantity)+part.PlayerShare*(byBasis?part.Basis:part.Quantity))/total;
   // Removing empty lots keeps the Validate rule that every lot has positive quantity.
   result.Quantity+=amount;result.Basis+=part.Basis;if(stock.Quantity==0)stocks.Remove(stock);}return result;}
 public static void Move(List<Stock> from,List<Stock> to,string item,int quantity)=>Put(to,Take(from,item,quantity));
 /// <summary>
 /// Every lot needs an item id, positive quantity, non-negative basis and a player share from 0 to
 /// 1.
 /// </summary>
 public static void Validate(List<Stock> stocks){if(stocks==null||stocks.Any(s=>string.IsNullOrEmpty(s.ItemId)||s.Quantity<=0||s.Basis<0||double.IsNaN(s.PlayerShare)||s.PlayerShare<0||s.PlayerShare>1))throw new InvalidOperationException("货物账不一致");}
}}
