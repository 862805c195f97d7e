namespace Lada.Framework.Data.Enums;

public enum ChatDeliveryStatus
{
    /// <summary>Nền tảng đã nhận tin.</summary>
    Sent = 1,
    Delivered = 2,
    Seen = 3,
    Failed = 4,
    /// <summary>Tin đã bị thu hồi.</summary>
    Recalled = 5,

    Success = Sent,
}
