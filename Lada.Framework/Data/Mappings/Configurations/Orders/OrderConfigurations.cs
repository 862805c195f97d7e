using Lada.Framework.Data.Domains.Orders;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Orders;

/// <summary>
/// OrderOps, OrderFin and OrderTimeTrack share the order's key (one row each per order).
/// </summary>
public class OrderConfiguration : IEntityTypeConfiguration<Order>
{
    public void Configure(EntityTypeBuilder<Order> builder)
    {
        builder.HasIndex(x => x.Code);
        builder.Property(x => x.CodFee).HasPrecision(18, 2);
        builder.HasOne(x => x.OrderOps).WithOne(x => x.Order).HasForeignKey<OrderOps>(x => x.Id);
        builder.HasOne(x => x.OrderFin).WithOne(x => x.Order).HasForeignKey<OrderFin>(x => x.Id);
        builder.HasOne(x => x.OrderTimeTrack).WithOne(x => x.Order).HasForeignKey<OrderTimeTrack>(x => x.Id);
        builder.HasMany(x => x.Addresses).WithOne(x => x.Order).HasForeignKey(x => x.OrderId);
        builder.HasMany(x => x.Packages).WithOne(x => x.Order).HasForeignKey(x => x.OrderId);
        builder.HasMany(x => x.GoodsAttributes).WithOne(x => x.Order).HasForeignKey(x => x.OrderId);
        builder.HasMany(x => x.Tracks).WithOne(x => x.Order).HasForeignKey(x => x.OrderId);
        builder.HasOne(x => x.Customer).WithMany().HasForeignKey(x => x.CustomerId).OnDelete(DeleteBehavior.Restrict);
    }
}

public class OrderOpsConfiguration : IEntityTypeConfiguration<OrderOps>
{
    public void Configure(EntityTypeBuilder<OrderOps> builder)
    {
        builder.Property(x => x.Id).ValueGeneratedNever();
    }
}

public class OrderTimeTrackConfiguration : IEntityTypeConfiguration<OrderTimeTrack>
{
    public void Configure(EntityTypeBuilder<OrderTimeTrack> builder)
    {
        builder.Property(x => x.Id).ValueGeneratedNever();
    }
}

public class OrderFinConfiguration : IEntityTypeConfiguration<OrderFin>
{
    public void Configure(EntityTypeBuilder<OrderFin> builder)
    {
        builder.Property(x => x.Id).ValueGeneratedNever();
        foreach (var p in builder.Metadata.ClrType.GetProperties()
                     .Where(p => p.PropertyType == typeof(decimal) || p.PropertyType == typeof(decimal?)))
        {
            builder.Property(p.Name).HasPrecision(18, 2);
        }
    }
}

public class OrderFeeLineConfiguration : IEntityTypeConfiguration<OrderFeeLine>
{
    public void Configure(EntityTypeBuilder<OrderFeeLine> builder)
    {
        builder.Property(x => x.Amount).HasPrecision(18, 2);
        builder.HasOne(x => x.OrderFin).WithMany().HasForeignKey(x => x.OrderFinId);
    }
}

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

public class OrderTrackConfiguration : IEntityTypeConfiguration<OrderTrack>
{
    public void Configure(EntityTypeBuilder<OrderTrack> builder)
    {
        builder.HasIndex(x => x.OrderId);
        builder.HasOne(x => x.Agency).WithMany().HasForeignKey(x => x.AgencyId).OnDelete(DeleteBehavior.Restrict);
    }
}
