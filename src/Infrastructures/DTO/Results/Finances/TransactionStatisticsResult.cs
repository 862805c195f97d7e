/*
 * Aggregates transaction statistics: a count plus totals by direction, by cash or transfer,
 * TotalCod and two fee totals. These are then broken down by type and by day.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Finances;

public class TransactionStatisticsResult : BaseResult
{
    public int TotalTransactions { get; set; }
    public decimal TotalIncome { get; set; }
    public decimal TotalOutcome { get; set; }
    public decimal TotalCash { get; set; }
    public decimal TotalTransfer { get; set; }
    public decimal TotalCod { get; set; }
    public decimal TotalSourceFee { get; set; }
    public decimal TotalDestFee { get; set; }
    
    public List<TransactionTypeStatistic> TypeStatistics { get; set; } = [];
    public List<DailyTransactionStatistic> DailyStatistics { get; set; } = [];
}

/// <summary>
/// One day's row in DailyStatistics: its DateOnly date, count, income, outcome and closing balance.
/// </summary>
public class DailyTransactionStatistic
{
    public DateOnly Date { get; set; }
    public int TransactionCount { get; set; }
    public decimal TotalIncome { get; set; }
    public decimal TotalOutcome { get; set; }
    public decimal EndOfDayBalance { get; set; }
}
