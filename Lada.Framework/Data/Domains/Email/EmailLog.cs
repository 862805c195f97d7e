/*
 * Logs one email send attempt, keyed by a Guid: the account and provider used, the recipient,
 * subject, purpose, outcome and timing.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Email;

/// <summary>One send attempt and its outcome.</summary>
public class EmailLog : BaseEntityWithKey<Guid>
{
    public int? EmailAccountId { get; set; }
    public string ProviderUsed { get; set; } = string.Empty;
    public string ToEmail { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public EmailPurpose Purpose { get; set; }
    public EmailSendStatus Status { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// DurationMs is in milliseconds, and SentAt is nullable, so an attempt can be logged without a
    /// send time.
    /// </summary>
    public long DurationMs { get; set; }
    public DateTimeOffset? SentAt { get; set; }
}
