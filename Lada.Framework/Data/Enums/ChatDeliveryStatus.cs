namespace Lada.Framework.Data.Enums;

public enum ChatDeliveryStatus
{
    Delivered = 1,
    Failed = 2,
    Recalled = 3,
    Seen = 4,
    Sent = 5,
    Success = 6,
}
