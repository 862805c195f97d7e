/*
 * Pins SalaryOtherDeduction to a table named after the class itself.
 */
using Lada.Framework.Data.Domains.Hr;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Hr;

// The migrations name this table in the singular.
public class SalaryOtherDeductionConfiguration : IEntityTypeConfiguration<SalaryOtherDeduction>
{
    /// <summary>
    /// Because nameof is used, renaming the class also renames the mapped table, and that rename
    /// then needs a matching migration.
    /// </summary>
    public void Configure(EntityTypeBuilder<SalaryOtherDeduction> builder) => builder.ToTable(nameof(SalaryOtherDeduction));
}
