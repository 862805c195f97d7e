using System.Collections.Generic;
using System.Linq;
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Results
{
    /// <summary>
    /// Holds one row per salesperson in Items, plus a totals row labelled "TỔNG CỘNG".
    /// </summary>
    public class SaleDebtResult : BaseResult
    {
        private List<SaleDebtItem> _items = new List<SaleDebtItem>();

        public List<SaleDebtItem> Items
        {
            // As with the order report, edits made straight to this list do not refresh
            // SaleDebtTotalItem.
            get => _items;
            set
            {
                _items = value ?? new List<SaleDebtItem>();
                UpdateTotalItem();
            }
        }

        public SaleDebtItem SaleDebtTotalItem { get; private set; } = new SaleDebtItem();

        public double TotalRecord { get; set; }

        /// <summary>
        /// Tự động tính toán item tổng dựa trên danh sách hiện tại
        /// </summary>
        private void UpdateTotalItem()
        {
            // This guard also protects the Max call below, which throws on an empty sequence.
            if (_items == null || !_items.Any())
            {
                SaleDebtTotalItem = new SaleDebtItem();
                return;
            }

            // CollectionRate is an unweighted mean of the per-row rates. For example, rows at 100
            // and 0 give 50 even if their order counts differ. LastUpdated takes the latest value
            // among the rows.
            SaleDebtTotalItem = new SaleDebtItem
            {
                // Tổng cộng thông tin TỔNG CỘNG
                SaleId = 0, // Sẽ được thay thế trong view
                SaleName = "TỔNG CỘNG",
                SalePhoneNumber = "", // Sẽ được thay thế trong view
                TotalOrders = _items.Sum(x => x.TotalOrders),
                TotalRevenue = _items.Sum(x => x.TotalRevenue),
                TotalCollected = _items.Sum(x => x.TotalCollected),
                TotalDebt = _items.Sum(x => x.TotalDebt),
                UncollectedOrders = _items.Sum(x => x.UncollectedOrders),
                CollectedOrders = _items.Sum(x => x.CollectedOrders),
                CollectionRate = _items.Any() ? _items.Average(x => x.CollectionRate) : 0, // Trung bình
                LastUpdated = _items.Max(x => x.LastUpdated)
            };
        }

        /// <summary>
        /// Thêm một item vào danh sách và cập nhật tổng
        /// </summary>
        /// <param name="item">Item cần thêm</param>
        public void AddItem(SaleDebtItem item)
        {
            // A null item is skipped and the totals stay as they were.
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
            // Because the list instance is shared, this also empties a list that was passed to the
            // setter.
            _items.Clear();
            UpdateTotalItem();
        }
    }
}
