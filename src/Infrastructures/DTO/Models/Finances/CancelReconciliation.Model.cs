using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

/// <summary>
/// Model hủy đối soát công nợ
/// </summary>
public class CancelReconciliationModel
{
    /// <summary>
    /// ID đối soát
    /// </summary>
    [Required(ErrorMessage = "ID đối soát không được để trống")]
    [Range(1, int.MaxValue, ErrorMessage = "ID đối soát không hợp lệ")]
    public int ReconciliationId { get; set; }

    /// <summary>
    /// Lý do hủy
    /// </summary>
    [Required(ErrorMessage = "Lý do hủy không được để trống")]
    [MaxLength(1024, ErrorMessage = "Lý do hủy không được vượt quá 1024 ký tự")]
    public string CancelReason { get; set; } = string.Empty;

    /// <summary>
    /// Ghi chú hủy
    /// </summary>
    [MaxLength(2048, ErrorMessage = "Ghi chú không được vượt quá 2048 ký tự")]
    public string Note { get; set; } = string.Empty;

    /// <summary>
    /// Người hủy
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
    /// Gửi thông báo
    /// </summary>
    public bool SendNotification { get; set; }

    /// <summary>
    /// Tạo OrderTrack
    /// </summary>
    public bool CreateOrderTrack { get; set; } = true;

    /// <summary>
    /// Validate request
    /// </summary>
    public List<string> Validate()
    {
        // Collects every failure instead of stopping at the first one, so the caller can show all
        // messages together. An empty list means the request passed.
        List<string> list = [];

        if (this.ReconciliationId <= 0)
        {
            list.Add("ID đối soát không hợp lệ");
        }

        // A whitespace-only reason counts as empty. The length check runs only when a reason is
        // present, so a bad reason adds at most one message.
        if (string.IsNullOrWhiteSpace(this.CancelReason))
        {
            list.Add("Lý do hủy không được để trống");
        }
        else if (this.CancelReason.Length > 1024)
        {
            list.Add("Lý do hủy không được vượt quá 1024 ký tự");
        }

        // Note is optional, so a null or empty note skips the length check.
        if (!string.IsNullOrEmpty(this.Note) && this.Note.Length > 2048)
        {
            list.Add("Ghi chú không được vượt quá 2048 ký tự");
        }

        return list;
    }
}
