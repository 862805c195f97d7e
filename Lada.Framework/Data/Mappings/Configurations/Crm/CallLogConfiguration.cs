/*
 * Gives CallLog's billing rate and billing cost two-decimal money columns.
 */
using Lada.Framework.Data.Domains.Crm;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Crm;

public class CallLogConfiguration : IEntityTypeConfiguration<CallLog>
{
    public void Configure(EntityTypeBuilder<CallLog> builder)
    {
        // (18, 2) keeps 16 whole digits and 2 decimals, so each column holds values up to
        // 9,999,999,999,999,999.99.
        builder.Property(c => c.BillRate).HasPrecision(18, 2);
        builder.Property(c => c.BillCost).HasPrecision(18, 2);
    }
}
