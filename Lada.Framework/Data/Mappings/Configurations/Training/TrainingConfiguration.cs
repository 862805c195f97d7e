using Lada.Framework.Data.Domains.Training;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Training;

// The migrations name these tables in the singular (TrainingSection ...).
public class TrainingCourseConfiguration : IEntityTypeConfiguration<TrainingCourse>
{
    public void Configure(EntityTypeBuilder<TrainingCourse> builder)
    {
        builder.ToTable(nameof(TrainingCourse));
        builder.HasMany(x => x.Sections).WithOne(x => x.Course).HasForeignKey(x => x.CourseId);
        builder.HasMany(x => x.Lessons).WithOne(x => x.Course).HasForeignKey(x => x.CourseId);
        builder.HasMany(x => x.CoursePermissions).WithOne(x => x.Course).HasForeignKey(x => x.CourseId);
    }
}

public class TrainingSectionConfiguration : IEntityTypeConfiguration<TrainingSection>
{
    public void Configure(EntityTypeBuilder<TrainingSection> builder)
    {
        builder.ToTable(nameof(TrainingSection));
        builder.HasMany(x => x.Lessons).WithOne(x => x.Section).HasForeignKey(x => x.SectionId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}

public class TrainingLessonConfiguration : IEntityTypeConfiguration<TrainingLesson>
{
    public void Configure(EntityTypeBuilder<TrainingLesson> builder)
    {
        builder.ToTable(nameof(TrainingLesson));
        builder.HasMany(x => x.MediaItems).WithOne(x => x.Lesson).HasForeignKey(x => x.LessonId);
    }
}

public class TrainingLessonMediaConfiguration : IEntityTypeConfiguration<TrainingLessonMedia>
{
    public void Configure(EntityTypeBuilder<TrainingLessonMedia> builder) => builder.ToTable(nameof(TrainingLessonMedia));
}

public class TrainingCoursePermissionConfiguration : IEntityTypeConfiguration<TrainingCoursePermission>
{
    public void Configure(EntityTypeBuilder<TrainingCoursePermission> builder)
    {
        builder.ToTable(nameof(TrainingCoursePermission));
        builder.HasOne(x => x.Permission).WithMany().HasForeignKey(x => x.PermissionId);
    }
}
