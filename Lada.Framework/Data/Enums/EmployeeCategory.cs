using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Nhóm nhân sự gắn với một nhóm quyền.
/// </summary>
public enum EmployeeCategory
{
    [Description("Chưa phân loại")]
    NONE = 0,
    [Description("Lái xe")]
    Driver = 1,
    [Description("Văn phòng")]
    Office = 2,
    [Description("Kinh doanh")]
    Sale = 3,
    [Description("Trưởng nhóm kinh doanh")]
    SaleLeader = 4,
    [Description("Quản lý")]
    Manager = 5
}
