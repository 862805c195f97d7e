using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

/// <summary>
/// An expense slip, keyed by Guid. Status and the approval fields record its review outcome.
/// </summary>
public class ExpenseModel : BaseModel<Guid>
{
    /// <summary>
    /// Số tiền
    /// </summary>
    public decimal Amount { get; set; }

    /// <summary>
    /// Loại thu chi
    /// </summary>
    public int ExpenseCategoryId { get; set; }

    /// <summary>
    /// Defaults to an empty string rather than null, like the other text fields here.
    /// </summary>
    public string Description { get; set; } = "";

    /// <summary>
    /// Ghi chú
    /// </summary>
    public string Note { get; set; } = "";

    /// <summary>
    /// Nhánh
    /// </summary>
    public string ExpenseCategoryName { get; set; } = "";

    /// <summary>
    /// Trạng thái của phiếu thu
    /// </summary>
    public ExpenseStatus Status { get; set; }

    /// <summary>
    /// Hình thức thanh toán
    /// </summary>
    public ExpensePaymentMethod? PaymentMethod { get; set; }

    /// <summary>
    /// Người duyệt
    /// </summary>
    public int? ApprovedBy { get; set; }

    /// <summary>
    /// Lý do từ chối
    /// </summary>
    public string? RejectReason { get; set; }

    /// <summary>
    /// ID tài khoản ngân hàng (snapshot)
    /// </summary>
    public int? UserBankAccountId { get; set; }

    /// <summary>
    /// Thông tin tài khoản ngân hàng lưu trên phiếu
    /// </summary>
    public string UserBankAccountInfo { get; set; } = "";
}
