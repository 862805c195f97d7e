/*
 * Adds agency identity and a deleted flag to the per-status amounts inherited from
 * OrderRevenueStatusAmounts.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders;

public class OrderRevenueByAgencyItem : OrderRevenueStatusAmounts
{
    public int AgencyId { get; set; }
    public string? AgencyCode { get; set; }
    public string? AgencyName { get; set; }
    public bool AgencyIsDeleted { get; set; }
}
