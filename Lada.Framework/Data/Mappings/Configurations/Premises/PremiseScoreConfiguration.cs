/*
 * Maps a premise score with a four-decimal numeric value and links it to its criterion and to its
 * chosen option.
 */
using Lada.Framework.Data.Domains.Premises;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Premises;

public class PremiseScoreConfiguration : IEntityTypeConfiguration<PremiseScore>
{
    public void Configure(EntityTypeBuilder<PremiseScore> builder)
    {
        builder.Property(x => x.NumericValue).HasPrecision(18, 4);
        // Restrict on both links makes deleting a criterion or an option fail while any score uses
        // it, and neither side keeps a list of scores.
        builder.HasOne(x => x.Criteria).WithMany().HasForeignKey(x => x.CriteriaId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne(x => x.SelectedOption).WithMany().HasForeignKey(x => x.SelectedOptionId).OnDelete(DeleteBehavior.Restrict);
    }
}
