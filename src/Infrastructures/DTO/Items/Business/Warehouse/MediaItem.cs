namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Business.Warehouse;

/// <summary>
/// A photo of an inbound order, as the inbound order list procedure returns it: Path comes as the
/// stored system path and the service turns it into a URL.
/// </summary>
public class MediaItem
{
    public Guid Id { get; set; }
    public int OrderId { get; set; }
    public Guid OrderTrackId { get; set; }
    public int OrderPackageId { get; set; }
    public string? Path { get; set; }
    public string? AltText { get; set; }
    public string? Caption { get; set; }
    public int DisplayOrder { get; set; }
}
