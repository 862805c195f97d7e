/*
 * Carries a transfer to DestinationWalletId with amount, optional note, optional request id and a
 * required proof image.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

public class TransferWalletModel
{
    [Required(ErrorMessage = "Vui lòng chọn ví đích")]
    public int DestinationWalletId { get; set; }

    [Required(ErrorMessage = "Vui lòng nhập số tiền")]
    [Range(1, double.MaxValue, ErrorMessage = "Số tiền phải lớn hơn 0")]
    public decimal Amount { get; set; }

    [MaxLength(500)]
    public string? Note { get; set; }

    public Guid? RequestId { get; set; }

    [Required(ErrorMessage = "Vui lòng upload ảnh chứng từ")]
    public required IFormFile ProofImage { get; set; }

    public int UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; } = string.Empty;
}
