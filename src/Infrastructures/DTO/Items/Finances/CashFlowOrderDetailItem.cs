namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

/// <summary>
/// Represents a single fee line-item in the cashflow detail view.
/// </summary>
public class CashFlowOrderDetailItem
{
    /// <summary>
    /// The ShiftSlip (head) creation time — used as the primary date for the daily grouping.
    /// </summary>
    public DateTimeOffset HeadTime { get; set; }

    /// <summary>
    /// The order's id.
    /// </summary>
    public int OrderId { get; set; }

    /// <summary>
    /// The order code.
    /// </summary>
    public string OrderCode { get; set; } = string.Empty;

    /// <summary>
    /// The reconciliation (CustomerReconciliationSlip) code, if the order has been reconciled.
    /// </summary>
    public string ReconciliationCode { get; set; }

    /// <summary>
    /// Display amount for this fee type (positive = credit / in, negative = debit / out).
    /// </summary>
    public decimal Fee { get; set; }

    /// <summary>
    /// Fee type label.
    /// </summary>
    public string PayFeeType { get; set; } = string.Empty;

    /// <summary>
    /// The cashier who collected the order.
    /// </summary>
    public string CashierUsername { get; set; } = string.Empty;
}
