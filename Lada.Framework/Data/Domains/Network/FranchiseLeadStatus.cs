using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Network;

public enum FranchiseLeadStatus
{
    [Description("Mới")]
    New = 0,
    [Description("Đang tư vấn")]
    Consulting = 1,
    [Description("Hẹn gặp")]
    Appointment = 2,
    [Description("Đã cấp mã truy cập")]
    AccessCodeIssued = 3,
    [Description("Đã ký hợp đồng")]
    Converted = 4,
    [Description("Không thành công")]
    Lost = 5,
    [Description("Thu hồi")]
    Revoked = 6
}
