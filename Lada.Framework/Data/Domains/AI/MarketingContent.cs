using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.AI;

/// <summary>Một nội dung marketing do AI soạn (bài blog, bài mạng xã hội) chờ người duyệt.</summary>
public class MarketingContent : BaseEntityWithKey<Guid>
{
    public string? Title { get; set; }
    public string? Content { get; set; }
    public string? MetaDescription { get; set; }
    public string? ContentType { get; set; }
    public string? Brief { get; set; }
    public string? ImageUrl { get; set; }
    public string? PublishPlatform { get; set; }
    public MarketingContentStatus Status { get; set; }
    public Guid? AiCallLogId { get; set; }
    public int? ReviewedByUserId { get; set; }
    public DateTimeOffset? ReviewedAt { get; set; }
    public string? ReviewNote { get; set; }
    public DateTimeOffset? PublishedAt { get; set; }
}
