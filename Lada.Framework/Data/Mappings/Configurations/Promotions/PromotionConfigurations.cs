using Lada.Framework.Data.Domains.Promotions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Promotions;

public class PromotionProgramConfiguration : IEntityTypeConfiguration<PromotionProgram>
{
    public void Configure(EntityTypeBuilder<PromotionProgram> builder)
    {
        builder.HasIndex(x => x.Code);
        builder.Property(x => x.DiscountValue).HasPrecision(18, 2);
        builder.Property(x => x.MaxDiscountValue).HasPrecision(18, 2);
        builder.Property(x => x.BudgetTotal).HasPrecision(18, 2);
        builder.Property(x => x.BudgetPerDay).HasPrecision(18, 2);
        builder.Property(x => x.BudgetUsed).HasPrecision(18, 2);
        builder.HasMany(x => x.Conditions).WithOne(x => x.PromotionProgram).HasForeignKey(x => x.PromotionProgramId);
        builder.HasMany(x => x.Codes).WithOne(x => x.PromotionProgram).HasForeignKey(x => x.PromotionProgramId);
    }
}

public class PromotionRewardRuleConfiguration : IEntityTypeConfiguration<PromotionRewardRule>
{
    public void Configure(EntityTypeBuilder<PromotionRewardRule> builder)
    {
        builder.Property(x => x.RewardPercent).HasPrecision(9, 4);
        builder.Property(x => x.RewardFixedAmount).HasPrecision(18, 2);
    }
}

public class PromotionUsageLogConfiguration : IEntityTypeConfiguration<PromotionUsageLog>
{
    public void Configure(EntityTypeBuilder<PromotionUsageLog> builder)
    {
        builder.Property(x => x.OriginalFee).HasPrecision(18, 2);
        builder.Property(x => x.DiscountAmount).HasPrecision(18, 2);
        builder.Property(x => x.FinalFee).HasPrecision(18, 2);
    }
}

public class PromotionWalletConfiguration : IEntityTypeConfiguration<PromotionWallet>
{
    public void Configure(EntityTypeBuilder<PromotionWallet> builder)
    {
        builder.Property(x => x.Balance).HasPrecision(18, 2);
        builder.Property(x => x.TotalCredited).HasPrecision(18, 2);
        builder.Property(x => x.TotalUsed).HasPrecision(18, 2);
    }
}

public class PromotionWalletLogConfiguration : IEntityTypeConfiguration<PromotionWalletLog>
{
    public void Configure(EntityTypeBuilder<PromotionWalletLog> builder)
    {
        builder.Property(x => x.Amount).HasPrecision(18, 2);
        builder.Property(x => x.BalanceAfter).HasPrecision(18, 2);
    }
}
