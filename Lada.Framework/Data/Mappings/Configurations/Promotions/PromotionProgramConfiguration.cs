/*
 * Maps a promotion program with an indexed code, two-decimal discount and budget amounts, and its
 * conditions and codes as child rows.
 */
using Lada.Framework.Data.Domains.Promotions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Promotions;

public class PromotionProgramConfiguration : IEntityTypeConfiguration<PromotionProgram>
{
    public void Configure(EntityTypeBuilder<PromotionProgram> builder)
    {
        // The index is not unique, so the model lets several programs share a Code.
        builder.HasIndex(x => x.Code);
        builder.Property(x => x.DiscountValue).HasPrecision(18, 2);
        builder.Property(x => x.MaxDiscountValue).HasPrecision(18, 2);
        builder.Property(x => x.BudgetTotal).HasPrecision(18, 2);
        builder.Property(x => x.BudgetPerDay).HasPrecision(18, 2);
        builder.Property(x => x.BudgetUsed).HasPrecision(18, 2);
        // Conditions and codes each carry PromotionProgramId and point back through
        // PromotionProgram, so deleting or loading a program reaches both through the same key.
        builder.HasMany(x => x.Conditions).WithOne(x => x.PromotionProgram).HasForeignKey(x => x.PromotionProgramId);
        builder.HasMany(x => x.Codes).WithOne(x => x.PromotionProgram).HasForeignKey(x => x.PromotionProgramId);
    }
}
