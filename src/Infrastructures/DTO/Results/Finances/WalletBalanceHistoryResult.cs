/*
 * Describes a wallet's balance history at two grains. DailyBalanceHistory gives start and end
 * balances per day, and TransactionBalanceHistory gives the balance after each transaction. Each
 * amount sits beside a Formatted string and a color or icon string, so rows arrive display-ready
 * with their raw decimals. TransactionSearchResult reuses DailyBalanceHistory.
 */
using Lada.Framework.DTO;
using System;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Finances;

public class WalletBalanceHistoryResult : BaseResult
{
    public int WalletId { get; set; }
    public string WalletOwnerName { get; set; } = string.Empty;
    public decimal InitialBalance { get; set; }
    public decimal CurrentBalance { get; set; }
    public string FormattedInitialBalance { get; set; } = string.Empty;
    public string FormattedCurrentBalance { get; set; } = string.Empty;
    public List<DailyBalanceHistory> DailyBalanceHistory { get; set; } = [];
    public List<TransactionBalanceHistory> TransactionBalanceHistory { get; set; } = [];
}

public class DailyBalanceHistory
{
    /// <summary>
    /// A DateTime here, while the transaction rows use DateTimeOffset.
    /// </summary>
    public DateTime Date { get; set; }
    public decimal StartOfDayBalance { get; set; }
    public decimal EndOfDayBalance { get; set; }
    /// <summary>
    /// Stored as given; nothing here derives it from the start and end balances.
    /// </summary>
    public decimal DailyChange { get; set; }
    public string FormattedDate { get; set; } = string.Empty;
    public string FormattedStartBalance { get; set; } = string.Empty;
    public string FormattedEndBalance { get; set; } = string.Empty;
    public string FormattedDailyChange { get; set; } = string.Empty;
    public string ChangeColor { get; set; } = string.Empty;
}

public class TransactionBalanceHistory
{
    public Guid TransactionId { get; set; }
    public string TransactionTypeName { get; set; } = string.Empty;
    public string TransactionDirectionName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    /// <summary>
    /// Stored per row; nothing here checks it against Amount or the previous row's balance.
    /// </summary>
    public decimal BalanceAfterTransaction { get; set; }
    public string Description { get; set; } = string.Empty;
    public DateTimeOffset TransactionDate { get; set; }
    public string FormattedAmount { get; set; } = string.Empty;
    public string FormattedBalance { get; set; } = string.Empty;
    public string FormattedTransactionDate { get; set; } = string.Empty;
    public string AmountColor { get; set; } = string.Empty;
    public string TransactionIcon { get; set; } = string.Empty;
}
