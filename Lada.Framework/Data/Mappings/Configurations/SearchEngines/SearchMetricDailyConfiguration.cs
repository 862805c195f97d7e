/*
 * Keeps one metric row per engine, date, level and dimension hash.
 */
using Lada.Framework.Data.Domains.SearchEngines;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.SearchEngines;

public class SearchMetricDailyConfiguration : IEntityTypeConfiguration<SearchMetricDaily>
{
    public void Configure(EntityTypeBuilder<SearchMetricDaily> builder)
    {
        // Saving the same four values a second time fails, so a day's metrics must update the
        // existing row.
        builder.HasIndex(m => new { m.Engine, m.Date, m.Level, m.DimensionHash }).IsUnique();
    }
}
