/*
 * Maps Order as the root of an order's rows: three one-to-one parts that reuse its key, four child
 * collections, and a customer link that blocks deleting the customer.
 */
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
        // HasForeignKey<OrderOps>(x => x.Id) makes the primary key of OrderOps also its foreign
        // key, so the OrderOps row with Id 42 belongs to order 42, and the OrderOps configuration
        // turns off key generation to match.
        builder.HasOne(x => x.OrderOps).WithOne(x => x.Order).HasForeignKey<OrderOps>(x => x.Id);
        builder.HasOne(x => x.OrderFin).WithOne(x => x.Order).HasForeignKey<OrderFin>(x => x.Id);
        builder.HasOne(x => x.OrderTimeTrack).WithOne(x => x.Order).HasForeignKey<OrderTimeTrack>(x => x.Id);
        // Addresses, packages, goods attributes and tracks each carry OrderId and point back
        // through Order.
        builder.HasMany(x => x.Addresses).WithOne(x => x.Order).HasForeignKey(x => x.OrderId);
        builder.HasMany(x => x.Packages).WithOne(x => x.Order).HasForeignKey(x => x.OrderId);
        builder.HasMany(x => x.GoodsAttributes).WithOne(x => x.Order).HasForeignKey(x => x.OrderId);
        builder.HasMany(x => x.Tracks).WithOne(x => x.Order).HasForeignKey(x => x.OrderId);
        // Restrict makes deleting a customer fail while any order still references that customer,
        // and Customer keeps no list of orders.
        builder.HasOne(x => x.Customer).WithMany().HasForeignKey(x => x.CustomerId).OnDelete(DeleteBehavior.Restrict);
    }
}
