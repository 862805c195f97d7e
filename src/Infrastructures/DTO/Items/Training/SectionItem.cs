namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Training;

/// <summary>
/// A chapter of a course, with its own order, its global order and the number of lessons in it.
/// </summary>
public class SectionItem
{
    public int Id { get; set; }
    public int CourseId { get; set; }
    public string Title { get; set; } = null!;
    public string? Description { get; set; }
    public int OrderNumber { get; set; }
    public int GlobalOrder { get; set; }
    public int LessonCount { get; set; }
}
