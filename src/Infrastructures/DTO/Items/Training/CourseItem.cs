/*
 * Summarizes a training course for listings: its identity, status, ordering, counts of sections
 * and lessons, its creator, and the names of its permissions.
 */
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Training;

public class CourseItem
{
    public int Id { get; set; }
    public string Title { get; set; } = null!;
    public string? Description { get; set; }
    public string? ThumbnailUrl { get; set; }
    public int TotalHours { get; set; }
    public string? CourseCode { get; set; }
    public CourseStatus Status { get; set; }
    /// <summary>
    /// Computed from Status on each read and has no setter, so it always matches Status.
    /// </summary>
    public string StatusStr => EnumHelper.GetDescription(Status);
    public int SortOrder { get; set; }
    public int SectionCount { get; set; }
    public int LessonCount { get; set; }
    public string? CreatedByUserName { get; set; }
    /// <summary>
    /// Held as a ready-made string, not a date value.
    /// </summary>
    public string? CreatedTime { get; set; }
    public List<string> PermissionNames { get; set; } = new();
}
