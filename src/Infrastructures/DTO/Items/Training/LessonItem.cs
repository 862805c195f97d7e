/*
 * Summarizes a lesson for listings within a course or section: its order within both, its display
 * type, duration, preview flag and media count. The display-type text and the standalone flag are
 * computed from other fields.
 */
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Training;

public class LessonItem
{
    public int Id { get; set; }
    public int? SectionId { get; set; }
    public int CourseId { get; set; }
    public int GlobalOrder { get; set; }
    public string Title { get; set; } = null!;
    public string? Description { get; set; }
    public LessonDisplayType DisplayType { get; set; }
    public string DisplayTypeStr => EnumHelper.GetDescription(DisplayType);
    public int DurationMinutes { get; set; }
    public int OrderNumber { get; set; }
    public bool IsPreview { get; set; }
    /// <summary>
    /// A count only; the media records themselves are carried by LessonDetailItem.
    /// </summary>
    public int MediaCount { get; set; }

    /// <summary>
    /// Bài học độc lập (không thuộc chương).
    /// </summary>
    public bool IsStandalone => SectionId == null;
}
