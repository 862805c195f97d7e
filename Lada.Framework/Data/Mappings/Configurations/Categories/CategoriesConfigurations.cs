using Lada.Framework.Data.Domains.Categories;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Categories;

/// <summary>Table names the code's SQL and migrations use.</summary>
public class AgencyConfiguration : IEntityTypeConfiguration<Agency>
{
    public void Configure(EntityTypeBuilder<Agency> builder)
    {
        builder.ToTable("Agency");
        builder.Property(x => x.Code).HasMaxLength(16);
        builder.HasIndex(x => x.ParentId);
    }
}

public class LocationConfiguration : IEntityTypeConfiguration<Location>
{
    public void Configure(EntityTypeBuilder<Location> builder)
    {
        builder.ToTable("Location");
        builder.Property(x => x.Surcharge).HasPrecision(18, 2);
        builder.HasIndex(x => x.ParentId);
    }
}

public class EndPointsConfiguration : IEntityTypeConfiguration<EndPoints>
{
    public void Configure(EntityTypeBuilder<EndPoints> builder)
    {
        builder.ToTable("EndPoints");
        builder.HasIndex(x => new { x.StartId, x.EndId });
    }
}

public class MapWardListWardConfiguration : IEntityTypeConfiguration<MapWardListWard>
{
    public void Configure(EntityTypeBuilder<MapWardListWard> builder)
    {
        builder.HasOne(x => x.MapWardList)
            .WithMany(x => x.Wards)
            .HasForeignKey(x => x.MapWardListId);
    }
}
