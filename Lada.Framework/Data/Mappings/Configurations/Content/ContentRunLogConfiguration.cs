/*
 * Sets the column shape of ContentRunLog's average score in the EF Core model.
 */
using Lada.Framework.Data.Domains.ContentStore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Content;

public class ContentRunLogConfiguration : IEntityTypeConfiguration<ContentRunLog>
{
    public void Configure(EntityTypeBuilder<ContentRunLog> builder)
    {
        // Precision 5 with scale 2 leaves three whole digits, so the largest value the column
        // holds is 999.99.
        builder.Property(x => x.AvgScore).HasPrecision(5, 2);
    }
}
