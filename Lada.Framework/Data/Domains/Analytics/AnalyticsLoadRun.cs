namespace Lada.Framework.Data.Domains.Analytics;

/// <summary>Một lượt nạp dữ liệu phân tích (analytics.LoadRun): chủ đề, thời gian, trạng thái, số dòng và ngày dữ liệu bắt đầu được phủ.</summary>
public class AnalyticsLoadRun
{
    public long Id { get; set; }
    public string Topic { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    public string Status { get; set; }
    public int? RowCount { get; set; }
    public string? Message { get; set; }
    /// <summary>The first day the run (re)loaded; null when it did not say.</summary>
    public DateOnly? CoverFrom { get; set; }
}
