using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Categories;

/// <summary>
/// State of an agency. Active is 3 (the SQL the code runs passes 3 for it); Working and
/// KichHoat are the code's other names for it.
/// </summary>
public enum AgencyStatus
{
    [Description("Mới tạo")]
    New = 1,
    [Description("Tạm ngừng")]
    Inactive = 2,
    [Description("Đang hoạt động")]
    Active = 3,
    [Description("Hệ thống ngừng")]
    SystemInactive = 4,

    Working = Active,
    KichHoat = Active,
}
