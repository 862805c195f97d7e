using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Sản lượng giả định mỗi ngày của một mức (tier) phường/xã, dùng cho phương án kinh doanh.</summary>
public class FranchiseTierVolume : BaseEntityWithKey<int>
{
    /// <summary>1..4.</summary>
    public byte Tier { get; set; }
    public string Label { get; set; } = string.Empty;
    public decimal DeliveryPerDay { get; set; }
    public decimal PickupPerDay { get; set; }
    public decimal SalesPerDay { get; set; }
}
