using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Orders;

/// <summary>
/// The order states a courier's dispatch list works with, under the names the dispatch queries
/// use. Each is the state the order services write at that step (see DriverAppOrderService's
/// status transitions): picking up is Processing or Pending with PickingUp, a picked-up order is
/// Shipping with SuccessPickup, and so on.
/// </summary>
public static class OrderConstants
{
    public const OrderStatus Status_Cancel = OrderStatus.Cancel;
    public const OrderStatus Status_Pending = OrderStatus.Pending;
    /// <summary>Assigned to a driver who is on the way to pick up.</summary>
    public const OrderStatus Status_Pending_Picking = OrderStatus.Processing;
    /// <summary>Picked up, travelling until the delivery office sends it out.</summary>
    public const OrderStatus Status_Wait_Hub_Delivering = OrderStatus.Shipping;
    /// <summary>Confirmed for delivery to the receiver.</summary>
    public const OrderStatus Status_Receiver_Confirm_Process = OrderStatus.Confirm;

    public const OrderPhysicalStatus PhysicalStatus_Cancel = OrderPhysicalStatus.Cancel;
    public const OrderPhysicalStatus PhysicalStatus_New = OrderPhysicalStatus.New;
    public const OrderPhysicalStatus PhysicalStatus_PickingUp = OrderPhysicalStatus.PickingUp;
    public const OrderPhysicalStatus PhysicalStatus_Pickup_Fail = OrderPhysicalStatus.PickupFail;
    /// <summary>What a successful pickup leaves on the order.</summary>
    public const OrderPhysicalStatus PhysicalStatus_Picked_Up = OrderPhysicalStatus.SuccessPickup;
    /// <summary>Assigned for delivery, not yet out of the office.</summary>
    public const OrderPhysicalStatus PhysicalStatus_Wait_Out_Stock = OrderPhysicalStatus.WaitDelivery;
    /// <summary>Out with the driver for delivery.</summary>
    public const OrderPhysicalStatus PhysicalStatus_Pending_Delivery = OrderPhysicalStatus.Delivering;
}
