/*
 * Sets decimal precision for goods attribute options: Price keeps two decimals and Weight,
 * MinValue and MaxValue keep three, as in 1.250.
 */
using Lada.Framework.Data.Domains.Cms;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Cms;

public class GoodsAttributeOptionConfiguration : IEntityTypeConfiguration<GoodsAttributeOption>
{
    public void Configure(EntityTypeBuilder<GoodsAttributeOption> builder)
    {
        builder.Property(o => o.Price).HasPrecision(18, 2);
        builder.Property(o => o.Weight).HasPrecision(18, 3);
        builder.Property(o => o.MinValue).HasPrecision(18, 3);
        builder.Property(o => o.MaxValue).HasPrecision(18, 3);
    }
}
