using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>
/// Stored status of an access code. Expiry is not a status: a code past ExpiresAt stays Active and
/// reads as expired (FranchisePortalAccessCodeStates).
/// </summary>
public enum FranchisePortalAccessCodeStatus
{
    [Description("Đang hoạt động")]
    Active = 0,
    [Description("Đã thu hồi")]
    Revoked = 1
}
