/*
 * Holds the per-truck fuel refill report rows and a grand-total row derived from them. Assigning
 * Items is what triggers the recomputation, so TotalItem matches the list as it was when assigned.
 * Adding to the returned list in place does not refresh it.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.FuelCards;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Results
{
    /// <summary>
    /// Kết quả V7 theo xe
    /// </summary>
    public class FuelRefillReportByTruckResult : BaseResult
    {
        private List<FuelRefillReportByTruckSummaryItem> _items = new();
        public List<FuelRefillReportByTruckSummaryItem> Items
        {
            get => _items;
            set
            {
                // A null assignment is stored as an empty list, so the getter never returns null
                // and the total becomes a blank row.
                _items = value ?? new List<FuelRefillReportByTruckSummaryItem>();
                UpdateTotalItem();
            }
        }
        public int TotalRecord { get; set; }
        public FuelRefillReportByTruckSummaryItem TotalItem { get; private set; } = new FuelRefillReportByTruckSummaryItem();

        private void UpdateTotalItem()
        {
            if (_items == null || !_items.Any())
            {
                TotalItem = new FuelRefillReportByTruckSummaryItem();
                return;
            }

            var totalLiters = _items.Sum(x => x.TotalActualLiters);
            var totalAmount = _items.Sum(x => x.TotalActualAmount);

            // AvgUnitPrice is weighted by volume rather than being a mean of per-truck prices: 100
            // liters costing 2,000,000 in total gives 20,000. When total liters is zero it is set
            // to 0 instead of dividing by zero.
            TotalItem = new FuelRefillReportByTruckSummaryItem
            {
                TruckId = 0,
                TruckPlate = "",
                TruckName = "TỔNG CỘNG",
                TotalRefillCount = _items.Sum(x => x.TotalRefillCount),
                TotalDistanceKm = _items.Sum(x => x.TotalDistanceKm),
                TotalActualLiters = totalLiters,
                TotalActualAmount = totalAmount,
                AvgUnitPrice = totalLiters > 0 ? totalAmount / totalLiters : 0,
                TotalCardAmount = _items.Sum(x => x.TotalCardAmount),
                TotalCashAmount = _items.Sum(x => x.TotalCashAmount)
            };
        }
    }
}
