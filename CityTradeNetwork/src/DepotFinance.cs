/*
 * Parses typed gold amounts and moves gold between the player, a town and a depot, always through
 * Accounting.TransferCash. Transfer only accepts a depot after Purchase has marked it purchased.
 * On unified depots, PlayerFunds tracks the player's part of the depot's cash, which caps
 * withdrawals.
 */
using System;
using System.Globalization;

namespace CityTradeNetwork{public static class DepotFinance{
 /// <summary>
 /// Trim strips outer whitespace and null becomes empty, which fails to parse; NumberStyles.None
 /// rejects signs, separators and decimals, so " 250 " gives 250 while "1,000", "-5" and "0" all
 /// throw.
 /// </summary>
 public static int ParseAmount(string text){if(!int.TryParse((text ?? "").Trim(),NumberStyles.None,CultureInfo.InvariantCulture,out int amount)||amount<=0)throw new InvalidOperationException("请输入 1 到 2,147,483,647 之间的整数金额，不含逗号、小数或符号。");return amount;}
 public static void Purchase(Depot depot,ref int playerGold,ref int townGold,int cost){if(depot==null||(depot.IsPublic&&!depot.Unified)||depot.IsPurchased)throw new InvalidOperationException("此商栈无需重复购买。");
  // Purchased is set only after the transfer returns, so a failed payment leaves the depot
  // unbought.
  if(cost<=0)throw new InvalidOperationException("购置费无效。");Accounting.TransferCash(ref playerGold,ref townGold,cost);depot.Purchased=true;}
 public static void Transfer(Depot depot,ref int playerGold,int amount,bool deposit){if(depot==null||!depot.IsPurchased)throw new InvalidOperationException("请先购买启用私人商栈。");if(amount<=0)throw new InvalidOperationException("金额必须大于零。");
  if(!deposit&&depot.Unified&&amount>depot.PlayerFunds)throw new InvalidOperationException("可取用个人资金不足，城市公共资产不可提取。");
  // The sum is checked before any gold moves, so an overflowing deposit throws with both balances
  // unchanged.
  if(deposit){int nextFunds=checked(depot.PlayerFunds+amount);Accounting.TransferCash(ref playerGold,ref depot.Cash,amount);if(depot.Unified)depot.PlayerFunds=nextFunds;}
  else{Accounting.TransferCash(ref depot.Cash,ref playerGold,amount);if(depot.Unified)depot.PlayerFunds-=amount;}}
}}
