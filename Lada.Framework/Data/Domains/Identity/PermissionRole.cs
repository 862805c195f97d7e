/*
 * Join entity behind Permission.PermissionRoles: each row adds one role to a group, so users whose
 * PermissionId points at the group get that role.
 */
using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Identity;

/// <summary>Links a permission group to one role.</summary>
public class PermissionRole : BaseEntityWithKey<int>
{
    public int PermissionId { get; set; }
    public virtual Permission? Permission { get; set; }
    public int RoleId { get; set; }
    public virtual Role? Role { get; set; }
}
