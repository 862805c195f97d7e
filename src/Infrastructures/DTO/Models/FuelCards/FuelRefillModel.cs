using System.ComponentModel.DataAnnotations;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.FuelCards;

/// <summary>
/// Model cho duyệt đổ dầu lần đầu - chỉ chọn thẻ dầu và transaction
/// </summary>
public class FuelRefillApproveModel
{
    /// <summary>
    /// First approval of a refill only links a card transaction and the odometer readings. Every
    /// field except Id may be null.
    /// </summary>
    public int Id { get; set; }
    public Guid? FuelCardTransactionId { get; set; }
    public int? PreviousOdo { get; set; }
    public int? CurrentOdo { get; set; }
}

/// <summary>
/// Model cho update đổ dầu - cho phép thay đổi tất cả thông tin
/// </summary>
public class FuelRefillUpdateModel : BaseModel<int>
{
    /// <summary>
    /// Required never fails on a non-nullable int, because a missing value binds as 0. Only the
    /// Range checks below reject input.
    /// </summary>
    [Required(ErrorMessage = "ID là bắt buộc")]
    public int Id { get; set; }

    /// <summary>
    /// ID xe đổ dầu
    /// </summary>
    public int TruckId { get; set; }

    /// <summary>
    /// ID thẻ xăng dầu sử dụng
    /// </summary>
    public int? FuelCardId { get; set; }

    /// <summary>
    /// ID lái xe
    /// </summary>
    public int DriverId { get; set; }

    /// <summary>
    /// ODO hiện tại
    /// </summary>
    [Required(ErrorMessage = "Số ODO hiện tại là bắt buộc")]
    [Range(0, int.MaxValue, ErrorMessage = "Số ODO phải lớn hơn hoặc bằng 0")]
    public int CurrentOdo { get; set; }

    /// <summary>
    /// ODO trước đó
    /// </summary>
    [Required(ErrorMessage = "Số ODO trước đó là bắt buộc")]
    [Range(0, int.MaxValue, ErrorMessage = "Số ODO trước đó phải lớn hơn hoặc bằng 0")]
    public int PreviousOdo { get; set; }

    /// <summary>
    /// Số tiền đổ dầu
    /// </summary>
    [Required(ErrorMessage = "Số tiền đổ dầu là bắt buộc")]
    [Range(0, double.MaxValue, ErrorMessage = "Số tiền phải lớn hơn 0")]
    public decimal Amount { get; set; }

    /// <summary>
    /// Đơn giá dầu
    /// </summary>
    [Required(ErrorMessage = "Đơn giá dầu là bắt buộc")]
    [Range(0, double.MaxValue, ErrorMessage = "Đơn giá phải lớn hơn 0")]
    public decimal UnitPrice { get; set; }

    /// <summary>
    /// Số lít đổ thực tế
    /// </summary>
    [Required(ErrorMessage = "Số lít đổ thực tế là bắt buộc")]
    [Range(0, double.MaxValue, ErrorMessage = "Số lít phải lớn hơn 0")]
    public decimal ActualLiters { get; set; }

    /// <summary>
    /// Thời gian đổ dầu
    /// </summary>
    public DateTimeOffset RefillTime { get; set; }

    /// <summary>
    /// Tên trạm dầu
    /// </summary>
    [MaxLength(256)]
    public string StationName { get; set; } = string.Empty;

    /// <summary>
    /// Địa chỉ trạm dầu
    /// </summary>
    [MaxLength(512)]
    public string StationAddress { get; set; } = string.Empty;

    /// <summary>
    /// Ghi chú
    /// </summary>
    [MaxLength(1024)]
    public string Notes { get; set; } = string.Empty;
}

/// <summary>
/// Model đăng ký đổ dầu (tạo mới)
/// </summary>
public class FuelRefillModel : BaseModel<int>
{
    /// <summary>
    /// ID xe đổ dầu
    /// </summary>
    public int TruckId { get; set; }

    /// <summary>
    /// ID thẻ xăng dầu sử dụng
    /// </summary>
    public int? FuelCardId { get; set; }

    /// <summary>
    /// ID lái xe
    /// </summary>
    public int? DriverId { get; set; }

    /// <summary>
    /// FuelCardTransaction Id đã được import từ Excel (dùng khi đổ dầu từ Excel)
    /// </summary>
    public Guid? FuelCardTransactionId { get; set; }

    /// <summary>
    /// ODO hiện tại
    /// </summary>
    [Required(ErrorMessage = "Số ODO hiện tại là bắt buộc")]
    [Range(0, int.MaxValue, ErrorMessage = "Số ODO phải lớn hơn hoặc bằng 0")]
    public int CurrentOdo { get; set; }

    /// <summary>
    /// ODO trước đó
    /// </summary>
    [Required(ErrorMessage = "Số ODO trước đó là bắt buộc")]
    [Range(0, int.MaxValue, ErrorMessage = "Số ODO trước đó phải lớn hơn hoặc bằng 0")]
    public int PreviousOdo { get; set; }

    /// <summary>
    /// Số tiền đổ dầu
    /// </summary>
    [Required(ErrorMessage = "Số tiền đổ dầu là bắt buộc")]
    [Range(0, double.MaxValue, ErrorMessage = "Số tiền phải lớn hơn 0")]
    public decimal Amount { get; set; }

    /// <summary>
    /// Đơn giá dầu
    /// </summary>
    [Required(ErrorMessage = "Đơn giá dầu là bắt buộc")]
    [Range(0, double.MaxValue, ErrorMessage = "Đơn giá phải lớn hơn 0")]
    public decimal UnitPrice { get; set; }

    /// <summary>
    /// Thời gian đổ dầu
    /// </summary>
    [Required(ErrorMessage = "Thời gian đổ dầu là bắt buộc")]
    public DateTimeOffset RefillTime { get; set; }

    /// <summary>
    /// Tên trạm dầu
    /// </summary>
    [MaxLength(256)]
    public string StationName { get; set; } = string.Empty;

    /// <summary>
    /// Địa chỉ trạm dầu
    /// </summary>
    [MaxLength(512)]
    public string StationAddress { get; set; } = string.Empty;

    /// <summary>
    /// Phương thức thanh toán
    /// </summary>
    [Required]
    public FuelRefillPaymentMethod PaymentMethod { get; set; } = FuelRefillPaymentMethod.Cash;

    /// <summary>
    /// Ghi chú
    /// </summary>
    [MaxLength(1024)]
    public string Notes { get; set; } = string.Empty;

    /// <summary>
    /// Hình ảnh/file đính kèm (phiếu in, biển số, ODO)
    /// </summary>
    public List<IFormFile> Files { get; set; } = new();

    /// <summary>
    /// Danh sách các loại media tương ứng với từng file
    /// </summary>
    public List<TruckActivityMediaType> MediaTypes { get; set; } = new();

    /// <summary>
    /// Danh sách ID của media cũ cần giữ lại (dùng khi Edit)
    /// File cũ không có trong danh sách này sẽ bị xóa
    /// </summary>
    public List<int> ExistingMediaIds { get; set; } = new();
}

/// <summary>
/// Model từ chối đổ dầu
/// </summary>
public class FuelRefillRejectModel
{
    /// <summary>
    /// Rejects one refill by its Id. The reason defaults to an empty string and carries no
    /// validation attribute here.
    /// </summary>
    public int Id { get; set; }
    public string RejectReason { get; set; } = string.Empty;
}
