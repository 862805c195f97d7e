/*
 * Holds one advertising platform login as a plain data row. It keeps the app credentials, the
 * current access and refresh tokens with the access token's expiry, and the last sync time and
 * error message; the ad accounts it owns hang off Accounts.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Ads;

/// <summary>An advertising platform login (OAuth app and tokens) that owns ad accounts.</summary>
public class AdsConnection : BaseEntityWithKey<int>
{
    public string Name { get; set; }
    public AdsPlatform Platform { get; set; }
    public AdsConnectionStatus Status { get; set; }
    public string? Description { get; set; }
    public string? ClientId { get; set; }
    public string? ClientSecret { get; set; }
    public string? DeveloperToken { get; set; }
    public string? LoginCustomerId { get; set; }
    public string? RedirectUri { get; set; }
    public string? ApiVersion { get; set; }
    public string? CredentialPayloadJson { get; set; }
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    public DateTimeOffset? AccessTokenExpiresAt { get; set; }
    public bool IsActive { get; set; }
    public DateTimeOffset? LastSyncedAt { get; set; }
    public string? LastErrorMessage { get; set; }
    /// <summary>
    /// Starts as an empty list, so accounts can be added to a new connection without a null check.
    /// </summary>
    public ICollection<AdsAccount> Accounts { get; set; } = new List<AdsAccount>();
}
