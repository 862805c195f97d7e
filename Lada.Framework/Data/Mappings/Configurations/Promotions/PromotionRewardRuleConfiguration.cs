/*
 * Gives reward rules a four-decimal percent and a two-decimal fixed amount.
 */
using Lada.Framework.Data.Domains.Promotions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Promotions;

public class PromotionRewardRuleConfiguration : IEntityTypeConfiguration<PromotionRewardRule>
{
    public void Configure(EntityTypeBuilder<PromotionRewardRule> builder)
    {
        // (9, 4) leaves five whole digits, for example 12.5000.
        builder.Property(x => x.RewardPercent).HasPrecision(9, 4);
        builder.Property(x => x.RewardFixedAmount).HasPrecision(18, 2);
    }
}
