/*
 * Carries a candidate status review, with the new status, its note and the recruiter, plus a
 * status description computed from the enum.
 */
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;

public class CandidateReviewModel
{
    public int Id { get; set; }
    public CandidateStatus Status { get; set; }

    public string StatusStr => EnumHelper.GetDescription(Status);

    public string? StatusContent { get; set; }
    public int? RecruiterId { get; set; }

    public string RecruiterName { get; set; } = "";
}
