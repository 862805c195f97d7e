/*
 * Stores each use of a promotion as the original fee, the discount and the final fee, all with two
 * decimals.
 */
using Lada.Framework.Data.Domains.Promotions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Promotions;

public class PromotionUsageLogConfiguration : IEntityTypeConfiguration<PromotionUsageLog>
{
    public void Configure(EntityTypeBuilder<PromotionUsageLog> builder)
    {
        // All three amounts share the same (18, 2) shape, so they are kept at the same scale and
        // line up digit for digit.
        builder.Property(x => x.OriginalFee).HasPrecision(18, 2);
        builder.Property(x => x.DiscountAmount).HasPrecision(18, 2);
        builder.Property(x => x.FinalFee).HasPrecision(18, 2);
    }
}
