using Lada.Framework.Data.Domains.Trucks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Trucks;

// An alert reaches its truck both directly and through its component; only the component path
// cascades, so SQL Server accepts the schema.
public class TruckComponentAlertConfiguration : IEntityTypeConfiguration<TruckComponentAlert>
{
    public void Configure(EntityTypeBuilder<TruckComponentAlert> builder)
    {
        builder.HasOne(x => x.Truck).WithMany().HasForeignKey(x => x.TruckId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne(x => x.TruckComponent).WithMany().HasForeignKey(x => x.TruckComponentId);
    }
}
