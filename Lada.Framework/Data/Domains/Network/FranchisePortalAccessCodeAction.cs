using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>
/// The access-code history actions under the names the code-creation path uses.
/// </summary>
public static class FranchisePortalAccessCodeAction
{
    public const FranchisePortalAccessHistoryAction CreateCode = FranchisePortalAccessHistoryAction.Create;
    public const FranchisePortalAccessHistoryAction Extend = FranchisePortalAccessHistoryAction.Extend;
    public const FranchisePortalAccessHistoryAction Revoke = FranchisePortalAccessHistoryAction.Revoke;
}
