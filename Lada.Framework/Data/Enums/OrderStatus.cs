using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Trạng thái nghiệp vụ của đơn hàng (OrderOps.Status). The code names several states more than
/// one way (New, NEW, Mới ...); those names are aliases of one value. Cancel is 8: reports exclude
/// cancelled orders by that number.
/// Dispatch, as the deploy lists, DeployConfigFactory and the driver app check it: a new order is
/// New (also the pickup list's Waiting/CreateLocal, AssignPickup's Created and the driver app's
/// Processing) until the driver picks it up; picked up it is Shipping (the delivery deploy's
/// Sending); delivered it is Delivered (SuccessDeliver).
/// The return of a failed delivery: the order handed in at the warehouse is Inbounding, which
/// SetOrderReturn takes as PendingReturn; set to return it is ReturnInProcess, which the
/// return-delivery list reads as ReturnConfirmHub and the driver app's Return as ReturnedFail.
/// </summary>
public enum OrderStatus
{
    [Description("Chưa xác định")] Unspecified = 0,
    [Description("Mới tạo")] New = 1,
    NEW = New,
    Mới = New,
    Created = New,
    CreateLocal = New,
    Waiting = New,
    Processing = New,
    [Description("Chờ xử lý")] Pending = 2,
    [Description("Đã xác nhận")] Confirm = 3,
    Confirmed = Confirm,
    [Description("Đã duyệt")] Approved = 4,
    [Description("Đang vận chuyển")] Shipping = 6,
    Sending = Shipping,
    [Description("Giao thành công")] Delivered = 7,
    SuccessDeliver = Delivered,
    [Description("Đã huỷ")] Cancel = 8,
    Canceled = Cancel,
    Cancelled = Cancel,
    HuyDon = Cancel,
    [Description("Hoàn tất")] Completed = 9,
    Finished = Completed,
    [Description("Đang hoàn")] Returning = 10,
    [Description("Đã hoàn")] Returned = 11,
    [Description("Lấy hàng thất bại")] PickupFail = 12,
    [Description("Giao thất bại")] DeliveredFail = 13,
    DeliveryFail = DeliveredFail,
    DeliveryFailed = DeliveredFail,
    [Description("Hoàn thất bại")] ReturningFail = 14,
    [Description("Đã đối soát thu")] ReviewCollected = 17,
    [Description("Đặt chỗ")] Booking = 18,
    [Description("Đang đặt xe")] Placing = 19,
    [Description("Đã xuất hàng")] Shipped = 20,
    [Description("Sau giao hàng")] AfterDelivered = 21,
    [Description("Đã phân tài xế")] AssignToDriving = 22,
    [Description("Đã đóng")] Closed = 23,
    [Description("Đang giao")] Delivering = 24,
    [Description("Đang nhập kho")] Inbounding = 25,
    PendingReturn = Inbounding,
    [Description("Chưa hoàn tất")] Incomplete = 26,
    [Description("Xác nhận hoàn tiền")] RefundingConfirm = 27,
    [Description("Đã trả người gửi")] ReturnToSenderSuccess = 28,
    ReturnedToSender = ReturnToSenderSuccess,
    [Description("Đã nhập kho")] Warehoused = 29,
    [Description("Chuyển hoàn")] Return = 31,
    [Description("Đã nhận đổi hàng")] ReceivedExchange = 32,
    [Description("Đã nhận đổi hàng chậm")] ReceivedExchangeSlow = 33,
    [Description("Điều phối trễ")] DispatchLate = 34,
    [Description("Bưu cục xác nhận")] ConfirmHub = 35,
    [Description("Đang trung chuyển")] Transporting = 36,
    [Description("Lưu kho")] Storing = 37,
    [Description("Đang xử lý hoàn")] ReturnInProcess = 38,
    ReturnConfirmHub = ReturnInProcess,
    ReturnedFail = ReturnInProcess,
    [Description("Huỷ hàng hoàn")] ReturnDestroy = 39,
    [Description("Hoàn tiền")] Refund = 41,
    [Description("Sẵn sàng lấy hàng")] ReadyToPick = 42,
    [Description("Cách ly")] Quarantined = 43,
    [Description("Đang lấy hàng hoàn")] PickingRefund = 44,
    [Description("Đang lấy hàng thất bại")] PickingFail = 45,
    [Description("Thanh toán")] Payment = 47,
    [Description("Lên lịch")] Jobscheduling = 48,
    [Description("Thất bại")] Failed = 49,
    [Description("Tiêu huỷ")] Destroy = 50,
    [Description("Phá huỷ")] Demolition = 51,
    [Description("Hoàn tất chuyển khoản")] CompleteBanking = 53,
    [Description("Huỷ hoặc hoàn")] CanceledOrReturned = 54,
    [Description("Huỷ thanh toán")] CancelPay = 55,
    [Description("Vận đơn đã huỷ")] BillDestroyed = 56,
    [Description("Huỷ chuyển khoản")] BankTransferCancel = 57,
    [Description("Chuyển khoản")] BankTransfer = 58,
    [Description("Chờ 5500")] Await5500 = 59,
    [Description("Lưu trữ")] Archived = 60,
}
