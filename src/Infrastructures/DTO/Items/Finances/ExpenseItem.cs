using System;
using System.Collections.Generic;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

/// <summary>
/// Expense voucher as shown to the client; Status, the Can* flags and Histories come from the same
/// load, so a client should rely on the flags rather than re-deriving rules from Status.
/// </summary>
public class ExpenseItem : BaseItem<System.Guid>
{
    public decimal Amount { get; set; }
    public string Description { get; set; } = string.Empty;
    public int ExpenseCategoryId { get; set; }
    public ExpenseStatus Status { get; set; }
    /// <summary>
    /// Hình thức thanh toán
    /// </summary>
    public ExpensePaymentMethod? PaymentMethod { get; set; }

    /// <summary>
    /// Ghi chú
    /// </summary>
    public string Note { get; set; } = string.Empty;

    /// <summary>
    /// Tên danh mục
    /// </summary>
    public string ExpenseCategoryName { get; set; } = string.Empty;

    /// <summary>
    /// Null until someone has approved; ApprovedByUserName then stays empty, as its default.
    /// </summary>
    public int? ApprovedBy { get; set; }
    public string ApprovedByUserName { get; set; } = "";
    public string? RejectReason { get; set; }

    /// <summary>
    /// These flags are plain settable values and are not computed from Status here, so whoever
    /// fills the item decides them.
    /// </summary>
    public bool CanApprove { get; set; }
    public bool CanReject { get; set; }
    public bool CanMarkAsPaid { get; set; }

    /// <summary>
    /// ID tài khoản ngân hàng của phiếu chi
    /// </summary>
    public int? UserBankAccountId { get; set; }

    /// <summary>
    /// Số tài khoản ngân hàng của phiếu chi
    /// </summary>
    public string? BankAccountNumber { get; set; }

    /// <summary>
    /// Tên chủ tài khoản ngân hàng của phiếu chi
    /// </summary>
    public string? BankAccountHolderName { get; set; }

    /// <summary>
    /// Mã ngân hàng (BIN code)
    /// </summary>
    public string? BankCode { get; set; }

    /// <summary>
    /// Tên ngân hàng
    /// </summary>
    public string? BankName { get; set; }

    /// <summary>
    /// Chi nhánh ngân hàng
    /// </summary>
    public string? BankBranchName { get; set; }

    /// <summary>
    /// Thông tin tài khoản ngân hàng (hiển thị)
    /// </summary>
    public string UserBankAccountInfo { get; set; } = "";

    /// <summary>
    /// Lịch sử thay đổi trạng thái
    /// </summary>
    public List<ExpenseHistoryItem> Histories { get; set; } = new();
}
