/*
 * Gives a premise's asking rent and negotiated rent two-decimal money columns, each holding up to
 * 16 whole digits.
 */
using Lada.Framework.Data.Domains.Premises;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Premises;

public class PremiseFinancialConfiguration : IEntityTypeConfiguration<PremiseFinancial>
{
    public void Configure(EntityTypeBuilder<PremiseFinancial> builder)
    {
        builder.Property(x => x.AskingRent).HasPrecision(18, 2);
        builder.Property(x => x.NegotiatedRent).HasPrecision(18, 2);
    }
}
