using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

/// <summary>
/// DTO tìm kiếm giao dịch ngân hàng
/// </summary>
public class BankTransactionSearchModel
{
    /// <summary>
    /// Từ khóa tìm kiếm
    /// </summary>
    public string? Keyword { get; set; }

    /// <summary>
    /// ID tài khoản ngân hàng
    /// </summary>
    public int? BankAccountId { get; set; }

    /// <summary>
    /// Mã giao dịch
    /// </summary>
    public string? TransactionCode { get; set; }

    /// <summary>
    /// Từ ngày
    /// </summary>
    public DateTimeOffset? TransactionDateFrom { get; set; }

    /// <summary>
    /// Đến ngày
    /// </summary>
    public DateTimeOffset? TransactionDateTo { get; set; }

    /// <summary>
    /// Từ số tiền
    /// </summary>
    public decimal? AmountFrom { get; set; }

    /// <summary>
    /// Đến số tiền
    /// </summary>
    public decimal? AmountTo { get; set; }

    /// <summary>
    /// Loại giao dịch
    /// </summary>
    public string? TransactionDirection { get; set; }

    /// <summary>
    /// Trạng thái xử lý giao dịch
    /// </summary>
    public TransactionProcessStatus? ProcessStatus { get; set; }

    /// <summary>
    /// Phân loại giao dịch
    /// </summary>
    public BankTransactionType? TransactionType { get; set; }

    /// <summary>
    /// ID file sao kê import
    /// </summary>
    public Guid? ImportId { get; set; }
}
