/*
 * Holds customer revenue rows and a total row count, alongside the outcome fields inherited from
 * BaseResult.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Results
{
    using Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders;

    using Lada.Framework.DTO;

    public class CustomerRevenueResult : BaseResult
    {
        public double TotalRecord { get; set; }

        public List<CustomerRevenueItem> Items { get; set; } = new List<CustomerRevenueItem>();
    }
}
