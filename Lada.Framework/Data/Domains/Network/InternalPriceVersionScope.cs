using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Bưu cục một phiên bản giá nội bộ áp riêng cho (khi ScopeType là Selected).</summary>
public class InternalPriceVersionScope : BaseEntityWithKey<int>
{
    public int VersionId { get; set; }
    public int AgencyId { get; set; }
}
