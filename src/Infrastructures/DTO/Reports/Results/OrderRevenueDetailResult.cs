/*
 * Plain container for detail rows and a record count that the caller sets separately from
 * Items.Count.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Results
{
    public class OrderRevenueDetailResult : BaseResult
    {
        public int TotalRecord { get; set; }
        public List<OrderRevenueDetailItem> Items { get; set; } = new();
    }
}
