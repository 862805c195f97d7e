/*
 * Counts candidates onboarded during the KPI period by users who belong to the agencies in scope.
 * The agency list comes from the base ResolveScopeAsync, which decides between the context list
 * and the scope resolver. Every user whose AgencyId falls in that list is then treated as a
 * recruiter. Candidates are counted when their RecruiterId is one of those users, their status is
 * Onboarded and their OnboardedTime lies in the period. The JSON detail records the scope and how
 * many recruiters were found.
 */
using System.Data;
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi.Providers;

/// <summary>
/// agency.onboard-count — Onboard nhân sự trong chi nhánh.
/// Source Candidate.OnboardedTime WHERE Status=Onboarded — người tham gia dựa trên
/// Candidate.RecruiterId JOIN User (AgencyId trong phạm vi) — user phụ trách tuyển dụng
/// thuộc chi nhánh đó.
/// </summary>
public class AgencyOnboardCountProvider : AgencyScopedProviderBase
{
    private readonly IRepository<Candidate> _candidateRepository;
    private readonly IUserRepository<User> _userRepository;

    public AgencyOnboardCountProvider(
        IKpiAgencyScopeResolver scopeResolver, IRepository<Candidate> candidateRepository, IUserRepository<User> userRepository)
        : base(scopeResolver)
    {
        _candidateRepository = candidateRepository;
        _userRepository = userRepository;
    }

    public override string Code => KpiSourceCodes.AgencyOnboardCount;

    public override async Task<KpiActualResult> GetActualAsync(KpiActualContext context)
    {
        var agencyIds = await ResolveScopeAsync(context);
        // The scope is copied into a List so that its Contains call can be used as the membership
        // filter in the query below.
        var scope = agencyIds.ToList();

        // Any user attached to an in-scope agency counts here, not only recruiting staff. Users
        // with a null AgencyId are left out.
        var recruiterIds = await _userRepository.QueryAll()
            .Where(u => u.AgencyId != null && scope.Contains(u.AgencyId.Value))
            .Select(u => u.Id)
            .Distinct()
            .ToListAsync();
        // With no users in scope, for example when the scope itself is empty, the result is 0 and
        // the candidate query is skipped.
        if (recruiterIds.Count == 0) { return KpiActualResult.From(0, BuildDetail(context, agencyIds, 0)); }

        // Both period bounds are inclusive. If ToDate is midnight at the start of the last day, an
        // onboarding at 10:00 that day falls outside the count.
        var count = await _candidateRepository.Query()
            .CountAsync(c => c.RecruiterId != null && recruiterIds.Contains(c.RecruiterId.Value)
                && c.Status == CandidateStatus.Onboarded
                && c.OnboardedTime != null && c.OnboardedTime >= context.FromDate && c.OnboardedTime <= context.ToDate);

        return KpiActualResult.From(count, BuildDetail(context, agencyIds, recruiterIds.Count));
    }

    /// <summary>
    /// The detail holds the formula, period, subject, agency list and recruiter count, but no
    /// candidate ids.
    /// </summary>
    private static string BuildDetail(KpiActualContext context, IReadOnlyList<int> agencyIds, int recruiterCount) =>
        JsonConvert.SerializeObject(new
        {
            formula = "Candidate.OnboardedTime + Candidate.RecruiterId → User.AgencyId",
            context.FromDate,
            context.ToDate,
            context.SubjectId,
            agencyIds,
            recruiterCount
        });
}
