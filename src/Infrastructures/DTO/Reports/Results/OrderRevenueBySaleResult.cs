/*
 * Holds revenue rows keyed by SaleId plus a summed total row that is kept current. The Items
 * setter, AddItem and ClearItems each call UpdateTotalItem, which rebuilds TotalItem by summing
 * every count and revenue field across the rows. Edits made straight to the list returned by Items
 * leave TotalItem stale until one of those members runs again.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Results
{
    public class OrderRevenueBySaleResult : BaseResult
    {
        private List<OrderRevenueBySaleItem> _items = new();
        public OrderRevenueBySaleItem TotalItem { get; private set; } = new();

        public List<OrderRevenueBySaleItem> Items
        {
            get => _items;
            set
            {
                // Assigning null stores an empty list, and the total becomes a blank item.
                _items = value ?? new List<OrderRevenueBySaleItem>();
                UpdateTotalItem();
            }
        }

        public double TotalRecord { get; set; }

        private void UpdateTotalItem()
        {
            if (_items == null || !_items.Any())
            {
                TotalItem = new OrderRevenueBySaleItem();
                return;
            }

            // The total row carries SaleId 0 and a fixed text label in SaleName; rows with
            // PaidRevenue 100 and 250 give a total PaidRevenue of 350.
            TotalItem = new OrderRevenueBySaleItem
            {
                SaleId = 0,
                SaleName = "TỔNG CỘNG",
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

        public void AddItem(OrderRevenueBySaleItem item)
        {
            // Null items are ignored, leaving both the list and the total unchanged.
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
