/*
 * Records one batch drafting run: its date and time span, average score, and the run's totals,
 * topic codes and scores kept as JSON text.
 */
using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.ContentStore;

/// <summary>Nhật ký một lượt soạn bài hàng loạt.</summary>
public class ContentRunLog : BaseEntityWithKey<int>
{
    /// <summary>
    /// RunDate is a plain DateTime, while StartedAt and FinishedAt carry an offset.
    /// </summary>
    public DateTime RunDate { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    public decimal? AvgScore { get; set; }
    public string? PlaceholdersTotalJson { get; set; }
    public string? ImagesTotalJson { get; set; }
    public string? TopicCodesJson { get; set; }
    public string? ScoresJson { get; set; }
    public string? Notes { get; set; }
    public string? TriggeredBy { get; set; }
}
