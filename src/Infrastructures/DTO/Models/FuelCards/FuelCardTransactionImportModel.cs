using System.ComponentModel.DataAnnotations;
using Lada.Framework.DTO;
using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.FuelCards;

/// <summary>
/// Model import giao dịch thẻ dầu từ Excel
/// </summary>
public class FuelCardTransactionImportModel : BaseModel<Guid>
{
    /// <summary>
    /// ID thẻ dầu
    /// </summary>
    [Required(ErrorMessage = "Phải chọn thẻ xăng dầu")]
    public int FuelCardId { get; set; }
    /// <summary>
    /// File Excel cần import
    /// </summary>
    [Required(ErrorMessage = "Phải upload file sao kê")]
    public IFormFile File { get; set; } = null!;

    /// <summary>
    /// Ngày bắt đầu của kỳ sao kê
    /// </summary>
    public DateTimeOffset? StatementPeriodFrom { get; set; }

    /// <summary>
    /// Ngày kết thúc của kỳ sao kê
    /// </summary>
    public DateTimeOffset? StatementPeriodTo { get; set; }
}
