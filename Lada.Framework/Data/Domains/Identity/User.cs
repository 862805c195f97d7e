using Lada.Framework.Data.Enums;
using Microsoft.AspNetCore.Identity;

namespace Lada.Framework.Data.Domains.Identity;

/// <summary>An account: ASP.NET Identity user with an int key, plus the back office's own fields.</summary>
public class User : IdentityUser<int>
{
    public string? FullName { get; set; }
    public string? Address { get; set; }
    public int? AgencyId { get; set; }
    public UserType UserType { get; set; }
    public int? PermissionId { get; set; }
    public Permission? Permission { get; set; }
    public bool IsLocked { get; set; }
    public string? AttendanceCode { get; set; }

    public DateTimeOffset CreatedTime { get; set; }
    public int CreatedBy { get; set; }
    public string? CreatedByUserName { get; set; }
    public DateTimeOffset? UpdatedTime { get; set; }
    public int UpdatedBy { get; set; }
    public string? UpdatedByUserName { get; set; }
    public bool IsDeleted { get; set; }

    public virtual ICollection<UserRole> UserRoles { get; set; } = new List<UserRole>();
}
