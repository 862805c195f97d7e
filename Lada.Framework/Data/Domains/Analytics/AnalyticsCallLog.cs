
namespace Lada.Framework.Data.Domains.Analytics;

/// <summary>Một lần gọi công cụ phân tích qua MCP: ai gọi, công cụ, tham số, kết quả, thời gian.</summary>
public class AnalyticsCallLog
{
    public long Id { get; set; }
    public int? UserId { get; set; }
    public string Client { get; set; }
    public string Tool { get; set; }
    public string? ParamsJson { get; set; }
    public bool Success { get; set; }
    public string? ErrorCode { get; set; }
    public int? RowCount { get; set; }
    public int ElapsedMs { get; set; }
    public string RequestId { get; set; }
    public DateTimeOffset CreatedTime { get; set; }
}
