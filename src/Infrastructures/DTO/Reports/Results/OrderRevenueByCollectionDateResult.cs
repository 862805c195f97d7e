/*
 * Holds revenue rows grouped by collection date together with a summed total row that is kept
 * current. The Items setter, AddItem and ClearItems each call UpdateTotalItem, which rebuilds
 * TotalItem by summing every count and revenue field across the rows. Changes made directly to the
 * list returned by Items do not refresh TotalItem.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Results
{
    public class OrderRevenueByCollectionDateResult : BaseResult
    {
        private List<OrderRevenueByCollectionDateItem> _items = new();
        public OrderRevenueByCollectionDateItem TotalItem { get; private set; } = new();

        public List<OrderRevenueByCollectionDateItem> Items
        {
            get => _items;
            set
            {
                // Assigning null stores an empty list, so the total resets to a blank item instead
                // of failing.
                _items = value ?? new List<OrderRevenueByCollectionDateItem>();
                UpdateTotalItem();
            }
        }

        /// <summary>
        /// Set by the caller and not derived from Items in this class.
        /// </summary>
        public double TotalRecord { get; set; }

        private void UpdateTotalItem()
        {
            if (_items == null || !_items.Any())
            {
                TotalItem = new OrderRevenueByCollectionDateItem();
                return;
            }

            // The total row carries DateTime.MinValue rather than a real date; with two rows
            // having TotalOrders 3 and 5, TotalItem.TotalOrders becomes 8.
            TotalItem = new OrderRevenueByCollectionDateItem
            {
                CollectionDate = DateTime.MinValue,
                TotalOrders = _items.Sum(x => x.TotalOrders),
                TotalRevenue = _items.Sum(x => x.TotalRevenue),
                UnpaidOrders = _items.Sum(x => x.UnpaidOrders),
                UnpaidRevenue = _items.Sum(x => x.UnpaidRevenue),
                WaitingConfirmationOrders = _items.Sum(x => x.WaitingConfirmationOrders),
                WaitingConfirmationRevenue = _items.Sum(x => x.WaitingConfirmationRevenue),
                PaidOrders = _items.Sum(x => x.PaidOrders),
                PaidRevenue = _items.Sum(x => x.PaidRevenue),
                RecognizedRevenue = _items.Sum(x => x.RecognizedRevenue),
            };
        }

        public void AddItem(OrderRevenueByCollectionDateItem item)
        {
            if (item != null)
            {
                _items.Add(item);
                UpdateTotalItem();
            }
        }

        public void ClearItems()
        {
            _items.Clear();
            UpdateTotalItem();
        }
    }
}
