using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>Kind of an ads issue; within one severity the issue list is ordered by this value.</summary>
public enum AdsIssueType
{
    [Description("Kết nối lỗi")]
    ConnectionError = 1,
    [Description("Tài khoản lâu chưa đồng bộ")]
    StaleAccount = 2,
    [Description("Chiến dịch đồng bộ lỗi")]
    CampaignSyncError = 3,
    [Description("Lịch chiếu lệch với nền tảng")]
    ScheduleOutOfSync = 4,
    [Description("Thông tin lệch với nền tảng")]
    FieldOutOfSync = 5,
    [Description("Số liệu ngừng cập nhật")]
    MetricsStopped = 6,
}
