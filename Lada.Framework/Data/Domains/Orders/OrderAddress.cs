using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Orders;

/// <summary>
/// Địa chỉ của đơn hàng: one row per kind (lấy hàng, giao hàng, hoàn hàng). CityId, DistrictId
/// and WardId are Location ids at the level AddressLevelType names.
/// </summary>
public class OrderAddress : BaseEntityWithKey<int>
{
    public int OrderId { get; set; }
    public virtual Order? Order { get; set; }

    public AddressType AddressType { get; set; }
    public string Name { get; set; } = "";
    public string? PhoneNumber1 { get; set; }
    public string? PhoneNumber2 { get; set; }
    public string Address1 { get; set; } = "";
    public string? Address2 { get; set; }
    public LocationLevelType AddressLevelType { get; set; }
    public int CityId { get; set; }
    public int DistrictId { get; set; }
    public int WardId { get; set; }
    public string? Note { get; set; }
    public double? Lat { get; set; }
    public double? Long { get; set; }
    /// <summary>Hẹn giờ lấy/giao</summary>
    public DateTimeOffset? ScheduledTime { get; set; }
}
