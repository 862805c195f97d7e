/*
 * Holds a list of per-sale revenue rows and a grand-total row kept in step with it. Assigning
 * Items swaps null for an empty list and rebuilds SaleRevenueTotalItem by summing each stored
 * metric across the rows. Changing the list in place through the getter does not refresh the
 * total, so callers build the full list first and then assign it.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Results
{
    /// <summary>
    /// Kết quả báo cáo doanh thu sale
    /// </summary>
    public class SaleRevenueResult : BaseResult
    {
        /// <summary>
        /// Auto-calculate total item when set
        /// </summary>
        public List<SaleRevenueItem> Items
        {
            get { return _items; }
            set  
            {     
                // Null becomes an empty list, so the getter never returns null and the total
                // resets to a blank item.
                _items = value ?? new List<SaleRevenueItem>();          
                UpdateTotalItem();
            }
        }

        /// <summary>
        /// Starts empty, matching the blank SaleRevenueTotalItem below, so a result whose Items was
        /// never assigned is consistent.
        /// </summary>
        private List<SaleRevenueItem> _items = new List<SaleRevenueItem>();

        /// <summary>
        /// Total record count.
        /// </summary>
        public double TotalRecord { get; set; }

        /// <summary>
        /// Tổng cộng tất cả các metric
        /// </summary>
        public SaleRevenueItem SaleRevenueTotalItem { get; private set; } = new SaleRevenueItem();

        /// <summary>
        /// Cập nhật dòng tổng cộng
        /// </summary>
        private void UpdateTotalItem()
        {
            if (_items == null || !_items.Any())
            {
                // With no rows the total is a default item, without the TỔNG CỘNG label.
                SaleRevenueTotalItem = new SaleRevenueItem();
                return;
            }

            // Each listed metric is summed over all rows, e.g. TotalOrders of 5 and 7 gives 12;
            // SaleId 0 and the label mark it as the total row, and members not set here keep their
            // defaults.
            SaleRevenueTotalItem = new SaleRevenueItem
            {
                SaleId = 0,
                SaleName = "TỔNG CỘNG",
                SalePhoneNumber = "",
                TotalOrders = _items.Sum(x => x.TotalOrders),
                TotalRevenue = _items.Sum(x => x.TotalRevenue),
                TotalCollectAmount = _items.Sum(x => x.TotalCollectAmount),
                WaitPickup = _items.Sum(x => x.WaitPickup),
                WaitPickupRevenue = _items.Sum(x => x.WaitPickupRevenue),
                WaitPickupCollectAmount = _items.Sum(x => x.WaitPickupCollectAmount),
                Picking = _items.Sum(x => x.Picking),
                PickingRevenue = _items.Sum(x => x.PickingRevenue),
                PickingCollectAmount = _items.Sum(x => x.PickingCollectAmount),
                PickupFailed = _items.Sum(x => x.PickupFailed),
                PickupFailedRevenue = _items.Sum(x => x.PickupFailedRevenue),
                PickupFailedCollectAmount = _items.Sum(x => x.PickupFailedCollectAmount),
                Transporting = _items.Sum(x => x.Transporting),
                TransportingRevenue = _items.Sum(x => x.TransportingRevenue),
                TransportingCollectAmount = _items.Sum(x => x.TransportingCollectAmount),
                Delivering = _items.Sum(x => x.Delivering),
                DeliveringRevenue = _items.Sum(x => x.DeliveringRevenue),
                DeliveringCollectAmount = _items.Sum(x => x.DeliveringCollectAmount),
                DeliveryFailed = _items.Sum(x => x.DeliveryFailed),
                DeliveryFailedRevenue = _items.Sum(x => x.DeliveryFailedRevenue),
                DeliveryFailedCollectAmount = _items.Sum(x => x.DeliveryFailedCollectAmount),
                DeliverySuccess = _items.Sum(x => x.DeliverySuccess),
                DeliverySuccessRevenue = _items.Sum(x => x.DeliverySuccessRevenue),
                DeliverySuccessCollectAmount = _items.Sum(x => x.DeliverySuccessCollectAmount),
                Cancelled = _items.Sum(x => x.Cancelled),
                CancelledRevenue = _items.Sum(x => x.CancelledRevenue),
                CancelledCollectAmount = _items.Sum(x => x.CancelledCollectAmount)
            };
        }
    }
}
