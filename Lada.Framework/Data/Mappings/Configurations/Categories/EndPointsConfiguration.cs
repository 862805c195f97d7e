/*
 * Maps EndPoints to its table with a non-unique index on StartId, then EndId, which serves filters
 * on StartId alone or on both.
 */
using Lada.Framework.Data.Domains.Categories;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Categories;

public class EndPointsConfiguration : IEntityTypeConfiguration<EndPoints>
{
    public void Configure(EntityTypeBuilder<EndPoints> builder)
    {
        builder.ToTable("EndPoints");
        builder.HasIndex(x => new { x.StartId, x.EndId });
    }
}
