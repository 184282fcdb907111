/*
 * Keeps the deposit account of a chartered caravan. Observe turns headcount drops into losses, and
 * Finish splits the deposit into a city loss share and a refund, then marks the contract handed
 * back. Refund pays both shares out, possibly over several calls, and Validate throws on any field
 * that breaks these rules.
 */
using System;

namespace CityTradeNetwork
{
    public sealed class CharterContract
    {
        public int InitialPeople, ObservedPeople, LostPeople;
        public int RefundDue, RefundPaid, LossDue, LossPaid;
        public bool HandedBack;
        public int Version = 1;
        public int Deposit = 1000;
        public string Command = "follow";
        public int WagesPaid, WageArrears, LastWageDay;
        public bool Settled { get { return HandedBack && RefundPaid == RefundDue && LossPaid == LossDue; } }
    }
    public static class CharterRules
    {
        public const string Terms = "押金：1,000第纳尔；返城交接时退还。\n损失：按出发人数的累计损失比例扣押金，伤员不扣；补员不抵扣损失。\n商队货款、工资与口粮由商栈承担。";
        /// <summary>
        /// Only drops since the last observation count as losses, so reinforcements never offset
        /// them. For example, going from 20 observed to 15 adds 5, and a later 25 adds nothing but
        /// becomes the new baseline.
        /// </summary>
        public static void Observe(CharterContract c, int actual) { if (c==null || c.HandedBack) return; if (actual < 0) throw new InvalidOperationException("商队人数无效。"); c.LostPeople = Math.Min(c.InitialPeople, c.LostPeople + Math.Max(0, c.ObservedPeople-actual)); c.ObservedPeople = actual; }
        /// <summary>
        /// The loss share uses long math and rounds down: a deposit of 1000 with 30 starting and 7
        /// lost gives 7000/30 = 233 to the city and 767 refunded.
        /// </summary>
        public static void Finish(CharterContract c, int actual) { if(c==null||c.HandedBack) return; Validate(c); Observe(c, actual); c.LossDue=(int)((long)c.Deposit*c.LostPeople/c.InitialPeople); c.RefundDue=c.Deposit-c.LossDue; c.HandedBack=true; }
        /// <summary>
        /// Each payout is capped at the room left below int.MaxValue, so an unpaid remainder stays
        /// owed and a later call pays it.
        /// </summary>
        public static void Refund(CharterContract c, ref int wallet, ref int city) { Validate(c); if(c==null||!c.HandedBack) return; if(wallet<0||city<0) throw new InvalidOperationException("返还账户余额无效。"); int walletAdd=Math.Min(c.RefundDue-c.RefundPaid,int.MaxValue-wallet), cityAdd=Math.Min(c.LossDue-c.LossPaid,int.MaxValue-city); wallet+=walletAdd; city+=cityAdd; c.RefundPaid+=walletAdd; c.LossPaid+=cityAdd; }
        public static void Validate(CharterContract c) { if(c==null) return; if(c.Version<1||c.Version>2||c.InitialPeople<1||c.InitialPeople>60||c.Deposit!=(c.Version==2?0:1000)||c.ObservedPeople<0||c.LostPeople<0||c.LostPeople>c.InitialPeople||c.WagesPaid<0||c.WageArrears<0||c.RefundDue<0||c.LossDue<0||c.RefundPaid<0||c.RefundPaid>c.RefundDue||c.LossPaid<0||c.LossPaid>c.LossDue||(c.Command!="follow"&&c.Command!="next"&&c.Command!="wait"&&c.Command!="return"&&c.Command!="escort")||(c.HandedBack?((long)c.RefundDue+c.LossDue!=c.Deposit||c.LossDue!=(long)c.Deposit*c.LostPeople/c.InitialPeople):(c.RefundDue!=0||c.LossDue!=0))) throw new InvalidOperationException("受托商队押金账目无效。"); }
    }
}
