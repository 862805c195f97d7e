using Microsoft.AspNetCore.Identity;

namespace Lada.Framework.Data.Domains.Identity;

/// <summary>An ASP.NET Identity role with an int key.</summary>
public class Role : IdentityRole<int>
{
    public Role() { }
    public Role(string roleName) : base(roleName) { }

    public virtual ICollection<UserRole> UserRoles { get; set; } = new List<UserRole>();
    public virtual ICollection<PermissionRole> PermissionRoles { get; set; } = new List<PermissionRole>();
}
