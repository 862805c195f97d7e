using System;
using System.Collections.Generic;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

/// <summary>
/// Wallet transaction, possibly tied to a batch of orders. Id here hides the base Id of the same
/// Guid type, so both can hold values.
/// </summary>
public class TransactionItem : BaseItem<System.Guid>
{
    public System.Guid Id { get; set; }
    public decimal Amount { get; set; }

    /// <summary>
    /// So tien tien mat thu duoc
    /// </summary>
    public decimal CashAmount { get; set; }

    /// <summary>
    /// So tien chuyen khoan
    /// </summary>
    public decimal TransferAmount { get; set; }

    /// <summary>
    /// Loai giao dich
    /// </summary>
    public TransactionType TransactionType { get; set; }

    /// <summary>
    /// Huong giao dich
    /// </summary>
    public TransactionDirection TransactionDirection { get; set; }

    /// <summary>
    /// Ngay giao dich
    /// </summary>
    public DateTimeOffset TransactionDate { get; set; }

    /// <summary>
    /// ID vi thuc hien giao dich
    /// </summary>
    public int WalletId { get; set; }

    /// <summary>
    /// ID vi doi ung (neu co)
    /// </summary>
    public int? RelatedWalletId { get; set; }

    /// <summary>
    /// Mo ta giao dich
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// So luong don hang
    /// </summary>
    public int OrderCount { get; set; }

    /// <summary>
    /// Tong COD cua cac don hang
    /// </summary>
    public decimal TotalCodAmount { get; set; }

    /// <summary>
    /// Tong phi nguon (Source) cua cac don hang
    /// </summary>
    public decimal TotalSourceFeeAmount { get; set; }

    /// <summary>
    /// Tong phi dich (Dest) cua cac don hang
    /// </summary>
    public decimal TotalDestFeeAmount { get; set; }

    /// <summary>
    /// Trang thai giao dich
    /// </summary>
    public TransactionStatus Status { get; set; }

    /// <summary>
    /// Ghi chu
    /// </summary>
    public string Note { get; set; } = string.Empty;

    /// <summary>
    /// Danh sach mã đơn
    /// </summary>
    public List<string> OrderCodes { get; set; } = new List<string>();

    /// <summary>
    /// So du sau giao dich
    /// </summary>
    public decimal BalanceAfterTransaction { get; set; }

    /// <summary>
    /// Giao dich thu
    /// </summary>
    public bool IsIncome { get; set; }

    /// <summary>
    /// Giao dich chi
    /// </summary>
    public bool IsOutcome { get; set; }

    // Helper properties cho UI
    /// <summary>
    /// Display name cho loai giao dich
    /// </summary>
    public string TransactionTypeName { get; set; } = string.Empty;

    /// <summary>
    /// Display name cho huong giao dich
    /// </summary>
    public string TransactionDirectionName { get; set; } = string.Empty;

    /// <summary>
    /// Ten nguoi so huu vi thuc hien giao dich
    /// </summary>
    public string WalletOwnerName { get; set; } = string.Empty;

    /// <summary>
    /// Ten nguoi so huu vi doi ung
    /// </summary>
    public string RelatedWalletOwnerName { get; set; } = string.Empty;

    /// <summary>
    /// Ten trang thai
    /// </summary>
    public string StatusName { get; set; } = string.Empty;

    /// <summary>
    /// So tien format
    /// </summary>
    public string FormattedAmount { get; set; } = string.Empty;

    /// <summary>
    /// So tien format co ky hieu tien te
    /// </summary>
    public string FormattedAmountWithCurrency { get; set; } = string.Empty;

    /// <summary>
    /// Mau sac cho so tien theo huong giao dich
    /// </summary>
    public string AmountColor { get; set; } = string.Empty;

    /// <summary>
    /// Icon cho loai giao dich
    /// </summary>
    public string TransactionIcon { get; set; } = string.Empty;

    /// <summary>
    /// Ten nguoi tao giao dich
    /// </summary>
    public string FromUserName { get; set; } = string.Empty;

    /// <summary>
    /// So dien thoai nguoi tao giao dich
    /// </summary>
    public string FromUserPhone { get; set; } = string.Empty;

    /// <summary>
    /// Ho ten nguoi tao giao dich
    /// </summary>
    public string FromUserFullName { get; set; } = string.Empty;

    /// <summary>
    /// So du sau giao dich (formatted)
    /// </summary>
    public string FormattedBalance { get; set; } = string.Empty;

    /// <summary>
    /// Mo ta ngan gon (cho hien thi danh sach)
    /// </summary>
    public string ShortDescription { get; set; } = string.Empty;
}
