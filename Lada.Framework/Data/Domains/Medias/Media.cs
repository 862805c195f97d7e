using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Medias;

/// <summary>
/// A stored file (image, document): where it lies on disk and how it is shown. Domain link rows
/// (TruckMedia, AttendanceMedia ...) point at it by its Guid.
/// </summary>
public class Media : BaseEntityWithKey<Guid>
{
    /// <summary>Path of the file below the media root.</summary>
    public string? SystemPath { get; set; }
    public string? AltText { get; set; }
    public string? Caption { get; set; }
    public int DisplayOrder { get; set; }
}
