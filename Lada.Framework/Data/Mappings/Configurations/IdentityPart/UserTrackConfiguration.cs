/*
 * Maps UserTrack to a fixed table, gives Amount two decimals and indexes the rows by user.
 */
using Lada.Framework.Data.Domains.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.IdentityPart;

public class UserTrackConfiguration : IEntityTypeConfiguration<UserTrack>
{
    public void Configure(EntityTypeBuilder<UserTrack> builder)
    {
        builder.ToTable("UserTrack");
        builder.Property(x => x.Amount).HasPrecision(18, 2);
        // The index is not unique, so one user may have many UserTrack rows.
        builder.HasIndex(x => x.UserId);
    }
}
