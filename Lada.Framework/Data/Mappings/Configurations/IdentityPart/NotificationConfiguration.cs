/*
 * Gives Notification a fixed table name.
 */
using Lada.Framework.Data.Domains.Notifications;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.IdentityPart;

/// <summary>Keeps the table name the migrations gave it.</summary>
public class NotificationConfiguration : IEntityTypeConfiguration<Notification>
{
    public void Configure(EntityTypeBuilder<Notification> builder)
    {
        // The name is a literal rather than nameof, so renaming the class keeps this table name as
        // it is.
        builder.ToTable("Notification");
    }
}
