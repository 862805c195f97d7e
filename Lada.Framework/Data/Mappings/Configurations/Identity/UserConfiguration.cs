/*
 * Maps a user's optional link to a single permission.
 */
using Lada.Framework.Data.Domains.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Identity;

public class UserConfiguration : IEntityTypeConfiguration<User>
{
    public void Configure(EntityTypeBuilder<User> builder)
    {
        // WithMany() gives Permission no list of users, and SetNull clears PermissionId on the
        // users of a deleted permission, so those users stay.
        builder.HasOne(x => x.Permission).WithMany().HasForeignKey(x => x.PermissionId)
            .OnDelete(DeleteBehavior.SetNull);
    }
}
