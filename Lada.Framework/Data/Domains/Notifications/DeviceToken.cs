using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Notifications;

/// <summary>A device registered for push: the platform's token (or a Web Push subscription JSON) and its owner.</summary>
public class DeviceToken : BaseEntityWithKey<int>
{
    public int UserId { get; set; }
    public string Token { get; set; } = string.Empty;
    public int Platform { get; set; }
    public string? DeviceName { get; set; }
    public string? WebPushSubscription { get; set; }
    public DateTimeOffset? LastActiveAt { get; set; }
    public bool IsActive { get; set; }
}
