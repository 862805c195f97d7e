/*
 * Turns a user's role names into sidebar flags for the franchise settlement menu; Founder switches
 * on every flag, and a null or empty role list switches all of them off.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Quyết định hiển thị mục sidebar Quyết toán bưu cục theo role; không có role thì từ chối hết.
/// </summary>
public static class FranchiseSettlementNavPermissions
{
    public const string Founder = "Founder";
    public const string Manage = "FranchiseSettlement.Manage";
    public const string Confirm = "FranchiseSettlement.Confirm";

    /// <summary>
    /// Lists the same roles that grant HasViewRole in Resolve, as one comma-joined string.
    /// </summary>
    public const string ViewRoles = "FranchiseSettlement.Manage,FranchiseSettlement.Confirm,FranchiseWallet.View";

    public static FranchiseSettlementNavFlags Resolve(IReadOnlyCollection<string>? roles)
    {
        // The four-argument form leaves CanAdjustWallet at its default of false.
        if (roles is null || roles.Count == 0) return new(false, false, false, false);
        var isFounder = roles.Contains(Founder);
        return new FranchiseSettlementNavFlags(
            isFounder,
            isFounder || roles.Contains(Manage),
            isFounder || roles.Contains(Confirm),
            isFounder || roles.Contains(Manage) || roles.Contains(Confirm) || roles.Contains("FranchiseWallet.View"),
            isFounder || roles.Contains("FranchiseWallet.Manage"));
    }
}

/// <summary>
/// CanAdjustWallet defaults to false, so callers that pass four values get no wallet adjustment.
/// </summary>
public sealed record FranchiseSettlementNavFlags(
    bool IsFounder,
    bool CanManage,
    bool HasConfirmRole,
    bool HasViewRole,
    bool CanAdjustWallet = false);
