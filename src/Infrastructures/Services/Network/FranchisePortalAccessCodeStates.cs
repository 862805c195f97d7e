using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Services.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// The four states a portal access code can be in, and their Vietnamese labels. The state is derived,
/// not stored: a code that is not active is revoked, an active one past its expiry is expired, and
/// <see cref="FranchisePortalAccessRules.IsExpiringSoon"/> marks the ones about to expire.
/// </summary>
public static class FranchisePortalAccessCodeStates
{
    /// <summary>
    /// Keyed by the state constants that Of returns, so every result of Of has a label.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Labels = new Dictionary<string, string>
    {
        [Active] = "Đang dùng",
        [Expiring] = "Sắp hết hạn",
        [Expired] = "Hết hạn",
        [Revoked] = "Đã thu hồi",
    };

    /// <summary>
    /// Order matters. Revocation wins over expiry, and expiry is checked before expiring-soon. A
    /// code whose ExpiresAt equals now is already expired.
    /// </summary>
    public static string Of(FranchisePortalAccessCode accessCode, DateTimeOffset now)
        => accessCode.Status != FranchisePortalAccessCodeStatus.Active
            ? Revoked
            : accessCode.ExpiresAt <= now
                ? Expired
                : FranchisePortalAccessRules.IsExpiringSoon(accessCode, now)
                    ? Expiring
                    : Active;

    public const string Active = "active";
    public const string Expiring = "expiring";
    public const string Expired = "expired";
    public const string Revoked = "revoked";
}
