using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Trạng thái vật lý của kiện hàng (OrderOps.PhysicalStatus): where the goods physically are.
/// Aliases follow what the deploy and driver app code checks: a new order is New (AssignPickup's
/// Created, the pickup list's Pending); assigned for pickup it is WaitingToPickup (WaitingForPickup,
/// WaitPickUp, the driver app's PickingUp, the operation screen's Updating, and PickupCancel, which
/// AssignPickup sets and accepts again to reassign); picked up it is SuccessPickup (the delivery
/// deploy's Inventory, also what the warehouse inbound writes as BranchReceipttedOrder); assigned
/// for delivery it is Delivering (WaitDelivery, the operation screen's Released); delivered it is
/// SuccessDeliver; assigned for a return it is Returning (the driver app's ReturnPending). Each
/// keeps the number the order procedures use (Pending 20, PickingUp 3).
/// </summary>
public enum OrderPhysicalStatus
{
    [Description("Chưa xác định")] Unspecified = 0,
    [Description("Chờ lấy hàng")] WaitingToPickup = 3,
    WaitingForPickup = WaitingToPickup,
    WaitPickUp = WaitingToPickup,
    PickingUp = WaitingToPickup,
    PickupCancel = WaitingToPickup,
    Updating = WaitingToPickup,
    [Description("Đã lấy hàng")] PickedUp = 4,
    [Description("Lấy thành công")] SuccessPickup = 5,
    Inventory = SuccessPickup,
    BranchReceipttedOrder = SuccessPickup,
    [Description("Lấy hàng thất bại")] PickupFail = 6,
    [Description("Nhập hub")] HubInbound = 9,
    [Description("Trung chuyển tại hub")] InTransitAtHub = 10,
    [Description("Xuất kho")] OutWarehouse = 11,
    [Description("Đã đến")] Arrived = 12,
    [Description("Đang giao")] Delivering = 13,
    WaitDelivery = Delivering,
    Released = Delivering,
    [Description("Giao thành công")] SuccessDeliver = 14,
    [Description("Giao thất bại")] DeliveredFail = 15,
    [Description("Đang hoàn")] Returning = 16,
    ReturnPending = Returning,
    [Description("Hoàn thất bại")] ReturnFail = 18,
    [Description("Huỷ")] Cancel = 19,
    [Description("Mới")] New = 20,
    Created = New,
    Pending = New,
    [Description("Giải phóng chuyến")] ReleaseJob = 24,
    [Description("Xuất nội bộ bưu cục")] OfficeInternalOut = 25,
    [Description("Giữ hàng do sự cố")] FailedLogisticHold = 26,
    [Description("Chưa phân giao")] DeliveryNotAssigned = 27,
    [Description("Đã phân giao")] DeliveryAssigned = 28,
    [Description("Đặt chỗ")] Booking = 30,
    [Description("Chờ phân công")] WaitingAssign = 31,
    [Description("Đã quét")] Scanned = 33,
    [Description("Nhận tại điểm gửi")] SOURCE_CHECK_IN = 34,
    [Description("Tính cước điểm đến")] DEST_CHARGING = 35,
    [Description("Đang chuẩn bị")] Preparing = 36,
    [Description("Đang giữ")] HoldingIn = 37,
    [Description("Hoàn tất")] Finished = 38,
    [Description("Đã phân tài xế")] AssignToDriving = 39,
    [Description("Đã duyệt")] Approved = 40,
}
