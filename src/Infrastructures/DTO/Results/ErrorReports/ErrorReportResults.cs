using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.ErrorReports;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.ErrorReports;

/// <summary>
/// Kết quả tạo báo lỗi (chỉ có ID)
/// </summary>
public class ErrorReportResult : BaseResultWithKey<int>
{
    /// <summary>
    /// Báo lỗi đã tạo (optional - nếu cần trả về thông tin lỗi)
    /// </summary>
    public ErrorReportItem? ErrorReport { get; set; }
}

/// <summary>
/// Kết quả lấy danh sách báo lỗi
/// </summary>
public class ErrorReportListResult : BaseResult
{
    /// <summary>
    /// Danh sách báo lỗi
    /// </summary>
    public List<ErrorReportItem> ErrorReports { get; set; } = [];

    /// <summary>
    /// Tổng số bản ghi
    /// </summary>
    public int TotalCount { get; set; }

    /// <summary>
    /// Trang hiện tại
    /// </summary>
    public int CurrentPage { get; set; }

    /// <summary>
    /// Kích thước trang
    /// </summary>
    public int PageSize { get; set; }

    /// <summary>
    /// Tổng số trang
    /// </summary>
    public int TotalPages => PageSize > 0 ? (int)Math.Ceiling((double)TotalCount / PageSize) : 0;
}

/// <summary>
/// Kết quả lấy chi tiết báo lỗi (bao gồm replies)
/// </summary>
public class ErrorReportDetailResult : BaseResult
{
    /// <summary>
    /// Báo lỗi kèm theo danh sách replies
    /// </summary>
    public ErrorReportItem? ErrorReport { get; set; }
}

/// <summary>
/// Kết quả cập nhật trạng thái báo lỗi
/// </summary>
public class ErrorReportUpdateResult : BaseResult
{
    /// <summary>
    /// ID của báo lỗi
    /// </summary>
    public int ErrorReportId { get; set; }

    /// <summary>
    /// Báo lỗi sau khi cập nhật (optional)
    /// </summary>
    public ErrorReportItem? ErrorReport { get; set; }
}
