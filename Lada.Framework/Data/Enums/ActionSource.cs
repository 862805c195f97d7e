using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>Where an action came from (tracks of orders and users). Several names the code uses stand for one source.</summary>
public enum ActionSource
{
    [Description("Người dùng")]
    User = 0,
    [Description("Thủ công")]
    Manual = 1,
    [Description("Quản trị")]
    Admin = 2,
    [Description("Quản trị")]
    FromAdmin = Admin,
    [Description("Quản trị")]
    AdminSite = Admin,
    [Description("Dịch vụ quản trị")]
    AdminService = 3,
    [Description("Hệ thống")]
    BE = 4,
    [Description("Web")]
    Web = 5,
    [Description("Web")]
    WEB = Web,
    [Description("Web")]
    Webapp = Web,
    [Description("Ứng dụng")]
    App = 6,
    [Description("Ứng dụng")]
    FromApp = App,
    [Description("Web nhân viên")]
    BackOfficeStaffWeb = 7,
    [Description("Khách hàng")]
    FrontOfficeCustomer = 8,
    [Description("Chuỗi cung ứng")]
    FrontOfficeScm = 9,
    [Description("Tài xế")]
    FrontOfficeShipper = 10,
}
