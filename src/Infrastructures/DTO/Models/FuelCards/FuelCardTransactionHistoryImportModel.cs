using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.FuelCards;

/// <summary>
/// Model import lịch sử giao dịch thẻ dầu từ Excel
/// </summary>
public class FuelCardTransactionHistoryImportModel
{
    /// <summary>
    /// File Excel cần import
    /// </summary>
    [Required(ErrorMessage = "Phải upload file Excel")]
    public IFormFile File { get; set; } = null!;

    /// <summary>
    /// ID thẻ dầu (bắt buộc nếu file có cột thẻ là số)
    /// </summary>
    public int? FuelCardId { get; set; }

    /// <summary>
    /// Ghi đè dữ liệu trùng hay không
    /// </summary>
    public bool OverwriteExisting { get; set; } = false;

    /// <summary>
    /// Ngày bắt đầu filter (nếu có)
    /// </summary>
    public DateTimeOffset? FromDate { get; set; }

    /// <summary>
    /// Ngày kết thúc filter (nếu có)
    /// </summary>
    public DateTimeOffset? ToDate { get; set; }
}
