/*
 * Configures the one-to-many link from a MapWardList to its Wards through MapWardListId, with EF
 * Core's default delete behaviour.
 */
using Lada.Framework.Data.Domains.Categories;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Categories;

public class MapWardListWardConfiguration : IEntityTypeConfiguration<MapWardListWard>
{
    public void Configure(EntityTypeBuilder<MapWardListWard> builder)
    {
        builder.HasOne(x => x.MapWardList)
            .WithMany(x => x.Wards)
            .HasForeignKey(x => x.MapWardListId);
    }
}
