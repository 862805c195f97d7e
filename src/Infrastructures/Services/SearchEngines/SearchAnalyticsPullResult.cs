namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines;

/// <summary>
/// Kết quả một lần kéo dữ liệu Search Console.
/// </summary>
public sealed class SearchAnalyticsPullResult
{
    public DateOnly StartDate { get; set; }
    public DateOnly EndDate { get; set; }

    /// <summary>Số lần gọi API (để chẩn đoán).</summary>
    public int ApiCalls { get; set; }

    /// <summary>Số hàng SC trả về — CHƯA lọc.</summary>
    public int RowsReturned { get; set; }

    /// <summary>Hàng bị loại khi lọc.</summary>
    public int RowsFilteredOut { get; set; }

    /// <summary>Hàng đưa vào <c>SearchAnalyticsRow</c>.</summary>
    public int RowsInserted { get; set; }

    /// <summary>Hàng đã tồn tại, tức chạy lại ngày cũ.</summary>
    public int RowsUpdated { get; set; }

    /// <summary>
    /// <c>true</c> khi lần kéo bị chặn bởi công tắc trong <c>SearchSettings</c>
    /// nên không thực hiện.
    /// </summary>
    public bool WasBlocked { get; set; }

    /// <summary>
    /// This property is not initialised and can be null when nothing sets it.
    /// </summary>
    public string Message { get; set; }

    /// <summary>
    /// <c>true</c> khi có lỗi nghiêm trọng (token/OAuth hỏng).
    /// </summary>
    public bool HasError { get; set; }

    /// <summary>
    /// HTTP 429 từ Search Console — đã hết hạn mức.
    /// </summary>
    public bool QuotaExceeded { get; set; }

    /// <summary>
    /// <c>true</c> khi lần kéo dừng trước khi xử lý hết phần việc.
    /// </summary>
    public bool Truncated { get; set; }

    /// <summary>
    /// Số site-day đã xử lý trong lần kéo.
    /// </summary>
    public int SiteDays { get; set; }
}
