/*
 * Maps Agency to the Agency table, limits Code to 16 characters and indexes ParentId, which speeds
 * up finding an agency's children.
 */
using Lada.Framework.Data.Domains.Categories;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Categories;

/// <summary>Table names the code's SQL and migrations use.</summary>
public class AgencyConfiguration : IEntityTypeConfiguration<Agency>
{
    public void Configure(EntityTypeBuilder<Agency> builder)
    {
        builder.ToTable("Agency");
        builder.Property(x => x.Code).HasMaxLength(16);
        builder.HasIndex(x => x.ParentId);
    }
}
