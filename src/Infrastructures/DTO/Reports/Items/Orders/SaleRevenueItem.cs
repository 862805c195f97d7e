/*
 * Holds one salesperson's order counts, revenue and collect amounts across eight delivery stages,
 * and derives in-progress, failed and completed groups plus a rounded success rate from them.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders;

public class SaleRevenueItem
{
  public int SaleId { get; set; }
  public string SaleName { get; set; } = "";
  public string SalePhoneNumber { get; set; } = "";
  public int TotalOrders { get; set; }
  public decimal TotalRevenue { get; set; }
  public decimal TotalCollectAmount { get; set; }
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
  /// <summary>
  /// SaleId 0, which is also the int default, marks the total row.
  /// </summary>
  public bool IsTotalRow => SaleId == 0;
  /// <summary>
  /// Here the failure stages count: in-progress takes four stages, failed takes both failure stages
  /// plus Cancelled, and completed is DeliverySuccess alone, so each of the eight stages falls in
  /// exactly one group.
  /// </summary>
  public int TotalInProgress => WaitPickup + Picking + Transporting + Delivering;
  public int TotalFailed => PickupFailed + DeliveryFailed + Cancelled;
  public int TotalCompleted => DeliverySuccess;
  /// <summary>
  /// Computed in double and rounded to two places, by default to the nearest even digit at a
  /// midpoint; 2 of 3 orders gives 66.67, and zero orders gives 0.
  /// </summary>
  public double SuccessRate => TotalOrders > 0 ? Math.Round((double)TotalCompleted / TotalOrders * 100, 2) : 0;
  public decimal TotalInProgressRevenue => WaitPickupRevenue + PickingRevenue + TransportingRevenue + DeliveringRevenue;
  public decimal TotalFailedRevenue => PickupFailedRevenue + DeliveryFailedRevenue + CancelledRevenue;
  public decimal TotalCompletedRevenue => DeliverySuccessRevenue;

  /// <summary>
  /// Uses the same four stages as TotalInProgress, so the count, revenue and collect groupings line
  /// up.
  /// </summary>
  public decimal TotalInProgressCollectAmount => WaitPickupCollectAmount + PickingCollectAmount +
                                                     TransportingCollectAmount + DeliveringCollectAmount;

  public decimal TotalFailedCollectAmount => PickupFailedCollectAmount + DeliveryFailedCollectAmount + CancelledCollectAmount;
  public decimal TotalCompletedCollectAmount => DeliverySuccessCollectAmount;
}
