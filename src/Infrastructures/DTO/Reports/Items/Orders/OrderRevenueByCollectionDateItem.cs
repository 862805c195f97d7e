/*
 * Holds order counts and revenue for one collection date split by payment state, and derives
 * display text and percentage rates from them.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders;

public class OrderRevenueByCollectionDateItem
{
  public DateTime CollectionDate { get; set; }
  /// <summary>
  /// A CollectionDate left at DateTime.MinValue, also the default, marks the total row and shows a
  /// fixed label.
  /// </summary>
  public string CollectionDateStr => CollectionDate == DateTime.MinValue
       ? "TỔNG CỘNG"
       : CollectionDate.ToString("dd/MM/yyyy");
  public int TotalOrders { get; set; }
  public decimal TotalRevenue { get; set; }
  public int UnpaidOrders { get; set; }
  public decimal UnpaidRevenue { get; set; }
  public int WaitingConfirmationOrders { get; set; }
  public decimal WaitingConfirmationRevenue { get; set; }
  public int PaidOrders { get; set; }
  public decimal PaidRevenue { get; set; }
  public decimal RecognizedRevenue { get; set; }
  public bool IsTotalRow => CollectionDate == DateTime.MinValue;
  /// <summary>
  /// Casting to decimal avoids integer division: 3 paid of 4 gives 75, and zero orders gives 0.
  /// </summary>
  public decimal PaymentRate => TotalOrders > 0 ? PaidOrders / (decimal)TotalOrders * 100 : 0;
  public decimal UnpaidRate => TotalOrders > 0 ? UnpaidOrders / (decimal)TotalOrders * 100 : 0;
  public decimal WaitingConfirmationRate => TotalOrders > 0 ? WaitingConfirmationOrders / (decimal)TotalOrders * 100 : 0;
}
