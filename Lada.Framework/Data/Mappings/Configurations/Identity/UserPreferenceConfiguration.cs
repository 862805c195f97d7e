/*
 * Maps UserPreference's two links to users and the money columns for the salary advance and the
 * responsibility deposit.
 */
using Lada.Framework.Data.Domains.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Identity;

/// <summary>One preference row per user; Manager is a second, one-way link to a user.</summary>
public class UserPreferenceConfiguration : IEntityTypeConfiguration<UserPreference>
{
    public void Configure(EntityTypeBuilder<UserPreference> builder)
    {
        // HasForeignKey<UserPreference> makes the preference the dependent side, so UserId gets a
        // unique index and saving a second preference for the same user fails.
        builder.HasOne(x => x.User).WithOne(x => x.UserPreference)
            .HasForeignKey<UserPreference>(x => x.UserId);
        // Restrict makes deleting a user fail while any preference still names that user as
        // ManagerId.
        builder.HasOne(x => x.Manager).WithMany().HasForeignKey(x => x.ManagerId)
            .OnDelete(DeleteBehavior.Restrict);
        // All four amounts use (18, 2), so each holds two decimals.
        builder.Property(x => x.SalaryAdvance).HasPrecision(18, 2);
        builder.Property(x => x.ResponsibilityDepositLimit).HasPrecision(18, 2);
        builder.Property(x => x.ResponsibilityDepositPaid).HasPrecision(18, 2);
        builder.Property(x => x.ResponsibilityDepositMonthly).HasPrecision(18, 2);
    }
}
