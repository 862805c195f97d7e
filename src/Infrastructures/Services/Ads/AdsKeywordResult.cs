using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads;

/// <summary>
/// Kết quả đồng bộ từ khoá — trạng thái sau khi gọi API, không phải kế hoạch.
/// </summary>
public class AdsKeywordSyncResult : BaseResult
{
    /// <summary>Số từ khoá đã tạo mới.</summary>
    public int CreatedCount { get; set; }

    /// <summary>Số từ khoá đã đổi giá thầu.</summary>
    public int UpdatedCount { get; set; }

    /// <summary>Số từ khoá đã xoá.</summary>
    public int RemovedCount { get; set; }

    /// <summary>Số từ khoá bị bỏ qua.</summary>
    public int SkippedCount { get; set; }

    /// <summary>Tổng số từ khoá đã gửi đi.</summary>
    public int TotalCount { get; set; }
}

/// <summary>
/// Kết quả xem trước hoặc áp dụng kế hoạch từ khoá.
/// </summary>
public class AdsKeywordApplyResult : BaseResult
{
    /// <summary>
    /// <see langword="true"/> khi chỉ xem trước, chưa gửi gì lên nền tảng.
    /// </summary>
    public bool IsPreview { get; set; }

    /// <summary><see langword="true"/> khi kế hoạch có thay đổi.</summary>
    public bool HasChanges { get; set; }

    /// <summary><see langword="true"/> khi nền tảng đã nhận thay đổi.</summary>
    public bool PlatformAccepted { get; set; }

    /// <summary>Mã lỗi nền tảng trả về, nếu có.</summary>
    public string? PlatformErrorCode { get; set; }

    /// <summary>Dòng tóm tắt hiển thị.</summary>
    public string Summary { get; set; } = string.Empty;

    /// <summary>Mô tả từng thao tác có thể xảy ra. Chỉ để hiển thị.</summary>
    public List<string> Operations { get; set; } = new();

    /// <summary>Lỗi kiểm tra bảng tính.</summary>
    public List<string> ValidationErrors { get; set; } = new();

    /// <summary>Nhãn hiển thị của phạm vi.</summary>
    public string ScopeStr { get; set; } = string.Empty;

    /// <summary>Danh sách từ khoá.</summary>
    public List<AdsKeywordItem> Items { get; set; } = new();

    /// <summary>Số từ khoá phủ định bị xoá.</summary>
    public int NegativeRemoveCount { get; set; }
}
