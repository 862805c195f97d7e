/*
 * Maps PermissionRole as the join row between one permission and one role, and each side keeps a
 * PermissionRoles collection.
 */
using Lada.Framework.Data.Domains.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Identity;

public class PermissionRoleConfiguration : IEntityTypeConfiguration<PermissionRole>
{
    public void Configure(EntityTypeBuilder<PermissionRole> builder)
    {
        // Each row holds one PermissionId and one RoleId, so a permission reaches its roles
        // through its PermissionRoles rows, and a role reaches its permissions the same way.
        builder.HasOne(x => x.Permission).WithMany(x => x.PermissionRoles).HasForeignKey(x => x.PermissionId);
        builder.HasOne(x => x.Role).WithMany(x => x.PermissionRoles).HasForeignKey(x => x.RoleId);
    }
}
