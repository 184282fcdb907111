/*
 * Keeps the deposit ledger for borrowing a full squad of depot guards. Begin takes the deposit and
 * opens the contract, and Observe records headcount drops while the guards are out. Return closes
 * the count once at delivery, and Refund then moves what is owed into the player's wallet and the
 * city's cash. Validate rejects any ledger whose counts or payments fall outside the fixed
 * 20-guard, 800-deposit terms. TaskPresentation separately picks a trip's reward wording by
 * contract type and version.
 */
using System;

namespace CityTradeNetwork
{
    /// <summary>借兵押金和留用账目的持久化纯规则。</summary>
    public static class TaskEscortRules
    {
        public const int MinimumPeople = 20;
        public const int LoanPeople = 20;
        public const int CostPerGuard = 40;
        public const int DepositAmount = 800;
        public const string Terms = "出发需至少20名队伍成员（含伤员）；不足时借用整队20名商栈护卫，收800第纳尔押金，借用期间免玩家每日工资。完整或提前返城交付后，借用护卫离队，伤兵视为归还；每损失、转出或升级后未归还1人扣40，余下押金返还。原有成员不收押金、不移除并照常计薪；同兵种混编时人数减少先记借兵损失，补招不抵销。";

        /// <summary>建立护送账目并从钱包扣除押金。</summary>
        public static TaskEscortContract Begin(string troopId, ref int wallet)
        {
            // Both checks run before anything changes, so a failed call leaves the wallet
            // untouched.
            if (troopId == null || troopId.Length == 0) throw new InvalidOperationException("商栈护卫兵种未载入。");
            if (wallet < DepositAmount) throw new InvalidOperationException("借用护卫需要800第纳尔押金。");
            TaskEscortContract c = new TaskEscortContract
            {
                TroopId = troopId,
                Issued = LoanPeople,
                Deposit = DepositAmount,
                ActiveCount = LoanPeople
            };
            // The deposit is taken only after the contract exists. The earlier check guarantees
            // the wallet cannot go below zero here.
            wallet -= DepositAmount;
            return c;
        }

        /// <summary>返城交付一次性写穿。</summary>
        public static void Return(TaskEscortContract contract, int guardsReturned)
        {
            // Validation runs before the returned flag is checked, so a corrupt ledger still
            // throws on a repeated call.
            Validate(contract);
            // A second return is a no-op, which keeps the first recorded count final.
            if (contract == null || contract.ReturnedToDepot) return;
            if (guardsReturned < 0 || guardsReturned > contract.Issued) throw new InvalidOperationException("归还护卫人数无效。");
            contract.Returned = guardsReturned;
            // Everyone not handed back counts as lost: with 15 of 20 returned, Lost is 5.
            contract.Lost = contract.Issued - guardsReturned;
            contract.ReturnedToDepot = true;
            contract.ActiveCount = 0;
        }

        /// <summary>只记录仍属于借调料的减员；玩家有意辞退也按未归还扣押金。</summary>
        public static void Observe(TaskEscortContract contract, int count)
        {
            if (contract == null || contract.ReturnedToDepot) return;
            if (count < 0) throw new InvalidOperationException("护卫实有人数无效。");
            // Only drops reduce the borrowed count; a rise just moves the baseline, so recruits
            // never offset losses. From 25 seen down to 22, ActiveCount goes 20 to 17. A later 30
            // leaves 17 and makes 30 the new baseline.
            if (count < contract.ObservedCount)
                contract.ActiveCount = Math.Max(0, contract.ActiveCount - (contract.ObservedCount - count));
            contract.ObservedCount = count;
        }

        /// <summary>只结转刚刚增加的额度，避免重试重复付款。</summary>
        public static int Refund(TaskEscortContract contract, ref int wallet, ref int cityCash)
        {
            Validate(contract);
            if (contract == null || !contract.ReturnedToDepot) return 0;
            if (wallet < 0 || cityCash < 0) throw new InvalidOperationException("护卫押金结算资金无效。");

            // Each side gets only its unpaid remainder, capped by the room left below
            // int.MaxValue. If RefundDue is 600 with nothing paid and the wallet is 100 below the
            // maximum, 100 is paid now and 500 waits for a later call.
            int walletAdd = Math.Min(contract.RefundDue - contract.RefundPaid, int.MaxValue - wallet);
            int cityAdd = Math.Min(contract.LossDue - contract.LossPaidToCity, int.MaxValue - cityCash);
            wallet += walletAdd;
            cityCash += cityAdd;
            // Adding to the paid totals is what keeps a retry from paying the same amount twice.
            contract.RefundPaid += walletAdd;
            contract.LossPaidToCity += cityAdd;
            return walletAdd;
        }

        /// <summary>
        /// A null contract passes; otherwise every count must fit the fixed terms and each paid
        /// amount must stay between zero and what is due.
        /// </summary>
        public static void Validate(TaskEscortContract contract)
        {
            if (contract == null) return;
            // Before return, Returned and Lost must both be zero; after return, they must add up
            // to exactly the 20 issued.
            if (string.IsNullOrEmpty(contract.TroopId) || contract.Issued != LoanPeople
                || contract.Deposit != DepositAmount || contract.ActiveCount < 0 || contract.ActiveCount > LoanPeople
                || contract.ObservedCount < 0 || contract.Returned < 0 || contract.Lost < 0
                || contract.Returned > LoanPeople || contract.Lost > LoanPeople
                || (contract.ReturnedToDepot
                    ? contract.Returned + contract.Lost != contract.Issued
                    : contract.Returned != 0 || contract.Lost != 0)
                || contract.RefundPaid < 0 || contract.RefundPaid > contract.RefundDue
                || contract.LossPaidToCity < 0 || contract.LossPaidToCity > contract.LossDue)
                throw new InvalidOperationException("商栈护卫押金账目无效。");
        }
    }

    /// <summary>任务协议文案的纯格式；红黄色由界面表达。</summary>
    internal static class TaskPresentation
    {
        /// <summary>
        /// Branches are tried in order, so an escort contract wins over any version. Versions 5 and
        /// above share one text, and version 1 falls through to the last line.
        /// </summary>
        internal static string Reward(Shipment trip)
        {
            if (!trip.CityTask) return "自营商队：收益归商栈，无城市委托报酬。";
            if (trip.CityEscort != null) return "无押金护送：保障费" + trip.CityEscort.BaseFee +
                    "，另加真实销售额" + trip.CityEscort.CommissionPercent +
                    "%；完整返城按人员保全比例结算。提前返城按站点比例减少保障费，无提成，" +
                    "并按未完成比例扣信誉。";
            if (trip.RewardVersion >= 5)
                return "报酬：各站实际销售额的5%–8%，本站比例见货单；每站取整，采购不计报酬。" +
                    "零销售无报酬；完整或提前返城交接，结算已赚部分。";
            if (trip.RewardVersion == 4)
                return "旧合同：每站售货收入与任务采购支出合计的2%，每站取整。" +
                    "零成交无报酬；完整或提前返城交接，结算已赚部分。";
            if (trip.RewardVersion == 3)
                return "旧合同：每站约定报酬200–500，另加实际交易成本的" + trip.CargoRewardPercent +
                        "%。到站尝试后确认跳过也计本站报酬；提前返城结算已完成部分。";
            if (trip.RewardVersion == 2)
                return "旧合同：每座完成成交城市支付约定报酬200–500，另加有效货值的" +
                        trip.CargoRewardPercent + "%。零成交站无报酬；提前返城结算已完成部分。";
            if (trip.RewardVersion == 0) return "旧合同：每座目的城100第纳尔，最高800。须完成全程返城；取消或提前返城无报酬。";
            return "旧合同：按各站约定报酬加有效货值的" + trip.CargoRewardPercent + "%。须完成全程返城；取消或提前返城无报酬。";
        }
    }
}
