using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>
/// Gói nhượng quyền theo số phường/xã: từ MinWards đến MaxWards, ưu đãi cước, tỷ lệ đặt cọc và
/// những gì bưu cục cần có (pháp lý, mặt bằng, xe, nhân sự).
/// </summary>
public class FranchisePackageTier : BaseEntityWithKey<int>
{
    public string Name { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public int MinWards { get; set; }
    public int MaxWards { get; set; }
    public string? SuitableFor { get; set; }
    public int FeeDiscountPercent { get; set; }
    public int DepositPercent { get; set; }
    public int OfficeCount { get; set; }
    public string? Legal { get; set; }
    public string? Premises { get; set; }
    public string? Vehicles { get; set; }
    public string? Team { get; set; }

    /// <summary>Extra support lines, one a line.</summary>
    public string? ExtraSupport { get; set; }
    public string ContractTerm { get; set; } = string.Empty;
}
