/*
 * Notification contract for franchise events such as price versions, settlements, holds,
 * withdrawals, deposits, low balances and broken invariants. Each member returns a Task<int>.
 */
using Lada.Framework.Data.Domains.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public interface IFranchiseNotifier
{
    Task<int> NotifyInternalPriceApprovedAsync(InternalPriceVersion version,
        IReadOnlyCollection<int> agencyIds);

    /// <summary>
    /// Same inputs as the approval notice plus daysLeft.
    /// </summary>
    Task<int> NotifyInternalPriceEffectiveSoonAsync(InternalPriceVersion version,
        IReadOnlyCollection<int> agencyIds, int daysLeft);

    Task<int> NotifySettlementPublishedAsync(FranchiseSettlement settlement);

    /// <summary>
    /// Takes only a date, unlike the other members, which receive the entity or ids concerned.
    /// </summary>
    Task<int> NotifySettlementAutoConfirmSoonAsync(DateTime today);

    Task<int> NotifyOrderHoldAsync(int sellerAgencyId, int orderId, string orderCode, string message);

    Task<int> NotifyWithdrawalRequestedAsync(FranchiseWalletWithdrawal withdrawal, string agencyName);

    Task<int> NotifyWithdrawalResultAsync(FranchiseWalletWithdrawal withdrawal, string message);

    Task<int> NotifyDepositRecordedAsync(FranchiseWalletDeposit deposit, decimal balance);

    Task<int> NotifyLowBalanceAsync(int agencyId, decimal balance, decimal threshold);

    Task<int> NotifyInvariantBrokenAsync(int orderId, string orderCode, string message);
}
