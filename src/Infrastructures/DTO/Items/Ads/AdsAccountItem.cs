/*
 * Holds one advertising account for transfer to callers, pairing a link to its connection with the
 * account's platform, status and sync details. Every value is a plain property, so the class runs
 * no logic and checks nothing about the values it carries.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;

public class AdsAccountItem
{
    public int Id { get; set; }
    public int AdsConnectionId { get; set; }
    public string? AdsConnectionName { get; set; }
    public AdsPlatform Platform { get; set; }
    /// <summary>
    /// PlatformStr and StatusStr sit beside their enums, but nothing here keeps them in step, so
    /// whoever fills the item must set both.
    /// </summary>
    public string PlatformStr { get; set; } = string.Empty;
    public string ExternalId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? CurrencyCode { get; set; }
    public string? TimeZone { get; set; }
    public bool IsManager { get; set; }
    public bool IsTestAccount { get; set; }
    public AdsEntityStatus Status { get; set; }
    public string StatusStr { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public DateTimeOffset? LastSyncedAt { get; set; }
    public DateTimeOffset? CreatedTime { get; set; }
}
