using Lada.Framework.Data.Enums;
using Microsoft.AspNetCore.Identity;

namespace Lada.Framework.Data.Domains.Identity;

/// <summary>
/// An account: ASP.NET Identity user with an int key, plus the back office's fields. Locking uses
/// Identity's LockoutEnabled/LockoutEnd; IsDeleted hides the account from repository queries.
/// </summary>
public class User : IdentityUser<int>
{
    public string? FullName { get; set; }
    public string? Address { get; set; }
    /// <summary>Legacy column kept empty: the password lives in PasswordHash.</summary>
    public string? Password { get; set; }
    public UserType UserType { get; set; }
    public int? AgencyId { get; set; }
    public int? PermissionId { get; set; }
    public virtual Permission? Permission { get; set; }
    /// <summary>Quản lý trực tiếp (cây phân cấp dùng khi tính lương nhóm).</summary>
    public int? ManagerId { get; set; }
    /// <summary>Code of the user on the attendance (time clock) machine.</summary>
    public string? AttendanceCode { get; set; }
    /// <summary>The user's extension on the call centre, matched against call logs.</summary>
    public string? FinalDN { get; set; }

    public DateTimeOffset CreatedTime { get; set; }
    public int CreatedBy { get; set; }
    public string? CreatedByUserName { get; set; }
    public DateTimeOffset UpdatedTime { get; set; }
    public int UpdatedBy { get; set; }
    public string? UpdatedByUserName { get; set; }
    public bool IsDeleted { get; set; }

    public virtual UserPreference? UserPreference { get; set; }
    public virtual ICollection<UserRole> UserRoles { get; set; } = new List<UserRole>();
}
