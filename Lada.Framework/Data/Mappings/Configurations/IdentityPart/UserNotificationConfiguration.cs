/*
 * Maps UserNotification to a fixed table and indexes a user's notifications by read state and
 * archive state.
 */
using Lada.Framework.Data.Domains.Notifications;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.IdentityPart;

/// <summary>Keeps the table name the migrations gave it.</summary>
public class UserNotificationConfiguration : IEntityTypeConfiguration<UserNotification>
{
    public void Configure(EntityTypeBuilder<UserNotification> builder)
    {
        builder.ToTable("UserNotification");
        // UserId leads the index, so it serves a user's whole list, that list narrowed by IsRead,
        // and then by IsArchived.
        builder.HasIndex(x => new { x.UserId, x.IsRead, x.IsArchived });
    }
}
