using Lada.Framework.Data.Domains.Orders;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Orders;

public class OrderGoodsAttributeConfiguration : IEntityTypeConfiguration<OrderGoodsAttribute>
{
    public void Configure(EntityTypeBuilder<OrderGoodsAttribute> builder)
    {
        builder.Property(x => x.Price).HasPrecision(18, 2);
        builder.Property(x => x.ValueNumber).HasPrecision(18, 4);
        // The order already cascades to its attributes; a second cascade path through the
        // package is refused by SQL Server.
        builder.HasOne(x => x.OrderPackage).WithMany(x => x.GoodsAttributes)
            .HasForeignKey(x => x.OrderPackageId).OnDelete(DeleteBehavior.Restrict);
    }
}
