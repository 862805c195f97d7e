using Lada.Framework.Data.Domains.Training;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Training;

// The migrations name the training tables in the singular (TrainingSection ...).
public class TrainingLessonMediaConfiguration : IEntityTypeConfiguration<TrainingLessonMedia>
{
    public void Configure(EntityTypeBuilder<TrainingLessonMedia> builder) => builder.ToTable(nameof(TrainingLessonMedia));
}
