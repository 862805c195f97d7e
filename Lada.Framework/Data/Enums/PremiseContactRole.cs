using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Who a premise contact is; Owner is the default.
/// </summary>
public enum PremiseContactRole
{
    [Description("Chủ nhà")]
    Owner = 0,
    [Description("Môi giới")]
    Broker = 1,
    [Description("Người đại diện")]
    Representative = 2,
    [Description("Khác")]
    Other = 3,
}
