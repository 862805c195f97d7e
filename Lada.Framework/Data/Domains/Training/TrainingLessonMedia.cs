/*
 * Describes one file attached to a training lesson, linked to it through LessonId, with its media
 * kind, its place among the lesson's files, its size, and an optional duration and thumbnail.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Training;

/// <summary>
/// Tệp (ảnh, video, tài liệu) của bài học, lưu trên đĩa.
/// </summary>
public class TrainingLessonMedia : BaseEntityWithKey<int>
{
    public int LessonId { get; set; }
    public string? FileName { get; set; }
    public string? FileUrl { get; set; }
    public TrainingMediaType MediaType { get; set; }
    public int OrderNumber { get; set; }
    public string? Caption { get; set; }
    public long FileSizeBytes { get; set; }
    /// <summary>
    /// Null when no duration is stored for the file.
    /// </summary>
    public int? DurationSeconds { get; set; }
    public string? ThumbnailUrl { get; set; }
    public virtual TrainingLesson? Lesson { get; set; }
}
