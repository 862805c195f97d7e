using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.ContentStore;

/// <summary>Một đề bài trong kế hoạch nội dung theo tuần; ArticleId trỏ tới bài đã soạn cho đề.</summary>
public class ContentTopic : BaseEntityWithKey<int>
{
    public string TopicCode { get; set; }
    public int WeekNo { get; set; }
    public string? CategoryL1 { get; set; }
    public string? CategoryL2 { get; set; }
    public string Title { get; set; }
    public ContentPageType PageType { get; set; }
    public ContentTopicStatus Status { get; set; }
    public DateTime? DraftedAt { get; set; }
    public int? ArticleId { get; set; }
    public ContentArticle? Article { get; set; }
    public int SortOrder { get; set; }
    public string? Notes { get; set; }
}
