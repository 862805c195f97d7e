/*
 * Holds per-driver productivity rows and keeps a grand-total row in step with them, because
 * assigning Items replaces the list and rebuilds DriverProductivityTotalItem at once. The total is
 * recomputed only through the setter, so adding to or editing the list returned by the getter
 * leaves the total stale.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Results
{
    using Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Operations;

    using Lada.Framework.DTO;

    public class DriverProductivityReportByDateResult : BaseResult
    {
        private List<DriverProductivityGroupItem> _items = new List<DriverProductivityGroupItem>();

        public List<DriverProductivityGroupItem> Items
        {
            get => _items;
            set
            {
                // A null assignment becomes an empty list, so the getter never returns null and
                // the total resets to an empty item.
                _items = value ?? new List<DriverProductivityGroupItem>();
                UpdateTotalItem();
            }
        }

        /// <summary>
        /// Tổng số dòng (shipper)
        /// </summary>
        public double TotalRecord { get; set; }

        public DriverProductivityGroupItem DriverProductivityTotalItem { get; private set; } = new DriverProductivityGroupItem();

        private void UpdateTotalItem()
        {
            if (_items == null || !_items.Any())
            {
                DriverProductivityTotalItem = new DriverProductivityGroupItem();
                return;
            }

            // Sums the counts across rows, so drivers with 3 and 5 pickups give 8. The total row
            // leaves its daily details empty.
            DriverProductivityTotalItem = new DriverProductivityGroupItem()
            {
                DriverId = 0,
                DriverUserName = "",
                DriverFullName = "TỔNG CỘNG",
                PickupCount = _items.Sum(x => x.PickupCount),
                DeliveryCount = _items.Sum(x => x.DeliveryCount),
                TotalCount = _items.Sum(x => x.TotalCount),
                DailyDetails = new List<DriverProductivityReportByDateItem>()
            };
        }
    }
}
