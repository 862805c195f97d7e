/*
 * Immutable, init-only result of one chat distribution attempt, compared by value as a record.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

public sealed record ChatDistributionOutcome
{
    public bool Ran { get; init; }
    public bool Assigned { get; init; }
    public int? ChosenStaffId { get; init; }
    /// <summary>
    /// Both string properties default to empty rather than null when an initializer leaves them
    /// unset.
    /// </summary>
    public string RuleCode { get; init; } = string.Empty;
    public bool IsDryRun { get; init; }
    public string SkipReason { get; init; } = string.Empty;
}
