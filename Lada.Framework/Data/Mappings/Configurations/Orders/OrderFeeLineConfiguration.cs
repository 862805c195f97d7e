/*
 * Maps fee lines under an order's financial row, with amounts kept to two decimals.
 */
using Lada.Framework.Data.Domains.Orders;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Orders;

public class OrderFeeLineConfiguration : IEntityTypeConfiguration<OrderFeeLine>
{
    public void Configure(EntityTypeBuilder<OrderFeeLine> builder)
    {
        builder.Property(x => x.Amount).HasPrecision(18, 2);
        // Fee lines hang off OrderFin through OrderFinId, and OrderFin has no collection of them,
        // so they are read by querying on that key.
        builder.HasOne(x => x.OrderFin).WithMany().HasForeignKey(x => x.OrderFinId);
    }
}
