/*
 * Counts the candidates onboarded during the KPI period whose recruiter is the subject staff user.
 * A single count query does the work, with no agency scope involved. This is the per-person
 * counterpart of the agency onboarding count.
 */
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi.Providers;

/// <summary>
/// hr.onboard-count — Onboard nhân sự.
/// Source: Candidate.OnboardedTime WHERE Candidate.Status=Onboarded (6).
/// Người tham gia: Candidate.RecruiterId = SubjectId (người được giao).
/// </summary>
public class HrOnboardCountProvider : IKpiActualProvider
{
    private readonly IRepository<Candidate> _candidateRepository;

    public HrOnboardCountProvider(IRepository<Candidate> candidateRepository)
    {
        _candidateRepository = candidateRepository;
    }

    public string Code => KpiSourceCodes.HrOnboardCount;
    public KpiSubjectKind AppliesTo => KpiSubjectKind.Staff;

    public async Task<KpiActualResult> GetActualAsync(KpiActualContext context)
    {
        // Both period bounds are inclusive. Candidates without an OnboardedTime, or whose status
        // is not Onboarded, are never counted. A subject with no matching candidates gets 0.
        var count = await _candidateRepository.Query()
            .CountAsync(c => c.RecruiterId == context.SubjectId && c.Status == CandidateStatus.Onboarded
                && c.OnboardedTime != null && c.OnboardedTime >= context.FromDate && c.OnboardedTime <= context.ToDate);

        // The detail stores the subject as recruiterUserId, alongside the formula and the period.
        return KpiActualResult.From(count, JsonConvert.SerializeObject(new
        {
            formula = "Candidate.OnboardedTime + Candidate.RecruiterId",
            context.FromDate,
            context.ToDate,
            recruiterUserId = context.SubjectId
        }));
    }
}
