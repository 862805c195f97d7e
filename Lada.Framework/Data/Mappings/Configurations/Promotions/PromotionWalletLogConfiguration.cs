/*
 * Records wallet movements with a two-decimal Amount and BalanceAfter.
 */
using Lada.Framework.Data.Domains.Promotions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Promotions;

public class PromotionWalletLogConfiguration : IEntityTypeConfiguration<PromotionWalletLog>
{
    public void Configure(EntityTypeBuilder<PromotionWalletLog> builder)
    {
        // Both use (18, 2), so BalanceAfter sits at the same scale as the wallet's Balance.
        builder.Property(x => x.Amount).HasPrecision(18, 2);
        builder.Property(x => x.BalanceAfter).HasPrecision(18, 2);
    }
}
