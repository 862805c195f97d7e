using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Loại ảnh của lần nhận, trả xe hay đổ dầu.
/// </summary>
public enum TruckActivityMediaType
{
    [Description("Ảnh nhận xe")]
    Received = 1,
    [Description("Ảnh trả xe")]
    Returned = 2,
    [Description("Ảnh đổ dầu")]
    Refuel = 3
}
