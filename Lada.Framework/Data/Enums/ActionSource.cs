namespace Lada.Framework.Data.Enums;

/// <summary>Where an action came from (which app or site, or the system itself).</summary>
public enum ActionSource
{
    Manual = 0,
    User = 1,
    Admin = 2,
    AdminService = 3,
    AdminSite = 4,
    App = 5,
    BE = 6,
    BackOfficeStaffWeb = 7,
    FromAdmin = 8,
    FromApp = 9,
    FrontOfficeCustomer = 10,
    FrontOfficeScm = 11,
    FrontOfficeShipper = 12,
    WEB = 13,
    Web = 14,
    Webapp = 15,
}
