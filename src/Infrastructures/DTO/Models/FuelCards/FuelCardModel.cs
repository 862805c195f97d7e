using System.ComponentModel.DataAnnotations;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.FuelCards;

/// <summary>
/// Model cho thẻ xăng dầu thủ công
/// </summary>
public class FuelCardModel : BaseModel<int>
{
    /// <summary>
    /// Số thẻ xăng dầu
    /// </summary>
    [Required(ErrorMessage = "Số thẻ là bắt buộc")]
    [MaxLength(50)]
    public string CardNumber { get; set; } = string.Empty; // Mã vạch hoặc số thẻ

    /// <summary>
    /// Tên chủ thẻ
    /// </summary>
    [MaxLength(256)]
    public string CardholderName { get; set; } = string.Empty; // Chủ thẻ

    /// <summary>
    /// ID người đại diện (nếu là thẻ của cá nhân)
    /// </summary>
    public int? ResponsibleUserId { get; set; } // Người phụ trách (lái xe)

    /// <summary>
    /// Trạng thái thẻ
    /// </summary>
    public FuelCardStatus Status { get; set; } = FuelCardStatus.Available;

    /// <summary>
    /// Ngày hết hạn thẻ (nếu có)
    /// </summary>
    public DateTimeOffset? ExpiryDate { get; set; } // Hạn thẻ, không quan trọng
    /// <summary>
    /// Loại thẻ (dầu, gas)
    /// </summary>
    [MaxLength(50)]
    public string CardType { get; set; } = string.Empty;

    /// <summary>
    /// Định mức hạn mức tín dụng
    /// </summary>
    public decimal? CreditLimit { get; set; }

    /// <summary>
    /// Ngân hàng phát hành thẻ
    /// </summary>
    [MaxLength(256)]
    public string BankName { get; set; } = string.Empty; // Thẻ ngân hàng nào

    /// <summary>
    /// QR code của thẻ
    /// </summary>
    [MaxLength(100)]
    public string QrCode { get; set; } = string.Empty;

    /// <summary>
    /// Ghi chú
    /// </summary>
    [MaxLength(1024)]
    public string Notes { get; set; } = string.Empty;
}
