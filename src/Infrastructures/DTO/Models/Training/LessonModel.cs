/*
 * Carries one lesson of a training course and places it by section and by two ordering numbers.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Training;

public class LessonModel : BaseModel<int>
{
    /// <summary>
    /// The value is nullable, so a lesson can be sent with no section while CourseId is still set.
    /// </summary>
    public int? SectionId { get; set; }
    public int CourseId { get; set; }
    public int GlobalOrder { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? Content { get; set; }
    public LessonDisplayType DisplayType { get; set; }
    public int DurationMinutes { get; set; }
    public int OrderNumber { get; set; }
    public bool IsPreview { get; set; }
    public string? InstructorNotes { get; set; }
}
