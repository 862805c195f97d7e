/*
 * Maps DeviceToken to a fixed table name and indexes lookups by token.
 */
using Lada.Framework.Data.Domains.Notifications;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.IdentityPart;

/// <summary>Keeps the table name the migrations gave it.</summary>
public class DeviceTokenConfiguration : IEntityTypeConfiguration<DeviceToken>
{
    public void Configure(EntityTypeBuilder<DeviceToken> builder)
    {
        builder.ToTable("DeviceToken");
        // The index runs Token first and then Platform, so it serves queries on Token alone or on
        // both, but not on Platform alone, and it does not stop duplicates.
        builder.HasIndex(x => new { x.Token, x.Platform });
    }
}
