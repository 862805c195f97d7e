using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Categories;

/// <summary>
/// Application a menu belongs to; BACK_OFFICE is the code's other name for Admin.
/// </summary>
public enum AppType
{
    [Description("Không xác định")]
    None = 0,
    [Description("Quản trị")]
    Admin = 1,
    [Description("Khách hàng")]
    Client = 2,
    [Description("Ứng dụng di động")]
    Mobile = 3,

    BACK_OFFICE = Admin,
}
