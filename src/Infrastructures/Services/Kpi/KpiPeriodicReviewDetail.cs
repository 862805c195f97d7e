/*
 * Bundles a periodic review item with an optional aggregation result.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi
{
    public class KpiPeriodicReviewDetail
    {
        public KpiPeriodicReviewItem Review { get; set; } = new KpiPeriodicReviewItem();
        /// <summary>
        /// Starts null, whereas Review starts as a new item.
        /// </summary>
        public KpiAggregationResult? Aggregation { get; set; }
    }
}
