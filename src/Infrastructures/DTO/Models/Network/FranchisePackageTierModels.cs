namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Network;

/// <summary>
/// (Các) mức gói nhượng quyền: giảm phí, đặt cọc, số phòng, đảm bảo tiến độ.
/// </summary>
public class FranchisePackageTierUpdateModel
{
    /// <summary>
    /// Null saves a new draft; otherwise it holds the stamp of the version being edited, which
    /// moves it back to PENDING.
    /// </summary>
    public string? Stamp { get; set; }                                   // Stamp cũ - khi sửa (đẩy PENDING) - Nếu null, bản mới (hoặc PENDING / chưa gửi)
    public List<FranchisePackageTierModel>? Tiers { get; set; }
}
public class FranchisePackageTierModel
{
    public int Id { get; set; }                   // 0 = tạo mới
    public string? Name { get; set; }             // "Mức 1"...
    public string? Label { get; set; }            // "Starter", "Standard", "Premium", "Enterprise"...
    /// <summary>
    /// Ward range for the tier; nothing here checks that MinWards does not exceed MaxWards or that
    /// tiers do not overlap.
    /// </summary>
    public int MinWards { get; set; }             // số phường tối thiểu của mức
    public int MaxWards { get; set; }             // số phường tối đa của mức
    public string? SuitableFor { get; set; }      // mô tả quy mô phù hợp
    /// <summary>
    /// Whole-number percent, e.g. 15 means 15% off the fee.
    /// </summary>
    public int FeeDiscountPercent { get; set; }     // % giảm phí
    public int DepositPercent { get; set; }      // % đặt cọc
    public string? ContractTerm { get; set; }
    public int OfficeCount { get; set; }         // số phòng tối thiểu
    public string? Legal { get; set; }
    public string? Premises { get; set; }        // tiêu chuẩn mặt bằng tối thiểu
    public string? Vehicles { get; set; }
    public string? Team { get; set; }
    public string? ExtraSupport { get; set; }
}
