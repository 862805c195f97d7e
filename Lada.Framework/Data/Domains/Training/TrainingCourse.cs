using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Training;

/// <summary>
/// Khoá đào tạo nội bộ.
/// </summary>
public class TrainingCourse : BaseEntityWithKey<int>
{
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? ThumbnailUrl { get; set; }
    public int TotalHours { get; set; }
    public string? CourseCode { get; set; }
    public CourseStatus Status { get; set; }
    public int SortOrder { get; set; }
    public virtual ICollection<TrainingSection> Sections { get; set; } = new List<TrainingSection>();
    public virtual ICollection<TrainingLesson> Lessons { get; set; } = new List<TrainingLesson>();
    /// <summary>Quyền được xem khoá; không có dòng nào thì ai cũng xem được.</summary>
    public virtual ICollection<TrainingCoursePermission> CoursePermissions { get; set; } = new List<TrainingCoursePermission>();
}
