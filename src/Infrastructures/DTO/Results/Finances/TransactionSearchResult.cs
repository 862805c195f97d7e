/*
 * Extends SmartTableResult of transactions with money totals and a daily balance history.
 */
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Finances;

public class TransactionSearchResult : SmartTableResult<TransactionItem>
{
    public decimal TotalIncome { get; set; }
    public decimal TotalOutcome { get; set; }
    /// <summary>
    /// Computed on each read: income 500 and outcome 200 give 300; negative when outcome is larger.
    /// </summary>
    public decimal NetBalance => TotalIncome - TotalOutcome;
    public decimal TotalCash { get; set; }
    public decimal TotalTransfer { get; set; }
    public List<DailyBalanceHistory> DailyBalanceHistory { get; set; } = [];
}
