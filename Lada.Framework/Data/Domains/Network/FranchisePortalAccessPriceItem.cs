using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>
/// Một phường/xã trong phạm vi bảng giá của mã truy cập: khách chỉ xem giá các phường/xã này.
/// Name giữ tên tỉnh/thành của phường.
/// </summary>
public class FranchisePortalAccessPriceItem : BaseEntityWithKey<int>
{
    public int AccessCodeId { get; set; }
    public int ProvinceId { get; set; }

    /// <summary>Null on rows written before wards were picked one by one (a whole province).</summary>
    public int? WardId { get; set; }
    public string Name { get; set; } = string.Empty;
}
