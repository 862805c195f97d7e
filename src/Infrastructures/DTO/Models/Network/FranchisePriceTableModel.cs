namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Network;

/// <summary>
/// Một dòng trong file Excel import/export bảng giá đại lý.
/// Khớp với BgdChungBeta2026.xlsx:
///   STT, Phường/Xã (NAME 4), Ngừng nhận hàng, Doanh thu bảng giá từ nhượng quyền, Tần suất nhận hàng,
///   Xếp hạng, Đợt nhận hàng, Ngày cập nhật bảng giá nhượng quyền, Diện tích (Km2), Dân số, Ghi chú.
/// </summary>
public class FranchisePriceLineModel
{
    /// <summary>Dùng để khớp với Ward trong hệ thống (id phường/xã).</summary>
    public int WardId { get; set; }

    /// <summary>Xếp hạng T1/T2/T3.</summary>
    public int? Tier { get; set; }

    /// <summary>Doanh thu bảng giá từ nhượng quyền (VND).</summary>
    public long? FranchisePrice { get; set; }

    /// <summary>Đợt nhận hàng.</summary>
    public long? VolumeDeposit { get; set; }

    /// <summary>Tần suất nhận hàng.</summary>
    public int? ExpectedVolume { get; set; }

    /// <summary>Điểm tiềm năng.</summary>
    public decimal? PotentialScore { get; set; }

    /// <summary>Diện tích (Km2).</summary>
    public decimal? AreaKm2 { get; set; }

    /// <summary>Dân số (người).</summary>
    public long? Population { get; set; }

    /// <summary>Đơn vị cũ / xã gốc (NAME 3/2) dùng tham khảo khi sáp nhập.</summary>
    public string? FormerUnits { get; set; }

    /// <summary>Ghi chú.</summary>
    public string? Note { get; set; }

    /// <summary>Stamp (id dòng bảng nhượng quyền).</summary>
    public string? Stamp { get; set; }
}

/// <summary>
/// Filter for listing wards of one province when matching price lines; Keyword narrows the list and
/// may be null.
/// </summary>
public class FranchisePriceWardFilter
{
    /// <summary>
    /// Province whose wards are listed.
    /// </summary>
    public int ProvinceId { get; set; }
    public string? Keyword { get; set; }
}
