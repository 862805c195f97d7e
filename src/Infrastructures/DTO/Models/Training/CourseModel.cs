/*
 * Carries one training course's descriptive fields, status and sort position.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Training;

public class CourseModel : BaseModel<int>
{
    public string Title { get; set; }
    public string? Description { get; set; }
    public string? ThumbnailUrl { get; set; }
    /// <summary>
    /// The value is an int of whole hours, so fractional lengths cannot be expressed.
    /// </summary>
    public int TotalHours { get; set; }
    public string? CourseCode { get; set; }
    public CourseStatus Status { get; set; }
    public int SortOrder { get; set; }
}
