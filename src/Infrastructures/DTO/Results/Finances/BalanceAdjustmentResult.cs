/*
 * Reports a balance adjustment: the balances before and after, the amount, its direction text and
 * an optional transaction id.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Finances;

public class BalanceAdjustmentResult : BaseResult
{
    public decimal OldBalance { get; set; }
    public decimal NewBalance { get; set; }
    public decimal AdjustmentAmount { get; set; }
    public string TransactionDirection { get; set; } = string.Empty;
    public Guid? TransactionId { get; set; }
}
