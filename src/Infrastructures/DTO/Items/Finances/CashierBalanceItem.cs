namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

/// <summary>
/// UI view model for driver/cashier balance tracking.
/// Represents collections that need to be settled with a driver.
/// </summary>
public class CashierBalanceItem
{
    /// <summary>
    /// User ID of the driver/cashier.
    /// </summary>
    public int Id { get; set; }
    
    /// <summary>
    /// Driver's full name for display.
    /// </summary>
    public string? FullName { get; set; }

    /// <summary>
    /// Driver's username for reference.
    /// </summary>
    public string? UserName { get; set; }
    
    /// <summary>
    /// Total COD amount collected that needs to be settled.
    /// </summary>
    public decimal CodAmount { get; set; }
    
    /// <summary>
    /// Total SourceFee amount collected that needs to be settled.
    /// </summary>
    public decimal SourceFeeAmount { get; set; }
    
    /// <summary>
    /// Total DestFee amount collected that needs to be settled.
    /// </summary>
    public decimal DestFeeAmount { get; set; }

    /// <summary>
    /// Expected COD amount (all orders, collected or not).
    /// </summary>
    public decimal ExpectedCodAmount { get; set; }

    /// <summary>
    /// Expected SourceFee amount (all orders, collected or not).
    /// </summary>
    public decimal ExpectedSourceFeeAmount { get; set; }

    /// <summary>
    /// Expected DestFee amount (all orders, collected or not).
    /// </summary>
    public decimal ExpectedDestFeeAmount { get; set; }

    /// <summary>
    /// Order codes as a single string.
    /// </summary>
    public string? Orders { get; set; }

    /// <summary>
    /// List of order codes for this driver's collections.
    /// </summary>
    public List<CashierBalanceOrderItem>? OrderList { get; set; }

    #region Penalty tracking fields

    /// <summary>
    /// Thời gian thu hộ sớm nhất (mốc để tính deadline).
    /// </summary>
    public DateTimeOffset? EarliestCollectedTime { get; set; }

    /// <summary>
    /// Display string for the earliest collected time (formatted for UI).
    /// </summary>
    public string EarliestCollectedTimeDisplay =>
        EarliestCollectedTime.HasValue
            ? EarliestCollectedTime.Value.ToString("dd/MM/yyyy HH:mm")
            : "";

    /// <summary>
    /// Thời gian trả chậm gần nhất.
    /// </summary>
    public DateTimeOffset? LastPaymentTime { get; set; }

    /// <summary>
    /// Display string for the last payment time (formatted for UI).
    /// </summary>
    public string LastPaymentTimeDisplay =>
        LastPaymentTime.HasValue
            ? LastPaymentTime.Value.ToString("dd/MM/yyyy HH:mm")
            : "";

    /// <summary>
    /// Số lần vi phạm trong tháng.
    /// </summary>
    public int ViolationCountThisMonth { get; set; }

    /// <summary>
    /// Has the driver exceeded the payment deadline?
    /// </summary>
    public bool IsOverdue { get; set; }

    /// <summary>
    /// Current penalty amount for this driver.
    /// </summary>
    public decimal CurrentPenaltyAmount { get; set; }

    /// <summary>
    /// Penalty description for QR transfer content.
    /// </summary>
    public string? PenaltyDescription { get; set; }

    #endregion
}
