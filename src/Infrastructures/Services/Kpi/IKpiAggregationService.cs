using Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi
{
    /// <summary>
    /// Aggregation reads posted adjustments only, so its totals can differ from a preview that
    /// includes DRAFT adjustments.
    /// </summary>
    public interface IKpiAggregationService
    {
        /// <summary>
        /// What-if / aggregation view over posted adjustments only.
        /// DRAFT adjustments are not included here; use adjustment preview for scope-aware DRAFT projection.
        /// </summary>
        Task<KpiAggregationResult> AggregateAsync(KpiAggregationQuery query, int currentUserId);
    }
}
