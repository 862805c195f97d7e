using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Identity;

/// <summary>A refresh token: one row per user and device, overwritten on every rotation.</summary>
public class RefreshToken : BaseEntityWithKey<int>
{
    public string Token { get; set; } = "";
    public string? DeviceId { get; set; }
    public string? DeviceInfo { get; set; }
    public DateTimeOffset ExpiryDate { get; set; }
    public int UserId { get; set; }
}
