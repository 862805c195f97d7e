/*
 * Makes OrderTimeTrack take its key from its order rather than from the database.
 */
using Lada.Framework.Data.Domains.Orders;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Orders;

public class OrderTimeTrackConfiguration : IEntityTypeConfiguration<OrderTimeTrack>
{
    public void Configure(EntityTypeBuilder<OrderTimeTrack> builder)
    {
        // The Id comes from the owning order, either set directly or filled in through the Order
        // navigation, before the row is saved.
        builder.Property(x => x.Id).ValueGeneratedNever();
    }
}
