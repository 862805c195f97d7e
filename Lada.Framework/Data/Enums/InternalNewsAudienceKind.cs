using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Kind of target of an internal news audience row (TargetId names it). The pieces of the code
/// name the same kinds differently; those names are aliases of one value.
/// </summary>
public enum InternalNewsAudienceKind
{
    /// <summary>Everyone inside the company; no TargetId.</summary>
    [Description("Cả công ty")]
    CompanyWide = 1,
    Everyone = CompanyWide,
    AllStaff = CompanyWide,

    /// <summary>One agency (unit), with its sub-units when IncludeChildren.</summary>
    [Description("Đơn vị")]
    Agency = 2,
    AgencyUnits = Agency,
    Unit = Agency,

    /// <summary>Every agency of one AgencyType (TargetId is the type's value).</summary>
    [Description("Loại đơn vị")]
    AgencyType = 3,
    AuthorAgencyType = AgencyType,

    /// <summary>Everyone holding one permission group.</summary>
    [Description("Nhóm quyền")]
    Permission = 4,
    Permissions = Permission,

    /// <summary>One user.</summary>
    [Description("Người dùng")]
    User = 5,
    Users = User,
    Receiver = User,
}
