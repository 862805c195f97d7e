/*
 * Fetches a metric's actual value asynchronously and scores it synchronously against an
 * assignment. Also exposes the registered source codes, a lookup in that set, and point-in-time
 * and ratio checks on metrics.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Domains.Kpi;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi
{
    public interface IKpiEngineService
    {
        IReadOnlyCollection<string> RegisteredSourceCodes { get; }

        bool IsSourceCodeRegistered(string sourceCode);

        Task<KpiActualResult> GetActualAsync(KpiMetric metric, KpiActualContext context);

        KpiScore CalculateScore(KpiMetric metric, KpiAssignment assignment, decimal actualValue);

        bool IsPointInTimeMetric(KpiMetric metric);

        bool IsRatioMetric(KpiMetric metric);
    }
}
