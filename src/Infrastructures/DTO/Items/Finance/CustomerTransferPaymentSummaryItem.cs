/*
 * Per-customer roll-up of orders whose fees wait to be settled. It holds contact and manager
 * details, order counts split by payment kind, money totals, the oldest and latest order dates, a
 * day count and a CanCreateBill flag.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;

/// <summary>
/// A customer with orders whose transfer fees wait to be paid or collected.
/// </summary>
public class CustomerTransferPaymentSummaryItem
{
    public int CustomerId { get; set; }
    /// <summary>
    /// These strings have no initializer, so an unset one is null.
    /// </summary>
    public string CustomerCode { get; set; }
    public string CustomerName { get; set; }
    public string CustomerPhone { get; set; }
    public string CustomerEmail { get; set; }
    public string CustomerAddress { get; set; }
    public int ManagerId { get; set; }
    public string ManagerName { get; set; }
    public int PendingOrderCount { get; set; }
    public int CodOrderCount { get; set; }
    public int BankTransferOrderCount { get; set; }
    public decimal TotalCodAmount { get; set; }
    public decimal TotalCodFee { get; set; }
    public decimal TotalTransferFee { get; set; }
    public decimal EstimatedNetAmount { get; set; }
    public DateTimeOffset? OldestOrderDate { get; set; }
    public DateTimeOffset? LatestOrderDate { get; set; }
    public int DaysFromOldest { get; set; }
    public bool CanCreateBill { get; set; }
}
