using Lada.Framework.Data.Domains.Finance;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Finance;

/// <summary>
/// A loan has at most one settlement, which holds the key (LoanSettlement.VehicleLoanId); without
/// this EF would put a settlement key on the loan instead.
/// </summary>
public class VehicleLoanConfiguration : IEntityTypeConfiguration<VehicleLoan>
{
    public void Configure(EntityTypeBuilder<VehicleLoan> builder)
    {
        builder.HasOne(x => x.Settlement)
            .WithOne(x => x.VehicleLoan)
            .HasForeignKey<LoanSettlement>(x => x.VehicleLoanId);
    }
}
