/*
 * Carries one piece of marketing content with its status and review fields.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.AI;

public class MarketingContentItem
{
    public Guid Id { get; set; }
    public string? Title { get; set; }
    public string? Content { get; set; }
    public string? MetaDescription { get; set; }
    public string? ContentType { get; set; }
    public string? Brief { get; set; }
    public string? PublishPlatform { get; set; }
    public MarketingContentStatus Status { get; set; }
    /// <summary>
    /// StatusStr is a separate string beside Status; nothing here keeps the two in step.
    /// </summary>
    public string? StatusStr { get; set; }
    public Guid? AiCallLogId { get; set; }
    /// <summary>
    /// All the review fields are nullable, as are the brief, the platform and the AI call log link.
    /// </summary>
    public int? ReviewedByUserId { get; set; }
    public DateTimeOffset? ReviewedAt { get; set; }
    public string? ReviewNote { get; set; }
    public DateTimeOffset CreatedTime { get; set; }
    public DateTimeOffset? UpdatedTime { get; set; }
}
