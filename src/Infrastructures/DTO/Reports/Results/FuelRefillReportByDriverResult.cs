/*
 * Holds per-driver fuel refill rows and rebuilds a grand-total TotalItem whenever Items is
 * assigned. A null assignment becomes an empty list and a blank TotalItem. Changing the list in
 * place does not refresh the total, and TotalRecord is set separately from the row count.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Results
{
    using Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.FuelCards;
    using Lada.Framework.DTO;

    public class FuelRefillReportByDriverResult : BaseResult
    {
        private List<FuelRefillReportByDriverItem> _items = new List<FuelRefillReportByDriverItem>();

        public List<FuelRefillReportByDriverItem> Items
        {
            get => _items;
            set
            {
                _items = value ?? new List<FuelRefillReportByDriverItem>();
                UpdateTotalItem();
            }
        }

        /// <summary>
        /// Số lái xe (số dòng)
        /// </summary>
        public int TotalRecord { get; set; }

        public FuelRefillReportByDriverItem TotalItem { get; private set; } = new FuelRefillReportByDriverItem();

        private void UpdateTotalItem()
        {
            if (_items == null || !_items.Any())
            {
                TotalItem = new FuelRefillReportByDriverItem();
                return;
            }

            // Liters and amount are summed once and reused, so the average is weighted by volume.
            // For example, 20 L for 400,000 and 20 L for 440,000 give 840,000 / 40 = 21,000 per
            // liter.
            var totalActualLiters = _items.Sum(x => x.TotalActualLiters);
            var totalActualAmount = _items.Sum(x => x.TotalActualAmount);
            var totalCardAmount = _items.Sum(x => x.TotalCardAmount);
            var totalCashAmount = _items.Sum(x => x.TotalCashAmount);

            TotalItem = new FuelRefillReportByDriverItem()
            {
                DriverId = 0,
                DriverUserName = "",
                DriverFullName = "TỔNG CỘNG",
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
