/*
 * Maps penalty levels as children of a config, each with a two-decimal amount.
 */
using Lada.Framework.Data.Domains.Rewards;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Rewards;

public class AutoPenaltyLevelConfiguration : IEntityTypeConfiguration<AutoPenaltyLevel>
{
    public void Configure(EntityTypeBuilder<AutoPenaltyLevel> builder)
    {
        builder.Property(x => x.PenaltyAmount).HasPrecision(18, 2);
        // Each level belongs to one config through ConfigId and appears in that config's Levels.
        builder.HasOne(x => x.Config).WithMany(x => x.Levels).HasForeignKey(x => x.ConfigId);
    }
}
