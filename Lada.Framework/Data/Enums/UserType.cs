using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// The kind of account. Internal staff is 10 (the code's comments: "UserType = 10"); Staff,
/// InternalUser, Employee and User name that one kind.
/// </summary>
public enum UserType
{
    [Description("Quản trị hệ thống")]
    MasterUser = 1,
    [Description("Điều hành")]
    Operator = 2,
    [Description("Đại lý")]
    Agency = 3,
    [Description("Đại lý khu vực")]
    AreaAgency = 4,
    [Description("Đại lý đối tác")]
    PartnerAgency = 5,
    [Description("Khách hàng")]
    Customer = 6,
    [Description("Khách lẻ chưa đăng ký")]
    RetailerNotRegistered = 7,
    [Description("Nhượng quyền")]
    Franchise = 8,
    [Description("Cộng tác viên")]
    FreelanceStaff = 9,
    [Description("Nhân viên")]
    Staff = 10,
    [Description("Nhân viên")]
    InternalUser = Staff,
    [Description("Nhân viên")]
    Employee = Staff,
    [Description("Nhân viên đại lý")]
    AgencyUser = 11,
    /// <summary>The first commit's UserTypeEnum.User: the staff kind (RegisterStaff makes InternalUser).</summary>
    User = Staff,
    /// <summary>Staff of the company itself (Lada and Fenlelix name the same company).</summary>
    [Description("Nhân viên")]
    Lada = Staff,
}
