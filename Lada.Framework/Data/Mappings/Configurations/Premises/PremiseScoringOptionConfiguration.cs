/*
 * Maps scoring options under a criterion, with range bounds kept to four decimals.
 */
using Lada.Framework.Data.Domains.Premises;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Premises;

public class PremiseScoringOptionConfiguration : IEntityTypeConfiguration<PremiseScoringOption>
{
    public void Configure(EntityTypeBuilder<PremiseScoringOption> builder)
    {
        builder.Property(x => x.MinValue).HasPrecision(18, 4);
        builder.Property(x => x.MaxValue).HasPrecision(18, 4);
        // Each option belongs to one criterion through CriteriaId and appears in that criterion's
        // Options, and MinValue and MaxValue keep four decimals, for example 2.5000.
        builder.HasOne(x => x.Criteria).WithMany(x => x.Options).HasForeignKey(x => x.CriteriaId);
    }
}
