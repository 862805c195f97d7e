/*
 * Extends the ASP.NET Core Identity role with an int key, a description and creator and updater
 * audit fields. It also has navigation collections to the role's user links and permission links.
 */
using Microsoft.AspNetCore.Identity;

namespace Lada.Framework.Data.Domains.Identity;

/// <summary>An ASP.NET Identity role with an int key; its Name is what [Authorize(Roles)] checks.</summary>
public class Role : IdentityRole<int>
{
    public Role() { }
    /// <summary>
    /// The string overload sets the role name through the IdentityRole base constructor.
    /// </summary>
    public Role(string roleName) : base(roleName) { }

    public string? Description { get; set; }

    public DateTimeOffset CreatedTime { get; set; }
    public int CreatedBy { get; set; }
    public string? CreatedByUserName { get; set; }
    public DateTimeOffset UpdatedTime { get; set; }
    public int UpdatedBy { get; set; }
    public string? UpdatedByUserName { get; set; }

    public virtual ICollection<UserRole> UserRoles { get; set; } = new List<UserRole>();
    public virtual ICollection<PermissionRole> PermissionRoles { get; set; } = new List<PermissionRole>();
}
