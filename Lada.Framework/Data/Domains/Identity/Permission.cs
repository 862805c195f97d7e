using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Identity;

/// <summary>A permission group: a named set of roles a user gets through <see cref="User.PermissionId"/>.</summary>
public class Permission : BaseEntityWithKey<int>
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public bool IsActive { get; set; }
    public virtual ICollection<PermissionRole> PermissionRoles { get; set; } = new List<PermissionRole>();
}
