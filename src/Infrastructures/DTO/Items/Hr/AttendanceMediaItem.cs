namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;

/// <summary>
/// Ảnh vào ca / ra ca kèm đường dẫn tải.
/// </summary>
public class AttendanceMediaItem
{
    public Guid Id { get; set; }
    public string? Url { get; set; }
    public string? AltText { get; set; }
    public string? Caption { get; set; }
    public int DisplayOrder { get; set; }
}
