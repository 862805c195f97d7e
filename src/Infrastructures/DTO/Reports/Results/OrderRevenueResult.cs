using System;
using System.Collections.Generic;
using System.Linq;
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Results
{
    /// <summary>
    /// Holds one day's rows in Items and a totals row that is rebuilt after every set, add or clear
    /// made through this class.
    /// </summary>
    public class OrderRevenueResult : BaseResult
    {
        private List<OrderRevenueItem> _items = new List<OrderRevenueItem>();

        /// <summary>
        /// The getter returns the live list, so adding to or removing from it directly leaves
        /// OrderRevenueTotalItem stale; use AddItem or ClearItems instead.
        /// </summary>
        public List<OrderRevenueItem> Items
        {
            get => _items;
            set
            {
                // A null value becomes an empty list, so _items is never null after construction
                // and the totals become an empty item.
                _items = value ?? new List<OrderRevenueItem>();
                UpdateTotalItem();
            }
        }

        public OrderRevenueItem OrderRevenueTotalItem { get; private set; } = new OrderRevenueItem();

        public double TotalRecord { get; set; }

        /// <summary>
        /// Tự động tính toán item tổng dựa trên danh sách hiện tại
        /// </summary>
        private void UpdateTotalItem()
        {
            // An empty list yields a fresh default item rather than a row of zero sums.
            if (_items == null || !_items.Any())
            {
                OrderRevenueTotalItem = new OrderRevenueItem();
                return;
            }

            // A new object is built each time, so any reference to an earlier totals row keeps its
            // old figures. Every count, revenue and collected amount is a plain sum; for example,
            // rows with 3 and 5 orders give 8.
            OrderRevenueTotalItem = new OrderRevenueItem
            {
                // Tổng cộng thông tin TỔNG CỘNG
                OrderDate = DateTime.MinValue, // Sẽ được thay thế trong view
                TotalOrders = _items.Sum(x => x.TotalOrders),
                TotalRevenue = _items.Sum(x => x.TotalRevenue),
                TotalCollectAmount = _items.Sum(x => x.TotalCollectAmount),

                // Tổng theo trạng thái WaitPickup
                WaitPickup = _items.Sum(x => x.WaitPickup),
                WaitPickupRevenue = _items.Sum(x => x.WaitPickupRevenue),
                WaitPickupCollectAmount = _items.Sum(x => x.WaitPickupCollectAmount),

                // Tổng theo trạng thái Picking
                Picking = _items.Sum(x => x.Picking),
                PickingRevenue = _items.Sum(x => x.PickingRevenue),
                PickingCollectAmount = _items.Sum(x => x.PickingCollectAmount),

                // Tổng theo trạng thái Picked
                Picked = _items.Sum(x => x.Picked),
                PickedRevenue = _items.Sum(x => x.PickedRevenue),
                PickedCollectAmount = _items.Sum(x => x.PickedCollectAmount),

                // Tổng theo trạng thái InWarehouse
                InWarehouse = _items.Sum(x => x.InWarehouse),
                InWarehouseRevenue = _items.Sum(x => x.InWarehouseRevenue),
                InWarehouseCollectAmount = _items.Sum(x => x.InWarehouseCollectAmount),

                // Tổng theo trạng thái OutWarehouse
                OutWarehouse = _items.Sum(x => x.OutWarehouse),
                OutWarehouseRevenue = _items.Sum(x => x.OutWarehouseRevenue),
                OutWarehouseCollectAmount = _items.Sum(x => x.OutWarehouseCollectAmount),

                // Tổng theo trạng thái Delivering
                Delivering = _items.Sum(x => x.Delivering),
                DeliveringRevenue = _items.Sum(x => x.DeliveringRevenue),
                DeliveringCollectAmount = _items.Sum(x => x.DeliveringCollectAmount),

                // Tổng theo trạng thái Delivered
                Delivered = _items.Sum(x => x.Delivered),
                DeliveredRevenue = _items.Sum(x => x.DeliveredRevenue),
                DeliveredCollectAmount = _items.Sum(x => x.DeliveredCollectAmount),

                // Tổng theo trạng thái Cancelled
                Cancelled = _items.Sum(x => x.Cancelled),
                CancelledRevenue = _items.Sum(x => x.CancelledRevenue),
                CancelledCollectAmount = _items.Sum(x => x.CancelledCollectAmount)
            };
        }

        /// <summary>
        /// Thêm một item vào danh sách và cập nhật tổng
        /// </summary>
        /// <param name="item">Item cần thêm</param>
        public void AddItem(OrderRevenueItem item)
        {
            // A null item is ignored and the totals are left unchanged. Each add re-sums the whole
            // list.
            if (item != null)
            {
                _items.Add(item);
                UpdateTotalItem();
            }
        }

        /// <summary>
        /// Xóa tất cả items và reset tổng
        /// </summary>
        public void ClearItems()
        {
            // This clears the same list instance the setter was given, so the caller's list is
            // emptied too.
            _items.Clear();
            UpdateTotalItem();
        }
    }
}
