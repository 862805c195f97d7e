using Lada.Framework.Data.Domains.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Identity;

public class UserTrackConfiguration : IEntityTypeConfiguration<UserTrack>
{
    public void Configure(EntityTypeBuilder<UserTrack> builder)
    {
        builder.Property(x => x.Id).ValueGeneratedNever();
        builder.Property(x => x.Amount).HasPrecision(18, 2);
        builder.HasIndex(x => x.UserId);
    }
}
