/*
 * Reports whether the onboarding month containing a moment is closed. It first loads the ids of
 * metrics with either onboard-count source code, then checks for any assignment to those metrics
 * in that Vietnam-time month whose status is Actual.
 */
using Lada.Framework.Data.Domains.Kpi;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi;

/// <summary>
/// Detects whether a period is closed by the presence of an actual assignment
/// for an onboard-count metric. Periods without any such assignment are
/// considered open.
/// </summary>
public class KpiPeriodLockService : IKpiPeriodLockService
{
    private readonly IRepository<KpiAssignment> _assignmentRepository;
    private readonly IRepository<KpiMetric> _metricRepository;

    public KpiPeriodLockService(
        IRepository<KpiAssignment> assignmentRepository,
        IRepository<KpiMetric> metricRepository)
    {
        _assignmentRepository = assignmentRepository;
        _metricRepository = metricRepository;
    }

    public async Task<bool> IsOnboardPeriodClosedAsync(DateTimeOffset moment)
    {
        // Shifting to UTC+7 before reading Year and Month matters near month ends: 2024-01-31
        // 18:00 UTC becomes 2024-02-01 01:00 local, so February is checked.
        var local = moment.ToOffset(KpiPeriod.Offset);

        var onboardMetricIds = await _metricRepository.QueryAll()
            .Where(m => m.SourceCode == "hr.onboard-count" || m.SourceCode == "agency.onboard-count")
            .Select(m => m.Id)
            .ToListAsync();

        // With no onboard metrics defined, the second query is skipped and the period is reported
        // open.
        if (onboardMetricIds.Count == 0)
        {
            return false;
        }

        var hasActual = await _assignmentRepository.Query()
            .AnyAsync(x =>
                onboardMetricIds.Contains(x.MetricId)
                && x.PeriodYear == local.Year
                && x.PeriodMonth == local.Month
                && x.Status == KpiAssignmentStatus.Actual);

        return hasActual;
    }
}
