/*
 * Maps TrainingSection rows and their one-to-many link to lessons.
 */
using Lada.Framework.Data.Domains.Training;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Training;

// The migrations name the training tables in the singular (TrainingSection ...).
public class TrainingSectionConfiguration : IEntityTypeConfiguration<TrainingSection>
{
    public void Configure(EntityTypeBuilder<TrainingSection> builder)
    {
        // Without this, EF Core would name the table after the DbSet property, TrainingSections.
        builder.ToTable(nameof(TrainingSection));
        // Restrict: deleting a section that still has lessons is refused, not cascaded.
        builder.HasMany(x => x.Lessons).WithOne(x => x.Section).HasForeignKey(x => x.SectionId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
