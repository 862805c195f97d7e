/*
 * Describes one media file attached to a lesson: its file name, URL, type, size and order.
 * Duration and thumbnail are optional, and MediaTypeStr is computed from MediaType.
 */
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Training;

public class LessonMediaItem
{
    public int Id { get; set; }
    public int LessonId { get; set; }
    public string FileName { get; set; } = null!;
    public string FileUrl { get; set; } = null!;
    public TrainingMediaType MediaType { get; set; }
    public string MediaTypeStr => EnumHelper.GetDescription(MediaType);
    public int OrderNumber { get; set; }
    public string? Caption { get; set; }
    public long FileSizeBytes { get; set; }
    public int? DurationSeconds { get; set; }
    public string? ThumbnailUrl { get; set; }
}
