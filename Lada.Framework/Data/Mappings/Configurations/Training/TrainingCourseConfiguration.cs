/*
 * Maps a training course to its singular table and makes it the parent of its sections, lessons
 * and permission rows.
 */
using Lada.Framework.Data.Domains.Training;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Training;

// The migrations name the training tables in the singular (TrainingSection ...).
public class TrainingCourseConfiguration : IEntityTypeConfiguration<TrainingCourse>
{
    public void Configure(EntityTypeBuilder<TrainingCourse> builder)
    {
        builder.ToTable(nameof(TrainingCourse));
        // Each child carries CourseId and points back through Course, so all three collections
        // hang off the same course key.
        builder.HasMany(x => x.Sections).WithOne(x => x.Course).HasForeignKey(x => x.CourseId);
        builder.HasMany(x => x.Lessons).WithOne(x => x.Course).HasForeignKey(x => x.CourseId);
        builder.HasMany(x => x.CoursePermissions).WithOne(x => x.Course).HasForeignKey(x => x.CourseId);
    }
}
