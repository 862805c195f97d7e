/*
 * Maps a training lesson to its singular table and makes it the parent of its media items.
 */
using Lada.Framework.Data.Domains.Training;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Training;

// The migrations name the training tables in the singular (TrainingSection ...).
public class TrainingLessonConfiguration : IEntityTypeConfiguration<TrainingLesson>
{
    public void Configure(EntityTypeBuilder<TrainingLesson> builder)
    {
        builder.ToTable(nameof(TrainingLesson));
        // Each media item carries LessonId and points back through Lesson.
        builder.HasMany(x => x.MediaItems).WithOne(x => x.Lesson).HasForeignKey(x => x.LessonId);
    }
}
