/*
 * Maps the FeeConfig entity of the finance quotations namespace, named by its full type name, with
 * a four-decimal Value and an index on Code.
 */
using Lada.Framework.Data.Domains.Orders;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Orders;

public class FeeConfigConfiguration : IEntityTypeConfiguration<Lada.Framework.Data.Domains.Finance.Quotations.FeeConfig>
{
    public void Configure(EntityTypeBuilder<Lada.Framework.Data.Domains.Finance.Quotations.FeeConfig> builder)
    {
        // (18, 4) keeps 14 whole digits and four decimals.
        builder.Property(x => x.Value).HasPrecision(18, 4);
        // The index is not unique, so several fee configs may share a Code.
        builder.HasIndex(x => x.Code);
    }
}
