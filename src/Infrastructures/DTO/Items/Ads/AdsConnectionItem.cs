/*
 * Describes one ad platform connection, with its status, OAuth-related settings, token state, sync
 * time, last error and number of accounts. It is a plain data holder with no behaviour.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;

public class AdsConnectionItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public AdsPlatform Platform { get; set; }
    public string PlatformStr { get; set; } = string.Empty;
    public AdsConnectionStatus Status { get; set; }
    public string StatusStr { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? ClientId { get; set; }
    /// <summary>
    /// These two are plain strings; the class does no masking itself, so the values must already be
    /// masked when they are set.
    /// </summary>
    public string? MaskedClientSecret { get; set; }
    public string? MaskedDeveloperToken { get; set; }
    public string? LoginCustomerId { get; set; }
    public string? RedirectUri { get; set; }
    public string? ApiVersion { get; set; }
    /// <summary>
    /// Only a flag is carried here; the class has no field for the token itself.
    /// </summary>
    public bool HasRefreshToken { get; set; }
    public DateTimeOffset? AccessTokenExpiresAt { get; set; }
    public bool IsActive { get; set; }
    public DateTimeOffset? LastSyncedAt { get; set; }
    public string? LastErrorMessage { get; set; }
    /// <summary>
    /// A count that is stored, not computed; it stays at 0 unless the builder sets it.
    /// </summary>
    public int AccountCount { get; set; }
    public DateTimeOffset? CreatedTime { get; set; }
}
