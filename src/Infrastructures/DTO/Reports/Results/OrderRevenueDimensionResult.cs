/*
 * Generic result for rows of any type derived from OrderRevenueStatusAmounts. Assigning Items
 * recomputes Summary with OrderRevenueStatusAmounts.Sum and sets TotalRecord to the row count.
 * Edits to the returned list update neither value.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Results
{
    public class OrderRevenueDimensionResult<TItem> : BaseResult
        where TItem : OrderRevenueStatusAmounts
    {
        private List<TItem> _items = new();

        public List<TItem> Items
        {
            get => _items;
            set
            {
                // Null becomes an empty list, which gives TotalRecord 0.
                _items = value ?? new List<TItem>();
                Summary = OrderRevenueStatusAmounts.Sum(_items);
                TotalRecord = _items.Count;
            }
        }

        public OrderRevenueStatusAmounts Summary { get; private set; } = new();
        public int TotalRecord { get; private set; }
        public DateTimeOffset FromDate { get; set; }
        public DateTimeOffset ToDate { get; set; }
    }
}
