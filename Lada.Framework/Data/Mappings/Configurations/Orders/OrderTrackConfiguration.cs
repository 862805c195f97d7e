/*
 * Indexes order tracks by order and links each track to an agency.
 */
using Lada.Framework.Data.Domains.Orders;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Orders;

public class OrderTrackConfiguration : IEntityTypeConfiguration<OrderTrack>
{
    public void Configure(EntityTypeBuilder<OrderTrack> builder)
    {
        builder.HasIndex(x => x.OrderId);
        // Restrict makes deleting an agency fail while any track references it, and Agency keeps
        // no list of tracks.
        builder.HasOne(x => x.Agency).WithMany().HasForeignKey(x => x.AgencyId).OnDelete(DeleteBehavior.Restrict);
    }
}
