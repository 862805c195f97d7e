/*
 * Holds order production rows and a total row that is kept in step with them. Assigning Items,
 * AddItem and ClearItems each end by rebuilding the total with a full pass over all rows. Adding n
 * rows one at a time therefore does n full passes.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Results
{
    /// <summary>
    /// Kết quả GET_ORDER_PRODUCTION_REPORT
    /// </summary>
    public class OrderProductionResult : BaseResult
    {
        private List<OrderProductionItem> _items = new();
        public List<OrderProductionItem> Items
        {
            get => _items;
            set
            {
                _items = value ?? new List<OrderProductionItem>();
                UpdateTotalItem();
            }
        }

        public OrderProductionItem OrderProductionTotalItem { get; private set; } = new OrderProductionItem();

        /// <summary>
        /// The caller sets this value; none of the methods here update it from the row count.
        /// </summary>
        public double TotalRecord { get; set; }

        private void UpdateTotalItem()
        {
            if (_items == null || !_items.Any())
            {
                OrderProductionTotalItem = new OrderProductionItem();
                return;
            }

            // A sum row spans many dates, so OrderDate is set to DateTime.MinValue rather than to
            // any row's date.
            OrderProductionTotalItem = new OrderProductionItem
            {
                OrderDate = DateTime.MinValue,
                TotalOrders = _items.Sum(x => x.TotalOrders),
                WaitPickup = _items.Sum(x => x.WaitPickup),
                Picking = _items.Sum(x => x.Picking),
                PickupFailed = _items.Sum(x => x.PickupFailed),
                InTransit = _items.Sum(x => x.InTransit),
                Delivering = _items.Sum(x => x.Delivering),
                Delivered = _items.Sum(x => x.Delivered),
                DeliveryFailed = _items.Sum(x => x.DeliveryFailed),
                Cancelled = _items.Sum(x => x.Cancelled),
                LostOrDamaged = _items.Sum(x => x.LostOrDamaged),
                InStorage = _items.Sum(x => x.InStorage)
            };
        }
        public void AddItem(OrderProductionItem item)
        {
            // A null item is ignored, and the total is not recomputed.
            if (item != null)
            {
                _items.Add(item);
                UpdateTotalItem();
            }
        }

        public void ClearItems()
        {
            // This clears the stored list instance itself, so a list previously passed to the
            // Items setter is emptied too.
            _items.Clear();
            UpdateTotalItem();
        }
    }
}
