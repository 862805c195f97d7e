using Lada.Framework.Data.Domains.Rewards;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Rewards;

public class AutoPenaltyLevelConfiguration : IEntityTypeConfiguration<AutoPenaltyLevel>
{
    public void Configure(EntityTypeBuilder<AutoPenaltyLevel> builder)
    {
        builder.Property(x => x.PenaltyAmount).HasPrecision(18, 2);
        builder.HasOne(x => x.Config).WithMany(x => x.Levels).HasForeignKey(x => x.ConfigId);
    }
}

public class RewardPenaltyTicketConfiguration : IEntityTypeConfiguration<RewardPenaltyTicket>
{
    public void Configure(EntityTypeBuilder<RewardPenaltyTicket> builder)
    {
        builder.Property(x => x.Amount).HasPrecision(18, 2);
        builder.HasOne(x => x.User).WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.Restrict);
    }
}

public class UserCashViolationConfiguration : IEntityTypeConfiguration<UserCashViolation>
{
    public void Configure(EntityTypeBuilder<UserCashViolation> builder)
    {
        builder.Property(x => x.AmountDue).HasPrecision(18, 2);
        builder.Property(x => x.AmountPaid).HasPrecision(18, 2);
        builder.Property(x => x.OutstandingAmount).HasPrecision(18, 2);
        builder.HasIndex(x => new { x.UserId, x.BusinessDate });
    }
}
