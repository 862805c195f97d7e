using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Loại bảng giá nội bộ. Values start at 1: 0 reads as "any" in filters.</summary>
public enum InternalPriceTableKind
{
    [Description("Cước theo tuyến")]
    Distance = 1,
    [Description("Phí lấy hàng")]
    Pickup = 2,
    [Description("Phí giao hàng")]
    Delivery = 3,
    [Description("Giá vốn nội bộ")]
    InternalCost = 4
}
