using System.ComponentModel;
using System.Reflection;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Enums of the order's money side (OrderFin). A static class, so the code reaches its members
/// both as OrderFinEnum.PayFeeType and through <c>using static</c>.
/// </summary>
public static class OrderFinEnum
{
    /// <summary>
    /// Stage of a fee (source, dest, transfer, deduct-COD). The order matters: money is owed by
    /// its holder only while the stage is below the collector's own stage (CashCollectRules), and
    /// stages above Collected count as handed in. Success is HeldByDriver: the money a driver holds
    /// after his pickup or delivery, until he hands it in.
    /// </summary>
    public enum OrderFeeStage
    {
        [Description("Không")] None = 0,
        [Description("Chưa thu")] NotCollectedYet = 1,
        [Description("Chờ thu")] Pending = 2,
        [Description("Công nợ")] Debt = 3,
        [Description("Tài xế giữ")] HeldByDriver = 4,
        [Description("Đang giữ")] Held = 5,
        [Description("Đã thu")] Collected = 6,
        [Description("Bưu cục giữ")] CollectedAtPostOffice = 7,
        [Description("Đã bàn giao tiền")] CashHandedOver = 8,
        [Description("Chi nhánh")] BRANCH = 9,
        [Description("Khâu nhận thay")] ReceivingStage = 10,
        [Description("Thủ quỹ đã nhận")] CashierReceived = 11,
        [Description("Nhượng quyền")] FRANCHISE = 12,
        [Description("Đã lên bảng sao kê")] DaLenBangSaoKe = 13,
        [Description("Kế toán")] ACCOUNTANT = 14,
        [Description("Khâu III")] StageIII = 15,
        [Description("Yêu cầu thành công")] RequestSuccess = 16,
        [Description("Đã thu tiền")] DaThuTien = 17,
        [Description("Đã nhận tiền, hoàn tất thanh toán")] ReceivedMoneyFinishPay = 18,
        Success = HeldByDriver,
        [Description("Hoàn tất")] Done = 20,
        [Description("Đã ghi có cho khách")] CreditedToClient = 21,
        [Description("Đã thanh toán bảng kê")] BillPaid = 22,
        [Description("Trừ vào COD")] Cod = 23,
        [Description("Đã điều chỉnh")] Adjusted = 24,
        [Description("Đã huỷ")] Canceled = 25,
    }

    /// <summary>
    /// Stage of the COD amount; ordered like <see cref="OrderFeeStage"/>, Success is HeldByDriver too.
    /// </summary>
    public enum OrderCodStage
    {
        [Description("Chưa thu")] NotCollectedYet = 0,
        [Description("Chờ thu")] Pending = 1,
        [Description("Đang thu của khách")] CustomerCollecting = 2,
        [Description("Tài xế giữ")] HeldByDriver = 3,
        [Description("Đang giữ")] Held = 4,
        [Description("Tài xế đã nhận")] DriverReceive = 5,
        [Description("Đã thu")] Collected = 6,
        [Description("Bưu cục giữ")] CollectedAtPostOffice = 7,
        [Description("Chi nhánh")] BRANCH = 8,
        [Description("Chờ thanh toán")] OrderWaitForPayment = 9,
        [Description("Kế toán")] ACCOUNTANT = 10,
        [Description("Kế toán nhận thay")] AccountantValue = 11,
        [Description("Đã ghi nhận thu của khách")] COMReceivedCustomerRecord = 12,
        [Description("Yêu cầu thành công")] RequestSuccess = 13,
        [Description("Đối soát đã nhận")] ReconciliationBeReceived = 14,
        [Description("Đã chuyển")] Transferred = 15,
        [Description("Đã ghi có")] Credited = 16,
        Success = HeldByDriver,
        [Description("Hoàn tất")] Done = 18,
        [Description("Đã điều chỉnh")] Adjusted = 19,
        [Description("Đã huỷ")] Canceled = 20,
        [Description("Kế toán huỷ dữ liệu")] AccountantDataCanceled = 21,
    }

    /// <summary>
    /// Who pays the carriage and how. Names that mean the same payer are aliases: Source,
    /// SourceFee, Sender and SENDER are SenderPayShip (9), All is SenderPayFullAll (10), the
    /// values the collection flow writes. CodDeductFee is 5: payment reports leave those orders
    /// out by that number.
    /// </summary>
    public enum PayFeeType
    {
        [Description("Không")] None = 0,
        [Description("Người nhận trả")] Dest = 2,
        DestFee = Dest,
        Receiver = Dest,
        [Description("Chuyển khoản")] Transfer = 3,
        TransferFee = Transfer,
        TransferPayFee = Transfer,
        [Description("Cả hai đầu trả")] Both = 4,
        [Description("Trừ cước vào COD")] CodDeductFee = 5,
        DeductCod = CodDeductFee,
        CollectCodDeductFee = CodDeductFee,
        [Description("Thanh toán online")] Online = 6,
        [Description("Khác")] Other = 7,
        [Description("Thu ở đầu nhận, thủ quỹ đầu gửi")] DestCashierSource = 8,
        [Description("Người gửi trả cước vận chuyển")] SenderPayShip = 9,
        Source = SenderPayShip,
        SourceFee = SenderPayShip,
        Sender = SenderPayShip,
        SENDER = SenderPayShip,
        [Description("Người gửi trả toàn bộ")] SenderPayFullAll = 10,
        All = SenderPayFullAll,
        [Description("Thanh toán bên ngoài")] ExternalPayFee = 11,
        [Description("Công nợ cước")] ArOrderFee = 12,
        [Description("Thu hộ")] CollectionFee = 13,
        [Description("Thu của người gửi")] CollectFromSender = 14,
        [Description("Người nhận trả cước và COD")] CodPayFeeReceiver = 15,
        [Description("Người nhận trả cước")] ReceiverPaysCarriage = 16,
        [Description("Người nhận trả cước kèm COD")] ReceiverPaysCarriageAndCod = 17,
        [Description("Công ty trả")] ByCompany = 18,
    }

    /// <summary>
    /// Which fee a cashier collects for an order.
    /// </summary>
    public enum CollectMoneyType
    {
        [Description("Cước đầu gửi")] SOURCE_FEE = 1,
        [Description("Cước đầu nhận")] DEST_FEE = 2,
        [Description("Cước chuyển khoản")] TRANSFER_FEE = 3,
        [Description("Thu hộ")] COD = 4,
    }

    /// <summary>
    /// The Vietnamese label of a COD stage (its Description), or its name when it has none.
    /// </summary>
    public static string GetOrderCodStageDisplayName(OrderCodStage stage)
    {
        var name = stage.ToString();
        var field = typeof(OrderCodStage).GetField(name);
        return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? name;
    }

    public static string GetOrderCodStageDisplayName(OrderCodStage? stage)
        => stage.HasValue ? GetOrderCodStageDisplayName(stage.Value) : string.Empty;
}
