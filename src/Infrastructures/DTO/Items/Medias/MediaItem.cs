using System;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Medias;

/// <summary>
/// Anh tham chieu cua don (CA-19): anh dai dien tuyen lay/don, anh bien ban
/// lien mua. View PUBLIC (khach xem duoc anh minh chung).
/// </summary>
public class MediaItem
{
    public Guid Id { get; set; }

    /// <summary>Url truy cap file da luu (vd /uploads/medias/yyyy/MM/dd/x.jpg).</summary>
    public string? Url { get; set; }

    public string? AltText { get; set; }
    public string? Caption { get; set; }
    public int DisplayOrder { get; set; }

    // Toa do nghiep vu (CA-19 — concrete table per entity):
    public int OrderId { get; set; }             // PackageTrack — anh dai dien tuyen
    /// <summary>
    /// None of the three keys is nullable, so an unused key holds 0 or Guid.Empty rather than null.
    /// </summary>
    public Guid OrderTrackId { get; set; }       // OrderTrack — bien ban lien mua
    public int OrderPackageId { get; set; }      // OrderPackage — anh lien mua / yeu cau phat sinh
}
