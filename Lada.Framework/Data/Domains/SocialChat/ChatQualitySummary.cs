/*
 * Stores a staff member's chat quality score over the window WindowFrom to WindowTo, the
 * distribution weight taken from it, sample and criteria counts, compute time, and whether the
 * score is provisional and why.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.SocialChat;

/// <summary>A staff member's overall quality score and the distribution weight drawn from it.</summary>
public class ChatQualitySummary : BaseEntityWithKey<int>
{
    public int StaffId { get; set; }
    public decimal Score { get; set; }
    public decimal DistributionWeight { get; set; }
    public bool IsProvisional { get; set; }
    public string? ProvisionalReason { get; set; }
    public int TotalSample { get; set; }
    public int ScoredCriteriaCount { get; set; }
    public DateTimeOffset WindowFrom { get; set; }
    public DateTimeOffset WindowTo { get; set; }
    public DateTimeOffset ComputedAt { get; set; }
}
