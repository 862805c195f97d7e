/*
 * Adds the training tables to the partial LadaDbContext.
 */
using Lada.Framework.Data.Domains.Training;
using Microsoft.EntityFrameworkCore;

namespace Lada.Framework.Data.Mappings.DbContexts;

public partial class LadaDbContext
{
    public DbSet<TrainingCourse> TrainingCourses { get; set; }
    /// <summary>
    /// Its table is the singular TrainingSection, set by TrainingSectionConfiguration, not this
    /// property name.
    /// </summary>
    public DbSet<TrainingSection> TrainingSections { get; set; }
    public DbSet<TrainingLesson> TrainingLessons { get; set; }
    public DbSet<TrainingLessonMedia> TrainingLessonMedias { get; set; }
    public DbSet<TrainingCoursePermission> TrainingCoursePermissions { get; set; }
}
