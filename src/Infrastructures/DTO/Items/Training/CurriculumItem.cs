/*
 * CurriculumItem is one flat row for a course outline that can hold either a section (Title,
 * Description, Lessons) or a lesson (LessonTitle, DisplayType, duration, media). Type tells which
 * kind a row is. CurriculumOrderRequest carries back only Type, Id and GlobalOrder.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Training;

public class CurriculumItem
{
    public string Type { get; set; } = null!;
    public int Id { get; set; }
    public int GlobalOrder { get; set; }

    public string? Title { get; set; }
    public string? Description { get; set; }
    public int OrderNumber { get; set; }
    public List<LessonItem>? Lessons { get; set; }

    public string? LessonTitle { get; set; }
    /// <summary>
    /// A plain int here, unlike the LessonDisplayType enum used by the lesson items.
    /// </summary>
    public int DisplayType { get; set; }
    public int DurationMinutes { get; set; }
    public bool IsPreview { get; set; }
    public int MediaCount { get; set; }
}

public class CurriculumOrderRequest
{
    public string Type { get; set; } = null!;
    public int Id { get; set; }
    public int GlobalOrder { get; set; }
}
