using Microsoft.AspNetCore.Identity;

namespace Lada.Framework.Data.Domains.Identity;

/// <summary>A role given straight to a user (AspNetUserRoles), with both navigations.</summary>
public class UserRole : IdentityUserRole<int>
{
    public virtual User User { get; set; }
    public virtual Role Role { get; set; }
}
