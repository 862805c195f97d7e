/*
 * Holds order counts, revenue and collect amounts for one order date across eight delivery stages,
 * and derives in-progress, failed and completed totals plus a success rate from those stored stage
 * values.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders;

public class OrderRevenueItem
{
  public DateTime OrderDate { get; set; }
  /// <summary>
  /// DateTime.MinValue, also the default for an unset OrderDate, marks the total row and shows a
  /// fixed label; any other date prints as two-digit day and month and four-digit year, with '/'
  /// replaced by the current culture's date separator.
  /// </summary>
  public string OrderDateStr => OrderDate == DateTime.MinValue
      ? "TỔNG CỘNG"
      : OrderDate.ToString("dd/MM/yyyy");

  public int TotalOrders { get; set; }
  public decimal TotalRevenue { get; set; }
  public decimal TotalCollectAmount { get; set; }

  public int WaitPickup { get; set; }
  public decimal WaitPickupRevenue { get; set; }
  public decimal WaitPickupCollectAmount { get; set; }

  public int Picking { get; set; }
  public decimal PickingRevenue { get; set; }
  public decimal PickingCollectAmount { get; set; }

  public int Picked { get; set; }
  public decimal PickedRevenue { get; set; }
  public decimal PickedCollectAmount { get; set; }

  public int InWarehouse { get; set; }
  public decimal InWarehouseRevenue { get; set; }
  public decimal InWarehouseCollectAmount { get; set; }

  public int OutWarehouse { get; set; }
  public decimal OutWarehouseRevenue { get; set; }
  public decimal OutWarehouseCollectAmount { get; set; }

  public int Delivering { get; set; }
  public decimal DeliveringRevenue { get; set; }
  public decimal DeliveringCollectAmount { get; set; }

  public int Delivered { get; set; }
  public decimal DeliveredRevenue { get; set; }
  public decimal DeliveredCollectAmount { get; set; }

  public int Cancelled { get; set; }
  public decimal CancelledRevenue { get; set; }
  public decimal CancelledCollectAmount { get; set; }

  public bool IsTotalRow => OrderDate == DateTime.MinValue;
  /// <summary>
  /// Sums the six stages before Delivered, and Cancelled is part of neither this nor
  /// TotalCompleted; for example WaitPickup 2, Picking 1 and Delivering 3 with zero elsewhere give
  /// 6.
  /// </summary>
  public int TotalInProgress => WaitPickup + Picking + Picked + InWarehouse + OutWarehouse + Delivering;
  public int TotalFailed => 0;
  public int TotalCompleted => Delivered;
  /// <summary>
  /// Divides Delivered by the stored TotalOrders after a cast to decimal, so 1 of 3 gives about
  /// 33.33 rather than 0; zero orders gives 0.
  /// </summary>
  public decimal SuccessRate => TotalOrders > 0
      ? (TotalCompleted / (decimal)TotalOrders) * 100
      : 0;

  public decimal TotalInProgressRevenue => WaitPickupRevenue + PickingRevenue + PickedRevenue +
                                               InWarehouseRevenue + OutWarehouseRevenue + DeliveringRevenue;

  public decimal TotalFailedRevenue => 0;

  public decimal TotalCompletedRevenue => DeliveredRevenue;
  public decimal TotalInProgressCollectAmount => WaitPickupCollectAmount + PickingCollectAmount + PickedCollectAmount +
                                                   InWarehouseCollectAmount + OutWarehouseCollectAmount + DeliveringCollectAmount;

  public decimal TotalFailedCollectAmount => 0;

  public decimal TotalCompletedCollectAmount => DeliveredCollectAmount;
}
