using Lada.Framework.Data.Enums;

namespace Lada.Framework.DTO.Models.Media;

/// <summary>
/// How an uploaded image is stored: its use (ImageType), whether a Media row is written, the
/// record it belongs to, and the audit fields of that row.
/// </summary>
public class ImageSaveOptions
{
    public ImageType ImageType { get; set; } = ImageType.General;
    public bool SaveToDatabase { get; set; }
    public int? AttendanceId { get; set; }
    /// <summary>When set, a TruckActivityMedia link is written for the stored image.</summary>
    public int? TruckActivityId { get; set; }
    public int? OrderId { get; set; }
    public Guid? OrderTrackId { get; set; }
    public int DisplayOrder { get; set; }
    public string? AltText { get; set; }
    public string? Caption { get; set; }
    public int CreatedBy { get; set; }
    public string? CreatedByUserName { get; set; }
    public int UpdatedBy { get; set; }
    public string? UpdatedByUserName { get; set; }
}
