using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Nhóm của một dòng lịch sử đơn hàng (OrderTrack.Type).
/// </summary>
public enum OrderTrackType
{
    Order = 1,
    OrderOps = 2,
    OrderHistory = 3,
    Tracking = 4,
    NormalTask = 5,
    MONEY_UPDATE = 6,
    STATUS_CHANGE = 7,
    OtherTrack = 8,
    Driver = 9,
    DriverAction = 10,
    Reconcile = 11,
    FinAndPayment = 12,
    BusinessProcess = 13,
}
