/*
 * Describes one lesson of a training course, optionally inside a section. It holds the title,
 * content, display type, duration, ordering, a preview flag, instructor notes and media items.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Training;

/// <summary>
/// Bài học; SectionId null khi bài đứng riêng trong khoá.
/// </summary>
public class TrainingLesson : BaseEntityWithKey<int>
{
    public int? SectionId { get; set; }
    public int CourseId { get; set; }
    /// <summary>
    /// GlobalOrder and OrderNumber are both stored, and nothing in this class keeps them consistent
    /// with each other.
    /// </summary>
    public int GlobalOrder { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? Content { get; set; }
    public LessonDisplayType DisplayType { get; set; }
    public int DurationMinutes { get; set; }
    public int OrderNumber { get; set; }
    public bool IsPreview { get; set; }
    public string? InstructorNotes { get; set; }
    public virtual TrainingSection? Section { get; set; }
    public virtual TrainingCourse? Course { get; set; }
    public virtual ICollection<TrainingLessonMedia> MediaItems { get; set; } = new List<TrainingLessonMedia>();
}
