/*
 * Converts KPI metric and KPI assignment entities into their item and model DTOs, and turns models
 * back into entities, through extension methods called as entity.ToItem() or model.ToEntity().
 * Each method is a single call to the generic MapTo with the source and destination types written
 * out, so the property copying is done by MapTo and not here.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Kpi;
using Lada.Framework.Data.Domains.Kpi;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles
{
    /// <summary>
    /// Extension methods cho Mapper giữa KPI DTO và Entity
    /// Sử dụng: entity.ToItem() hoặc model.ToEntity()
    /// </summary>
    public static class KpiMappingExtensions
    {
        // === KpiMetric ===

        public static KpiMetricItem ToItem(this KpiMetric entity)
        {
            return entity.MapTo<KpiMetric, KpiMetricItem>();
        }

        public static KpiMetricModel ToModel(this KpiMetric entity)
        {
            return entity.MapTo<KpiMetric, KpiMetricModel>();
        }

        /// <summary>
        /// The reverse direction starts from the model; this class has no conversion from item to
        /// entity.
        /// </summary>
        public static KpiMetric ToEntity(this KpiMetricModel model)
        {
            return model.MapTo<KpiMetricModel, KpiMetric>();
        }

        // === KpiAssignment ===

        public static KpiAssignmentItem ToItem(this KpiAssignment entity)
        {
            return entity.MapTo<KpiAssignment, KpiAssignmentItem>();
        }

        public static KpiAssignmentModel ToModel(this KpiAssignment entity)
        {
            return entity.MapTo<KpiAssignment, KpiAssignmentModel>();
        }

        public static KpiAssignment ToEntity(this KpiAssignmentModel model)
        {
            return model.MapTo<KpiAssignmentModel, KpiAssignment>();
        }
    }
}
