/*
 * Maps a customer's promotion wallet with two-decimal totals and loads the wallet's customer on
 * every query, unless a query opts out with IgnoreAutoIncludes.
 */
using Lada.Framework.Data.Domains.Promotions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Promotions;

public class PromotionWalletConfiguration : IEntityTypeConfiguration<PromotionWallet>
{
    public void Configure(EntityTypeBuilder<PromotionWallet> builder)
    {
        // Balance, TotalCredited and TotalUsed share the (18, 2) shape.
        builder.Property(x => x.Balance).HasPrecision(18, 2);
        builder.Property(x => x.TotalCredited).HasPrecision(18, 2);
        builder.Property(x => x.TotalUsed).HasPrecision(18, 2);
        // The wallet lists name the customer.
        builder.Navigation(x => x.Customer).AutoInclude();
    }
}
