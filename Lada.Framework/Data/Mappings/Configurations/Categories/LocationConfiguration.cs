/*
 * Maps Location to its table, keeps Surcharge to two decimals, as in 15000.50, and indexes
 * ParentId for child lookups.
 */
using Lada.Framework.Data.Domains.Categories;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Categories;

public class LocationConfiguration : IEntityTypeConfiguration<Location>
{
    public void Configure(EntityTypeBuilder<Location> builder)
    {
        builder.ToTable("Location");
        builder.Property(x => x.Surcharge).HasPrecision(18, 2);
        builder.HasIndex(x => x.ParentId);
    }
}
