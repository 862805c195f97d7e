using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Giá nhượng quyền của một phường/xã trong một phiên bản bảng giá.</summary>
public class FranchisePriceLine : BaseEntityWithKey<int>
{
    public int VersionId { get; set; }
    public int ProvinceId { get; set; }
    public string ProvinceName { get; set; } = string.Empty;
    public int WardId { get; set; }
    public string WardCode { get; set; } = string.Empty;
    public string WardName { get; set; } = string.Empty;

    /// <summary>Ward name without Vietnamese marks, lower case, for search.</summary>
    public string WardNameUnsigned { get; set; } = string.Empty;
    public string WardType { get; set; } = string.Empty;
    public byte Tier { get; set; }
    public long FranchisePrice { get; set; }
    public long VolumeDeposit { get; set; }
    public int ExpectedVolume { get; set; }
    public decimal? PotentialScore { get; set; }
    public decimal? AreaKm2 { get; set; }
    public long? Population { get; set; }
    public string? FormerUnits { get; set; }
    public string? Note { get; set; }
}
