
namespace Lada.Framework.Data.Domains.Analytics;

/// <summary>Một lượt nạp dữ liệu phân tích: chủ đề, thời gian, trạng thái và số dòng.</summary>
public class AnalyticsLoadRun
{
    public int Id { get; set; }
    public string Topic { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    public string Status { get; set; }
    public int? RowsLoaded { get; set; }
    public int? RowsRemoved { get; set; }
    public string? Message { get; set; }
}
