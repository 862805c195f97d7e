/*
 * Lists the order and wallet events that produce wallet entries. Values follow an order's life
 * from creation, pickup and warehousing through delivery, payment, returns and cancellation. They
 * continue with fee finalising, reconciliation, month lock and franchise settlement, and end with
 * wallet top-ups, credits, withdrawals and manual adjustments. Values start at 1, so the default 0
 * names no event.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Sự kiện của đơn (hoặc của ví) sinh ra bút toán. Adjust (dòng điều chỉnh tay ghi) và ManualEdit (số thứ tự dòng sửa tay đọc) là Adjustment.</summary>
public enum WalletEventType
{
    [Description("Tạo đơn")]
    Created = 1,
    [Description("Lấy hàng")]
    Pickup = 2,
    [Description("Bưu cục lấy hàng")]
    AgencyPickup = 3,
    [Description("Đơn đã lấy")]
    OrderPickup = 4,
    [Description("Nhập kho gốc")]
    StoredAtOrigin = 5,
    [Description("Xuất kho")]
    Dispatched = 6,
    [Description("Nhập kho Lada")]
    LadaInbound = 7,
    [Description("Giao bưu cục phát")]
    AgencyDeliveryAssigned = 8,
    [Description("Bỏ giao bưu cục phát")]
    AgencyDeliveryUnassigned = 9,
    [Description("Đang giao")]
    OrderDeliver = 10,
    /// <summary>
    /// Delivered and DeliveredSuccess are distinct values, as are Returned and ReturnedSuccess, so
    /// code matching one does not match the other.
    /// </summary>
    [Description("Đã giao")]
    Delivered = 11,
    [Description("Giao thành công")]
    DeliveredSuccess = 12,
    [Description("Giao không thành công")]
    DeliveryFailed = 13,
    [Description("Thu tiền")]
    CollectPayment = 14,
    [Description("Thu qua POS")]
    CollectedByPOS = 15,
    [Description("Yêu cầu hoàn")]
    RequestReturn = 16,
    [Description("Xác nhận hoàn")]
    ConfirmReturn = 17,
    [Description("Lấy hàng hoàn")]
    ReturnPicked = 18,
    [Description("Đã hoàn")]
    Returned = 19,
    [Description("Hoàn thành công")]
    ReturnedSuccess = 20,
    [Description("Huỷ đơn")]
    Cancelled = 21,
    [Description("Chốt cước chính thức")]
    Official = 22,
    [Description("Hoàn tất")]
    Finalized = 23,
    [Description("Đối soát khách hàng")]
    CustomerReconciled = 24,
    [Description("Đối soát")]
    Reconciled = 25,
    [Description("Khoá tháng")]
    MonthLock = 26,
    [Description("Quyết toán nhượng quyền")]
    FranchiseSettlement = 27,
    [Description("Nạp tiền")]
    TopUp = 28,
    [Description("Ghi có")]
    Credited = 29,
    [Description("Rút tiền")]
    Withdrawal = 30,
    [Description("Điều chỉnh tay")]
    Adjustment = 31,
    /// <summary>
    /// Adjust and ManualEdit reuse Adjustment's value 31, so they compare equal to it, cannot sit
    /// as separate case labels in one switch, and turning 31 back into a name may give any of the
    /// three.
    /// </summary>
    [Description("Điều chỉnh tay")]
    Adjust = Adjustment,
    [Description("Điều chỉnh tay")]
    ManualEdit = Adjustment
}
