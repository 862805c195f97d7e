/*
 * Maps cash violations with amounts due, paid and outstanding kept to two decimals, indexed by
 * user and business date.
 */
using Lada.Framework.Data.Domains.Rewards;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Rewards;

public class UserCashViolationConfiguration : IEntityTypeConfiguration<UserCashViolation>
{
    public void Configure(EntityTypeBuilder<UserCashViolation> builder)
    {
        builder.Property(x => x.AmountDue).HasPrecision(18, 2);
        builder.Property(x => x.AmountPaid).HasPrecision(18, 2);
        builder.Property(x => x.OutstandingAmount).HasPrecision(18, 2);
        // UserId leads the index, so it serves one user's violations by date, and it is not
        // unique, so one day may hold several violations.
        builder.HasIndex(x => new { x.UserId, x.BusinessDate });
    }
}
