using System.ComponentModel.DataAnnotations;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

/// <summary>
/// Model giao dịch ngân hàng
/// </summary>
public class BankTransactionModel : BaseModel<Guid>
{
    /// <summary>
    /// ID tài khoản ngân hàng
    /// </summary>
    [Required(ErrorMessage = "ID tài khoản ngân hàng không được để trống")]
    public int BankAccountId { get; set; }

    /// <summary>
    /// Ngày giao dịch
    /// </summary>
    [Required(ErrorMessage = "Ngày giao dịch không được để trống")]
    public DateTimeOffset TransactionDate { get; set; }

    /// <summary>
    /// Số tiền ghi có
    /// </summary>
    [Range(0, double.MaxValue, ErrorMessage = "Số tiền ghi có phải lớn hơn hoặc bằng 0")]
    public decimal CreditAmount { get; set; }

    /// <summary>
    /// Số tiền ghi nợ
    /// </summary>
    [Range(0, double.MaxValue, ErrorMessage = "Số tiền ghi nợ phải lớn hơn hoặc bằng 0")]
    public decimal DebitAmount { get; set; }

    /// <summary>
    /// Số tiền số dư
    /// </summary>
    public decimal Balance { get; set; }

    /// <summary>
    /// Mã giao dịch trên bank
    /// </summary>
    [Required(ErrorMessage = "Mã giao dịch không được để trống")]
    [MaxLength(128, ErrorMessage = "Mã giao dịch không được vượt quá 128 ký tự")]
    public string TransactionCode { get; set; } = string.Empty;

    /// <summary>
    /// Mô tả giao dịch
    /// </summary>
    [Required(ErrorMessage = "Nội dung giao dịch không được để trống")]
    [MaxLength(2048, ErrorMessage = "Nội dung giao dịch không được vượt quá 2048 ký tự")]
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Thời gian chi tiết
    /// </summary>
    public DateTimeOffset? DetailedTime { get; set; }

    /// <summary>
    /// Phân loại giao dịch
    /// </summary>
    public BankTransactionType? TransactionType { get; set; }

    /// <summary>
    /// Trạng thái xử lý giao dịch
    /// </summary>
    public TransactionProcessStatus ProcessStatus { get; set; } = TransactionProcessStatus.Matched;

    /// <summary>
    /// Số tham chiếu
    /// </summary>
    [MaxLength(128, ErrorMessage = "Mã tham chiếu không được vượt quá 128 ký tự")]
    public string ReferenceNumber { get; set; } = string.Empty;

    /// <summary>
    /// Người gửi/nhận
    /// </summary>
    [MaxLength(512, ErrorMessage = "Tên người gửi/nhận không được vượt quá 512 ký tự")]
    public string CounterpartyName { get; set; } = string.Empty;

    /// <summary>
    /// Số tài khoản đối tác
    /// </summary>
    [MaxLength(50, ErrorMessage = "Số tài khoản người gửi/nhận không được vượt quá 50 ký tự")]
    public string CounterpartyAccount { get; set; } = string.Empty;

    /// <summary>
    /// Ngân hàng đối tác
    /// </summary>
    [MaxLength(256, ErrorMessage = "Ngân hàng của người gửi/nhận không được vượt quá 256 ký tự")]
    public string CounterpartyBank { get; set; } = string.Empty;

    /// <summary>
    /// Ghi chú xử lý
    /// </summary>
    [MaxLength(1024, ErrorMessage = "Ghi chú xử lý không được vượt quá 1024 ký tự")]
    public string ProcessNote { get; set; } = string.Empty;
}
