using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;

/// <summary>
/// Model hủy hóa đơn chuyển khoản có nguyên nhân
/// </summary>
public class CancelTransferPaymentBillModel
{
    /// <summary>
    /// ID hóa đơn cần hủy
    /// </summary>
    [Required(ErrorMessage = "ID hóa đơn không được để trống")]
    [Range(1, int.MaxValue, ErrorMessage = "ID hóa đơn không hợp lệ")]
    public int TransferPaymentBillId { get; set; }

    /// <summary>
    /// Lý do hủy (bắt buộc)
    /// </summary>
    [Required(ErrorMessage = "Lý do hủy không được để trống")]
    [MaxLength(1024, ErrorMessage = "Lý do hủy không được vượt quá 1024 ký tự")]
    public string CancelReason { get; set; } = string.Empty;

    /// <summary>
    /// Ghi chú thêm (tùy chọn)
    /// </summary>
    [MaxLength(2048, ErrorMessage = "Ghi chú không được vượt quá 2048 ký tự")]
    public string Note { get; set; } = string.Empty;

    /// <summary>
    /// ID người hủy
    /// </summary>
    public int CancelledBy { get; set; }

    /// <summary>
    /// Tên người hủy
    /// </summary>
    public string CancelledByUsername { get; set; } = string.Empty;

    /// <summary>
    /// Thời gian hủy
    /// </summary>
    public DateTimeOffset CancelledTime { get; set; }

    /// <summary>
    /// Có tạo tracking đơn hàng không
    /// </summary>
    public bool CreateOrderTrack { get; set; } = true;

    /// <summary>
    /// Có gửi thông báo không
    /// </summary>
    public bool SendNotification { get; set; }

    /// <summary>
    /// Validate business rules
    /// </summary>
    public List<string> Validate()
    {
        // These checks repeat the attribute rules so they also apply when the model is validated
        // outside model binding. An empty result means the input passed.
        var errors = new List<string>();

        // Zero and negative ids are both rejected. This matches the Range(1, int.MaxValue)
        // attribute.
        if (TransferPaymentBillId <= 0)
            errors.Add("ID hóa đơn không hợp lệ");

        // A null, empty or whitespace-only reason fails here. The length is checked only once a
        // non-blank reason is present.
        if (string.IsNullOrWhiteSpace(CancelReason))
            errors.Add("Lý do hủy không được để trống");
        else if (CancelReason.Length > 1024)
            errors.Add("Lý do hủy không được vượt quá 1024 ký tự");

        // A null or empty Note passes. Only text longer than 2048 characters fails.
        if (!string.IsNullOrEmpty(Note) && Note.Length > 2048)
            errors.Add("Ghi chú không được vượt quá 2048 ký tự");

        // Every failing rule adds a message, so callers get all errors at once rather than only
        // the first.
        return errors;
    }
}
