using Lada.Framework.Data.Enums;

namespace Lada.Framework.Infrastructures.Helpers;

/// <summary>
/// CSS tag classes for order statuses in lists: success for done, danger for failed or cancelled,
/// warning for waiting or going back, info for on the way, default for the rest.
/// </summary>
public static class OrderStatusTagExtensions
{
    public static string GetStatusTagClass(this OrderStatus status) => status switch
    {
        OrderStatus.Delivered or OrderStatus.Completed or OrderStatus.ReturnToSenderSuccess
            or OrderStatus.CompleteBanking or OrderStatus.ReviewCollected => "tag-success",
        OrderStatus.Cancel or OrderStatus.PickupFail or OrderStatus.DeliveredFail or OrderStatus.ReturningFail
            or OrderStatus.Failed or OrderStatus.PickingFail or OrderStatus.Destroy
            or OrderStatus.ReturnDestroy or OrderStatus.BillDestroyed or OrderStatus.Demolition
            or OrderStatus.CancelPay or OrderStatus.BankTransferCancel => "tag-danger",
        OrderStatus.Pending or OrderStatus.Returning or OrderStatus.Returned
            or OrderStatus.PendingReturn or OrderStatus.Return or OrderStatus.ReturnInProcess
            or OrderStatus.DispatchLate or OrderStatus.Quarantined or OrderStatus.Incomplete => "tag-warning",
        OrderStatus.Shipping or OrderStatus.Delivering or OrderStatus.Transporting
            or OrderStatus.Shipped or OrderStatus.AssignToDriving => "tag-info",
        _ => "tag-default",
    };

    public static string GetPhysicalStatusTagClass(this OrderPhysicalStatus status) => status switch
    {
        OrderPhysicalStatus.SuccessDeliver or OrderPhysicalStatus.SuccessPickup or OrderPhysicalStatus.PickedUp
            or OrderPhysicalStatus.Finished => "tag-success",
        OrderPhysicalStatus.PickupFail or OrderPhysicalStatus.DeliveredFail or OrderPhysicalStatus.ReturnFail
            or OrderPhysicalStatus.Cancel or OrderPhysicalStatus.FailedLogisticHold => "tag-danger",
        OrderPhysicalStatus.WaitingToPickup or OrderPhysicalStatus.Pending or OrderPhysicalStatus.Returning
            or OrderPhysicalStatus.WaitingAssign
            or OrderPhysicalStatus.DeliveryNotAssigned or OrderPhysicalStatus.HoldingIn => "tag-warning",
        OrderPhysicalStatus.Delivering or OrderPhysicalStatus.InTransitAtHub
            or OrderPhysicalStatus.OutWarehouse or OrderPhysicalStatus.HubInbound or OrderPhysicalStatus.Arrived
            or OrderPhysicalStatus.DeliveryAssigned => "tag-info",
        _ => "tag-default",
    };
}
