/*
 * Describes one order in a revenue detail listing and turns its nullable status code into display
 * text.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders;

public class OrderRevenueDetailItem
{
  public int OrderId { get; set; }
  public string? OrderCode { get; set; }
  public DateTimeOffset CreatedTime { get; set; }
  public int? Status { get; set; }
  /// <summary>
  /// A null Status, or a value not defined in OrderStatus, falls back to the description of
  /// OrderStatus.Failed, so an unknown code never reaches the cast.
  /// </summary>
  public string StatusName => Status is int status && Enum.IsDefined(typeof(OrderStatus), status)
      ? EnumHelper.GetDescription((OrderStatus)status)
      : EnumHelper.GetDescription(OrderStatus.Failed);
  public int StatusGroup { get; set; }
  public decimal Revenue { get; set; }
  public string? CustomerName { get; set; }
  public string? SaleName { get; set; }
  public string? AgencyName { get; set; }
  public int TotalItem { get; set; }
}
