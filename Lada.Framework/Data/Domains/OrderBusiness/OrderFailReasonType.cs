using System.ComponentModel;

namespace Lada.Framework.Data.Domains.OrderBusiness;

/// <summary>
/// Which failure a reason applies to: 1 pickup, 2 delivery, 3 both (offered for either).
/// </summary>
public enum OrderFailReasonType
{
    [Description("Lấy hàng")]
    PickUp = 1,
    [Description("Giao hàng")]
    Delivery = 2,
    [Description("Cả hai")]
    Other = 3,
}
