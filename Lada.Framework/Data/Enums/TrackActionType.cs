namespace Lada.Framework.Data.Enums;

/// <summary>
/// Hành động ghi vào lịch sử đơn (OrderTrack.TrackActionType). 7 is the agency confirming it
/// received the order from the hub: the order lists filter «Nhận từ hub» by that number.
/// </summary>
public enum TrackActionType
{
    Create = 1,
    UPDATE = 2,
    /// <summary>The name the analytics loader uses for <see cref="UPDATE"/> (a status update).</summary>
    UpdateStatus = UPDATE,
    Cancel = 3,
    RemoveCancel = 4,
    Weight = 5,
    CollectMoney = 6,
    ConfirmAgencyReceivedSuccessful = 7,
    COLLECT_MONEY = 8,
    Deploy_PickUp = 9,
    Deploy_Delivery = 10,
    Deploy_Return = 11,
    Deploy_Export = 12,
    OutForDelivery = 13,
    SortingCentre = 14,
    ReturningToAgency = 15,
    OrderPicBeAssignedForPickup = 16,
    OrderPicBeAssignedForDelivery = 17,
    AssignsOrderUserPackOrder = 18,
    JobResultNotification = 19,
    AddedToReconciliationSlip = 20,
    ReconciliationSlip_Approve = 21,
    ReconciliationApproved = 22,
    ReconciliationTransData = 23,
    DataReconciliationCanceled = 24,
    RejectedSettlementSlip = 25,
    SystemReconcile = 26,
    AddBillPaymentTransfer = 27,
    BillPaymentTransferSuccess = 28,
    BillPaymentTransferFail = 29,
    AcceptPaymentByFounder = 30,
    OrderFeeDebtPaid = 31,
    InboundOrder = 32,
    FromCRMVuaLong = 33,
}
