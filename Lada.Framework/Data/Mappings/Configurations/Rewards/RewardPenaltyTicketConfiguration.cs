/*
 * Maps penalty tickets with a two-decimal amount and a link to their user.
 */
using Lada.Framework.Data.Domains.Rewards;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Rewards;

public class RewardPenaltyTicketConfiguration : IEntityTypeConfiguration<RewardPenaltyTicket>
{
    public void Configure(EntityTypeBuilder<RewardPenaltyTicket> builder)
    {
        builder.Property(x => x.Amount).HasPrecision(18, 2);
        // Restrict makes deleting a user fail while any ticket references that user, and User
        // keeps no list of tickets.
        builder.HasOne(x => x.User).WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.Restrict);
    }
}
