/*
 * Bundles a customer id with status, physical-status, pay-fee-type and customer option lists for
 * an order list, each list starting empty rather than null.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Filters.Orders
{
    public class OrderListFilter
    {
        public int CustomerId { get; set; }
        public List<FilterOption> StatusOptions { get; set; } = new();
        public List<FilterOption> PhysicalStatusOptions { get; set; } = new();
        public List<FilterOption> PayFeeTypeOptions { get; set; } = new();
        public List<CustomerOption> CustomerOptions { get; set; } = new();
    }
}
