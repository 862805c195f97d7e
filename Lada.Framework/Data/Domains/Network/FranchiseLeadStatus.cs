using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Network;

public enum FranchiseLeadStatus
{
    [Description("Mới")]
    New = 0,
    /// <summary>The status that holds the appointment (date and place); both names are one status.</summary>
    [Description("Đã hẹn gặp")]
    Consulting = 1,
    [Description("Đã cấp mã truy cập")]
    AccessCodeIssued = 3,
    [Description("Đã ký hợp đồng")]
    Converted = 4,
    [Description("Không thành công")]
    Lost = 5,
    [Description("Thu hồi")]
    Revoked = 6,

    [Description("Đã hẹn gặp")]
    Appointment = Consulting
}
