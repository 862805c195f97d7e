/*
 * Names the kind of each history entry on a franchise lead: creation, info update, status change,
 * note, appointment or assignment.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Network;

public enum FranchiseLeadHistoryAction
{
    [Description("Tạo")]
    Create = 0,
    [Description("Cập nhật thông tin")]
    Update = 1,
    [Description("Đổi trạng thái")]
    Status = 2,
    [Description("Ghi chú")]
    Note = 3,
    [Description("Lịch hẹn")]
    Appointment = 4,
    [Description("Giao người phụ trách")]
    Assign = 5
}
