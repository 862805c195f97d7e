/*
 * Immutable record saying whether an official fee applies or is locked, with the fee, weight and
 * an optional error.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public sealed record FranchiseOfficialFeeLock(
    bool Applicable,
    bool Locked,
    decimal? OfficialFee,
    int? WeightGram,
    bool CodBelowFeeHold,
    string? Error = null)
{
    /// <summary>
    /// Shared default in which every flag is false and every value is null.
    /// </summary>
    public static readonly FranchiseOfficialFeeLock NotApplicable =
        new(false, false, null, null, false, null);
}
