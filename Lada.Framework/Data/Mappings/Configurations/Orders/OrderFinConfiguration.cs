/*
 * Makes OrderFin take its key from the order and gives every decimal property two decimals by
 * reflection.
 */
using Lada.Framework.Data.Domains.Orders;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Orders;

public class OrderFinConfiguration : IEntityTypeConfiguration<OrderFin>
{
    public void Configure(EntityTypeBuilder<OrderFin> builder)
    {
        // The key is the order's Id, so the database never generates it.
        builder.Property(x => x.Id).ValueGeneratedNever();
        // Picks every CLR property of type decimal or decimal?, so a newly added money property
        // gets (18, 2) without a new line, and one that needs other precision can be set after
        // this loop because the later call wins.
        foreach (var p in builder.Metadata.ClrType.GetProperties()
                     .Where(p => p.PropertyType == typeof(decimal) || p.PropertyType == typeof(decimal?)))
        {
            builder.Property(p.Name).HasPrecision(18, 2);
        }
    }
}
