/*
 * Carries one salesperson's debt figures; CollectionRate and TotalDebt are stored, not computed
 * here from revenue and collected amounts.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders;

public class SaleDebtItem
{
  public int SaleId { get; set; }
  public string SaleName { get; set; } = "";
  public string SalePhoneNumber { get; set; } = "";
  public int TotalOrders { get; set; }
  public decimal TotalRevenue { get; set; }
  public decimal TotalCollected { get; set; }
  public decimal TotalDebt { get; set; }
  public int UncollectedOrders { get; set; }
  public int CollectedOrders { get; set; }
  public decimal CollectionRate { get; set; }
  public DateTime LastUpdated { get; set; }
}
