using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Medias;

/// <summary>
/// A stored file (image, document): where it lies on disk and how it is shown. Domain link rows
/// (TruckMedia, AttendanceMedia ...) point at it by its Guid. Order photos are kept on the row
/// itself through OrderId / OrderTrackId / OrderPackageId, which hold 0 or Guid.Empty when unused
/// (plain columns, not foreign keys).
/// </summary>
public class Media : BaseEntityWithKey<Guid>
{
    /// <summary>Path of the file below the media root.</summary>
    public string? SystemPath { get; set; }
    public string? AltText { get; set; }
    public string? Caption { get; set; }
    public int DisplayOrder { get; set; }

    /// <summary>Order the photo was taken for (0 = none).</summary>
    public int OrderId { get; set; }
    /// <summary>Tracking step (pickup, delivery ...) the photo proves (Guid.Empty = none).</summary>
    public Guid OrderTrackId { get; set; }
    /// <summary>Package of the order the photo shows (0 = none).</summary>
    public int OrderPackageId { get; set; }
}
