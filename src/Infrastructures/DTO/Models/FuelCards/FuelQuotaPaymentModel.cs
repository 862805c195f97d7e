using System.ComponentModel.DataAnnotations;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.FuelCards;

/// <summary>
/// Model đóng định mức xăng dầu cho lái xe
/// </summary>
public class FuelQuotaPaymentModel : BaseModel<int>
{
    /// <summary>
    /// ID lái xe
    /// </summary>
    [Required(ErrorMessage = "Phải chọn lái xe")]
    public int DriverId { get; set; }

    /// <summary>
    /// Số lít đóng định mức
    /// </summary>
    [Required(ErrorMessage = "Số lít thanh toán là bắt buộc")]
    [Range(0.01, double.MaxValue, ErrorMessage = "Số lít phải lớn hơn 0")]
    public decimal PaidLiters { get; set; }

    /// <summary>
    /// Đơn giá dầu
    /// </summary>
    [Required(ErrorMessage = "Đơn giá dầu là bắt buộc")]
    [Range(0.01, double.MaxValue, ErrorMessage = "Đơn giá phải lớn hơn 0")]
    public decimal FuelUnitPrice { get; set; }

    /// <summary>
    /// Ngày thanh toán
    /// </summary>
    [Required]
    public DateTimeOffset PaymentDate { get; set; }

    /// <summary>
    /// Phương thức thanh toán
    /// </summary>
    [Required(ErrorMessage = "Phương thức thanh toán là bắt buộc")]
    [MaxLength(100)]
    public string PaymentMethod { get; set; } = string.Empty;

    /// <summary>
    /// Tham chiếu thanh toán (số hóa đơn, mã giao dịch...)
    /// </summary>
    [MaxLength(256)]
    public string PaymentReference { get; set; } = string.Empty;

    /// <summary>
    /// Ghi chú
    /// </summary>
    [MaxLength(1024)]
    public string Notes { get; set; } = string.Empty;

    /// <summary>
    /// Trạng thái đóng định mức
    /// </summary>
    public FuelQuotaPaymentStatus Status { get; set; } = FuelQuotaPaymentStatus.Pending;
}
