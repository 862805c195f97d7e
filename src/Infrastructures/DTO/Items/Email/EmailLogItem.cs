/*
 * Holds one email log entry keyed by a Guid, plus a summary of success and failure counts with a
 * derived success rate.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Email;

public class EmailLogItem : BaseItem<Guid>
{
    public int? EmailAccountId { get; set; }
    public string EmailAccountName { get; set; }
    public string ProviderUsed { get; set; } = string.Empty;
    public string ToEmail { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    /// <summary>
    /// Purpose and Status are plain ints with separate display strings that callers fill in.
    /// </summary>
    public int Purpose { get; set; }
    public string PurposeDisplay { get; set; } = string.Empty;
    public int Status { get; set; }
    public string StatusDisplay { get; set; } = string.Empty;
    public string ErrorMessage { get; set; }
    public long DurationMs { get; set; }
    public DateTimeOffset? SentAt { get; set; }
    /// <summary>
    /// Empty when SentAt is null; otherwise the time includes seconds.
    /// </summary>
    public string SentAtDisplay => SentAt.HasValue ? SentAt.Value.ToString("dd/MM/yyyy HH:mm:ss") : "";
}

public class EmailLogSummaryItem
{
    public int Total { get; set; }
    public int SuccessCount { get; set; }
    public int FailedCount { get; set; }
    /// <summary>
    /// A percentage rounded to one decimal, e.g. 7 of 9 gives 77.8; a zero Total gives 0 instead of
    /// dividing by zero.
    /// </summary>
    public double SuccessRate => Total > 0 ? Math.Round(SuccessCount * 100.0 / Total, 1) : 0;
}
