using System.ComponentModel.DataAnnotations;
using Lada.Framework.DTO;
using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
/// <summary>
/// Bill for one customer covering at least one order. MinLength(1) rejects an empty OrderIds list,
/// while Required on Files only rejects null, so an empty file list passes the attributes.
/// </summary>
public class CreateTransferPaymentBillModel : BaseModel<int>
{
    /// <summary>
    /// ID khách hàng
    /// </summary>
    [Required(ErrorMessage = "Khách hàng là bắt buộc")]
    public int CustomerId { get; set; }

    /// <summary>
    /// Danh sách ID đơn hàng
    /// </summary>
    [Required(ErrorMessage = "Danh sách đơn hàng là bắt buộc")]
    [MinLength(1, ErrorMessage = "Phải có ít nhất 1 đơn hàng")]
    public List<int> OrderIds { get; set; } = [];

    /// <summary>
    /// Danh sách file đính kèm (Image files)
    /// </summary>
    [Required(ErrorMessage = "Ảnh chứng từ chuyển khoản là bắt buộc")]
    public List<IFormFile> Files { get; set; } = [];

    /// <summary>
    /// Ghi chú
    /// </summary>
    [MaxLength(1024, ErrorMessage = "Ghi chú không được vượt quá 1024 ký tự")]
    public string Note { get; set; } = string.Empty;

    /// <summary>
    /// Thông tin chuyển khoản
    /// </summary>
    [MaxLength(1024, ErrorMessage = "Thông tin chuyển khoản không được vượt quá 1024 ký tự")]
    public string TransferInfo { get; set; } = string.Empty;

    /// <summary>
    /// Ảnh hóa đơn đã tải lên (Media)
    /// </summary>
    public Guid? MediaId { get; set; }

    /// <summary>
    /// Tổng tiền của hóa đơn
    /// </summary>
    public decimal TotalAmount { get; set; }

    /// <summary>
    /// Runs the attribute rules above and throws a ValidationException on the first that fails,
    /// for callers that did not come through model binding.
    /// </summary>
    public void ValidateAndThrow()
        => Validator.ValidateObject(this, new ValidationContext(this), validateAllProperties: true);
}
