using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// How a local ads row stands against the platform. A push in progress is written PendingSync and
/// read Syncing; a failed push is written Error and read SyncError/Failed; a drift is written
/// OutOfSync and loaded as an issue under Missing: one state each.
/// </summary>
public enum AdsSyncStatus
{
    [Description("Chưa đồng bộ")]
    NotSynced = 0,
    [Description("Chờ đồng bộ")]
    Pending = 1,
    [Description("Chờ tạo trên nền tảng")]
    PendingCreate = 2,
    [Description("Đang đẩy lên nền tảng")]
    PendingSync = 3,
    [Description("Đang đẩy lên nền tảng")]
    Syncing = PendingSync,
    [Description("Đã đồng bộ")]
    Synced = 4,
    [Description("Lệch với nền tảng")]
    OutOfSync = 5,
    [Description("Lệch với nền tảng")]
    Missing = OutOfSync,
    [Description("Lỗi đồng bộ")]
    Error = 6,
    [Description("Lỗi đồng bộ")]
    SyncError = Error,
    [Description("Lỗi đồng bộ")]
    Failed = Error,
}
