/*
 * Carries one customer's row in a revenue report: order counts, revenue and collect amounts split
 * by delivery status, with group totals and a success rate derived on read. A row whose CustomerId
 * is 0 stands for the grand-total row.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders;

/// <summary>
/// Item báo cáo doanh thu theo khách hàng
/// </summary>
public class CustomerRevenueItem
{
    /// <summary>
    /// Value 0 is reserved, because IsTotalRow reads it as the grand-total row.
    /// </summary>
    public int CustomerId { get; set; }
    public string CustomerCode { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string CustomerPhone { get; set; } = "";
    public int? ManagerId { get; set; }
    public string ManagerName { get; set; } = "";

    // Aggregated metrics
    public int TotalOrders { get; set; }
    /// <summary>
    /// Stored as set, not summed from the status buckets below, so it need not equal their total.
    /// </summary>
    public decimal TotalRevenue { get; set; }
    public decimal TotalCollectAmount { get; set; }

    // Các trạng thái luồng chính (Outbound)
    public int WaitPickup { get; set; }
    public decimal WaitPickupRevenue { get; set; }
    public decimal WaitPickupCollectAmount { get; set; }

    public int Picking { get; set; }
    public decimal PickingRevenue { get; set; }
    public decimal PickingCollectAmount { get; set; }

    public int PickupFailed { get; set; }
    public decimal PickupFailedRevenue { get; set; }
    public decimal PickupFailedCollectAmount { get; set; }

    public int Transporting { get; set; }
    public decimal TransportingRevenue { get; set; }
    public decimal TransportingCollectAmount { get; set; }

    public int Delivering { get; set; }
    public decimal DeliveringRevenue { get; set; }
    public decimal DeliveringCollectAmount { get; set; }

    public int DeliveryFailed { get; set; }
    public decimal DeliveryFailedRevenue { get; set; }
    public decimal DeliveryFailedCollectAmount { get; set; }

    public int DeliverySuccess { get; set; }
    public decimal DeliverySuccessRevenue { get; set; }
    public decimal DeliverySuccessCollectAmount { get; set; }

    public int Cancelled { get; set; }
    public decimal CancelledRevenue { get; set; }
    public decimal CancelledCollectAmount { get; set; }

    public int TotalRecords { get; set; }

    public bool IsTotalRow => this.CustomerId == 0;

    // Group mapping based on OrderStatus enum
    public int TotalInProgress => this.WaitPickup + this.Picking + this.Transporting + this.Delivering;
    public int TotalFailed => this.PickupFailed + this.DeliveryFailed + this.Cancelled;
    public int TotalCompleted => this.DeliverySuccess;

    /// <summary>
    /// Divides by the stored TotalOrders, not the bucket sum, and returns 0 when it is 0 so it
    /// never divides by zero; e.g. 3 completed of 8 orders gives 37.5, and 1 of 3 gives 33.33 after
    /// rounding to two places.
    /// </summary>
    public double SuccessRate => this.TotalOrders > 0 ? Math.Round((double)this.TotalCompleted / this.TotalOrders * 100, 2) : 0;

    /// <summary>
    /// Revenue and collect-amount groups reuse the same status grouping as the counts above.
    /// </summary>
    public decimal TotalInProgressRevenue => this.WaitPickupRevenue + this.PickingRevenue + this.TransportingRevenue + this.DeliveringRevenue;
    public decimal TotalFailedRevenue => this.PickupFailedRevenue + this.DeliveryFailedRevenue + this.CancelledRevenue;
    public decimal TotalCompletedRevenue => this.DeliverySuccessRevenue;

    public decimal TotalInProgressCollectAmount => this.WaitPickupCollectAmount + this.PickingCollectAmount + this.TransportingCollectAmount + this.DeliveringCollectAmount;
    public decimal TotalFailedCollectAmount => this.PickupFailedCollectAmount + this.DeliveryFailedCollectAmount + this.CancelledCollectAmount;
    public decimal TotalCompletedCollectAmount => this.DeliverySuccessCollectAmount;
}
