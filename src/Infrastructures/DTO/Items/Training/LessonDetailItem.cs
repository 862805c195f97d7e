/*
 * Gives the full view of one lesson: its content, instructor notes and media list, plus the titles
 * of its section and course. The display-type text and the standalone flag are computed on read
 * from DisplayType and SectionId.
 */
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Training;

public class LessonDetailItem
{
    public int Id { get; set; }
    public int? SectionId { get; set; }
    public string? SectionTitle { get; set; }
    public int CourseId { get; set; }
    public string? CourseTitle { get; set; }
    public int GlobalOrder { get; set; }
    public string Title { get; set; } = null!;
    public string? Description { get; set; }
    public string? Content { get; set; }
    public LessonDisplayType DisplayType { get; set; }
    public string DisplayTypeStr => EnumHelper.GetDescription(DisplayType);
    public int DurationMinutes { get; set; }
    public int OrderNumber { get; set; }
    public bool IsPreview { get; set; }
    /// <summary>
    /// True whenever SectionId is null, so setting a section id turns this off with no separate
    /// field to update.
    /// </summary>
    public bool IsStandalone => SectionId == null;
    public string? InstructorNotes { get; set; }
    public List<LessonMediaItem> MediaItems { get; set; } = new();
}
