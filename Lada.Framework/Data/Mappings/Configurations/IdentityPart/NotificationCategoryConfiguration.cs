/*
 * Gives NotificationCategory a fixed table name.
 */
using Lada.Framework.Data.Domains.Notifications;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.IdentityPart;

/// <summary>Keeps the table name the migrations gave it.</summary>
public class NotificationCategoryConfiguration : IEntityTypeConfiguration<NotificationCategory>
{
    public void Configure(EntityTypeBuilder<NotificationCategory> builder)
    {
        // The name is a literal string, so renaming the class leaves the table name unchanged.
        builder.ToTable("NotificationCategory");
    }
}
