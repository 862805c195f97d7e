namespace Lada.Framework.Data.Domains.Network;

/// <summary>The access code statuses under the short name the code search uses.</summary>
public static class AccessCodeStatus
{
    public const FranchisePortalAccessCodeStatus Active = FranchisePortalAccessCodeStatus.Active;
    public const FranchisePortalAccessCodeStatus Revoked = FranchisePortalAccessCodeStatus.Revoked;
}
