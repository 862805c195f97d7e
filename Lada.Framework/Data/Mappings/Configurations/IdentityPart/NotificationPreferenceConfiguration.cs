/*
 * Maps NotificationPreference to a fixed table and limits each user to one preference per
 * category.
 */
using Lada.Framework.Data.Domains.Notifications;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.IdentityPart;

/// <summary>Keeps the table name the migrations gave it.</summary>
public class NotificationPreferenceConfiguration : IEntityTypeConfiguration<NotificationPreference>
{
    public void Configure(EntityTypeBuilder<NotificationPreference> builder)
    {
        builder.ToTable("NotificationPreference");
        // A second row with the same UserId and CategoryId fails on save, so changing a preference
        // means updating the existing row.
        builder.HasIndex(x => new { x.UserId, x.CategoryId }).IsUnique();
    }
}
