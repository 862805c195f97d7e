/*
 * Holds per-day fuel refill rows and rebuilds a grand-total TotalItem whenever Items is assigned.
 * A null assignment becomes an empty list and a blank TotalItem. Changing the list in place does
 * not refresh the total, and TotalRecord is set separately rather than taken from the row count.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Results
{
    using Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.FuelCards;
    using Lada.Framework.DTO;

    public class FuelRefillReportByDateResult : BaseResult
    {
        private List<FuelRefillReportByDateItem> _items = new List<FuelRefillReportByDateItem>();

        public List<FuelRefillReportByDateItem> Items
        {
            get => _items;
            set
            {
                _items = value ?? new List<FuelRefillReportByDateItem>();
                UpdateTotalItem();
            }
        }

        /// <summary>
        /// Số ngày (số dòng)
        /// </summary>
        public int TotalRecord { get; set; }

        public FuelRefillReportByDateItem TotalItem { get; private set; } = new FuelRefillReportByDateItem();

        private void UpdateTotalItem()
        {
            if (_items == null || !_items.Any())
            {
                TotalItem = new FuelRefillReportByDateItem();
                return;
            }

            // Liters and amount are summed once and reused, so the average price is weighted by
            // volume. For example, 10 L for 200,000 and 30 L for 660,000 give 860,000 / 40 =
            // 21,500 per liter, not the mean of the daily prices.
            var totalActualLiters = _items.Sum(x => x.TotalActualLiters);
            var totalActualAmount = _items.Sum(x => x.TotalActualAmount);
            var totalCardAmount = _items.Sum(x => x.TotalCardAmount);
            var totalCashAmount = _items.Sum(x => x.TotalCashAmount);

            TotalItem = new FuelRefillReportByDateItem()
            {
                RefillDate = DateTime.MinValue,
                TotalRefillCount = _items.Sum(x => x.TotalRefillCount),
                TotalDistanceKm = _items.Sum(x => x.TotalDistanceKm),
                TotalActualLiters = totalActualLiters,
                TotalActualAmount = totalActualAmount,
                AvgUnitPrice = totalActualLiters > 0 ? totalActualAmount / totalActualLiters : 0,
                TotalCardAmount = totalCardAmount,
                TotalCashAmount = totalCashAmount
            };
        }
    }
}
