using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

/// <summary>
/// Item DTO for customer reconciliation summary (preview before creating slip)
/// </summary>
public class CustomerReconciliationSummaryItem : BaseItem<int>
{
    /// <summary>
    /// Preview of what a reconciliation slip for this customer would contain, before any slip
    /// exists.
    /// </summary>
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerPhone { get; set; } = string.Empty;
    public string CustomerEmail { get; set; } = string.Empty;

    /// <summary>
    /// Number of pending delivered orders ready for reconciliation
    /// </summary>
    public int PendingOrderCount { get; set; }

    /// <summary>
    /// Total COD amount from pending orders
    /// </summary>
    public decimal PendingCodAmount { get; set; }

    /// <summary>
    /// Estimated fee amount for pending orders
    /// </summary>
    public decimal EstimatedFeeAmount { get; set; }

    /// <summary>
    /// Estimated payable amount to customer (COD - fees)
    /// </summary>
    public decimal EstimatedReconciliationAmount { get; set; }

    /// <summary>
    /// Net amount - estimated payable amount
    /// </summary>
    public decimal EstimatedNetAmount => EstimatedReconciliationAmount;

    /// <summary>
    /// Date of oldest pending order (for priority sorting)
    /// </summary>
    public DateTimeOffset? OldestOrderDate { get; set; }

    /// <summary>
    /// Date of latest pending order
    /// </summary>
    public DateTimeOffset? LatestOrderDate { get; set; }

    /// <summary>
    /// History: number of completed reconciliations for this customer
    /// </summary>
    public int CompletedReconciliationCount { get; set; }

    /// <summary>
    /// History: total amount transferred in completed reconciliations
    /// </summary>
    public decimal CompletedReconciliationAmount { get; set; }

    /// <summary>
    /// Whether customer has default bank account setup
    /// </summary>
    public bool HasDefaultBankAccount { get; set; }

    /// <summary>
    /// Default bank account info for preview
    /// </summary>
    public string DefaultBankAccountInfo { get; set; } = string.Empty;

    /// <summary>
    /// Whether reconciliation can be created (has pending orders)
    /// </summary>
    public bool CanCreateReconciliation => PendingOrderCount > 0 && PendingCodAmount > 0;

    /// <summary>
    /// Can confirm reconciliation (calculated)
    /// </summary>
    public bool CanConfirm { get; set; }

    /// <summary>
    /// Can transfer reconciliation (calculated)
    /// </summary>
    public bool CanTransfer { get; set; }

    /// <summary>
    /// Priority based on pending COD amount and age of the oldest pending order
    /// </summary>
    public ReconciliationPriority Priority
    {
        get
        {
            if (PendingCodAmount >= 50000000m)
                return ReconciliationPriority.High;

            // Age is measured against the current local clock on every read, so the same item can
            // move to High later without any field changing. A null OldestOrderDate skips the age
            // check.
            if (OldestOrderDate.HasValue && (DateTimeOffset.Now - OldestOrderDate.Value).TotalDays >= 7)
                return ReconciliationPriority.High;

            if (PendingCodAmount >= 10000000m)
                return ReconciliationPriority.Medium;

            return ReconciliationPriority.Low;
        }
    }

    /// <summary>
    /// Priority display text
    /// </summary>
    public string PriorityStr => Priority switch
    {
        ReconciliationPriority.High => "Cao",
        ReconciliationPriority.Medium => "Trung bình",
        ReconciliationPriority.Low => "Thấp",
        _ => "Không xác định"
    };

    /// <summary>
    /// Priority display color
    /// </summary>
    public string PriorityColor => Priority switch
    {
        ReconciliationPriority.High => "red",
        ReconciliationPriority.Medium => "orange",
        ReconciliationPriority.Low => "green",
        _ => "gray"
    };
}
