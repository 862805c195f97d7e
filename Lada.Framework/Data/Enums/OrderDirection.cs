using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Chiều vận chuyển của đơn. Return is the reverse direction under another name.
/// </summary>
public enum OrderDirection
{
    [Description("Xuôi")] Xuôi = 1,
    [Description("Ngược")] Ngược = 2,
    Return = Ngược,
    [Description("Túi")] Túi = 3,
    [Description("Hoàn do giao thất lạc")] RouteReverseLostDelivery = 4,
}
