using System;
using Lada.Framework.DTO;
using static Lada.Framework.Data.Enums.OrderFinEnum;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

/// <summary>
/// One order's share in a wallet transaction. The amounts here are this transaction's parts,
/// distinct from the order's own OrderCodAmount and OrderTotalFee.
/// </summary>
public class TransactionOrderItem : BaseItem<int>
{
    /// <summary>
    /// ID giao dich
    /// </summary>
    public System.Guid TransactionId { get; set; }

    /// <summary>
    /// ID don hang
    /// </summary>
    public int OrderId { get; set; }

    /// <summary>
    /// Ma don hang
    /// </summary>
    public string OrderCode { get; set; } = string.Empty;

    /// <summary>
    /// ma theo bưu điện
    /// </summary>
    public string PartnerCode { get; set; } = string.Empty;

    /// <summary>
    /// ghi chú đơn hàng
    /// </summary>
    public string OrderNote { get; set; } = string.Empty;

    /// <summary>
    /// ID khach hang
    /// </summary>
    public int CustomerId { get; set; }

    /// <summary>
    /// Ten khach hang
    /// </summary>
    public string CustomerName { get; set; } = string.Empty;

    /// <summary>
    /// Ten nguoi gui
    /// </summary>
    public string SenderName { get; set; } = string.Empty;

    /// <summary>
    /// Dia chi nguoi gui
    /// </summary>
    public string SenderAddress { get; set; } = string.Empty;

    /// <summary>
    /// So dien thoai nguoi gui
    /// </summary>
    public string SenderPhone { get; set; } = string.Empty;

    /// <summary>
    /// Ten nguoi nhan
    /// </summary>
    public string ReceiverName { get; set; } = string.Empty;

    /// <summary>
    /// Dia chi nguoi nhan
    /// </summary>
    public string ReceiverAddress { get; set; } = string.Empty;

    /// <summary>
    /// So dien thoai nguoi nhan
    /// </summary>
    public string ReceiverPhone { get; set; } = string.Empty;

    /// <summary>
    /// Khoi luong tinh cuoc
    /// </summary>
    public decimal ChargeWeight { get; set; }

    /// <summary>
    /// So tien COD cua don hang
    /// </summary>
    public decimal CodAmount { get; set; }

    /// <summary>
    /// Phi nguon cua don hang
    /// </summary>
    public decimal SourceFeeAmount { get; set; }

    /// <summary>
    /// Phi dich cua don hang
    /// </summary>
    public decimal DestFeeAmount { get; set; }

    /// <summary>
    /// So tien COD goc cua don hang
    /// </summary>
    public decimal OrderCodAmount { get; set; }

    /// <summary>
    /// Phi cua don hang tong hop (ShippingFee + MoneyCollectionFee)
    /// </summary>
    public decimal OrderFee { get; set; }

    /// <summary>
    /// Tong phi cua don hang
    /// </summary>
    public decimal OrderTotalFee { get; set; }

    /// <summary>
    /// Hinh thuc thanh toan phi
    /// </summary>
    public PayFeeType PayFeeType { get; set; }

    /// <summary>
    /// Trang thai don hang
    /// </summary>
    public Lada.Framework.Data.Enums.OrderStatus OrderStatus { get; set; }

    /// <summary>
    /// Ngay tao don hang
    /// </summary>
    public DateTimeOffset OrderCreatedTime { get; set; }

    /// <summary>
    /// Ngay cap nhat don hang
    /// </summary>
    public DateTimeOffset OrderUpdatedTime { get; set; }

    /// <summary>
    /// Tong so tien cua don hang nay trong giao dich (COD + SourceFee + DestFee)
    /// </summary>
    public decimal TotalAmount => CodAmount + SourceFeeAmount + DestFeeAmount;

    /// <summary>
    /// Display name cho hinh thuc thanh toan phi
    /// </summary>
    public string PayFeeTypeName { get; set; } = string.Empty;

    /// <summary>
    /// Display name cho trang thai don hang
    /// </summary>
    public string OrderStatusName { get; set; } = string.Empty;
}
