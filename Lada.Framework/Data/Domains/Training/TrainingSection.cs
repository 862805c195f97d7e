using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Training;

/// <summary>
/// Chương của khoá đào tạo.
/// </summary>
public class TrainingSection : BaseEntityWithKey<int>
{
    public int CourseId { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    /// <summary>Thứ tự trong khoá.</summary>
    public int OrderNumber { get; set; }
    /// <summary>Thứ tự chung cùng các bài học đứng riêng của khoá.</summary>
    public int GlobalOrder { get; set; }
    public virtual TrainingCourse? Course { get; set; }
    public virtual ICollection<TrainingLesson> Lessons { get; set; } = new List<TrainingLesson>();
}
