/*
 * Holds one salesperson's order counts and revenue split into unpaid, waiting-confirmation and
 * paid states, with no derived values.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders;

public class OrderRevenueBySaleItem
{
  public int SaleId { get; set; }
  public string SaleName { get; set; } = string.Empty;
  public string SaleUserName { get; set; } = string.Empty;
  public int TotalOrders { get; set; }
  public decimal TotalRevenue { get; set; }
  public int UnpaidOrders { get; set; }
  public decimal UnpaidRevenue { get; set; }
  public int WaitingConfirmationOrders { get; set; }
  public decimal WaitingConfirmationRevenue { get; set; }
  public int PaidOrders { get; set; }
  public decimal PaidRevenue { get; set; }
  /// <summary>
  /// Stored separately; nothing in this type derives it from the paid or total figures.
  /// </summary>
  public decimal RecognizedRevenue { get; set; }
}
