/*
 * Holds backlog rows grouped by status and a total row that sums them column by column. Assigning
 * Items stores the list, using an empty one in place of null, and then rebuilds TotalItem right
 * away. Later in-place edits to the list are not reflected until Items is assigned again.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Results
{
    /// <summary>
    /// Kết quả GET_REPORT_ORDER_BACKLOG
    /// </summary>
    public class OrderBacklogResult : BaseResult
    {
        private List<OrderBacklogItem> _items = new();
        public List<OrderBacklogItem> Items
        {
            get => _items;
            set
            {
                _items = value ?? new List<OrderBacklogItem>();
                UpdateTotalItem();
            }
        }

        public OrderBacklogItem TotalItem { get; private set; } = new OrderBacklogItem();

        /// <summary>
        /// This flag is not read during totalling, so the fee columns are summed whatever its
        /// value.
        /// </summary>
        public bool ShowFee { get; set; }

        private void UpdateTotalItem()
        {
            // With no rows the method returns early, so TotalItem keeps whatever value it held
            // before.
            if (_items == null || !_items.Any()) return;

            // Each day bucket from D0 to D7Plus, Total and each matching fee column is summed on
            // its own. Total is the sum of the rows' Total values, not recomputed from the
            // buckets.
            TotalItem = new OrderBacklogItem
            {
                StatusGroup = "TỔNG CỘNG",
                StatusOrder = 99,

                D0 = _items.Sum(x => x.D0),
                D1 = _items.Sum(x => x.D1),
                D2 = _items.Sum(x => x.D2),
                D3 = _items.Sum(x => x.D3),
                D4 = _items.Sum(x => x.D4),
                D5 = _items.Sum(x => x.D5),
                D6 = _items.Sum(x => x.D6),
                D7 = _items.Sum(x => x.D7),
                D7Plus = _items.Sum(x => x.D7Plus),
                Total = _items.Sum(x => x.Total),

                FeeD0 = _items.Sum(x => x.FeeD0),
                FeeD1 = _items.Sum(x => x.FeeD1),
                FeeD2 = _items.Sum(x => x.FeeD2),
                FeeD3 = _items.Sum(x => x.FeeD3),
                FeeD4 = _items.Sum(x => x.FeeD4),
                FeeD5 = _items.Sum(x => x.FeeD5),
                FeeD6 = _items.Sum(x => x.FeeD6),
                FeeD7 = _items.Sum(x => x.FeeD7),
                FeeD7Plus = _items.Sum(x => x.FeeD7Plus),
                FeeTotal = _items.Sum(x => x.FeeTotal)
            };
        }
    }
}
