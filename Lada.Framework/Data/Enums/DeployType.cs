using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Kind of a courier assignment run: the first four pick their rules from DeployConfigFactory;
/// AssignRunning and AssignRunner hand orders to a staff member (AssignRunner records the
/// acting user's agency).
/// </summary>
public enum DeployType
{
    [Description("Gán lấy hàng")]
    PickUp = 1,
    [Description("Gán giao hàng")]
    Delivery = 2,
    [Description("Xuất hàng giao trước")]
    AdvanceDelivery = 3,
    [Description("Gán trả hàng")]
    ReturnDelivery = 4,
    [Description("Gán người đang lấy hàng")]
    AssignRunning = 5,
    [Description("Gán người đi giao")]
    AssignRunner = 6,
}
