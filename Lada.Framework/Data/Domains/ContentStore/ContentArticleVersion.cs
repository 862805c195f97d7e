using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.ContentStore;

/// <summary>Một phiên bản đã lưu của bài (bản chụp nội dung khi bài đổi).</summary>
public class ContentArticleVersion : BaseEntityWithKey<int>
{
    public int ArticleId { get; set; }
    public ContentArticle? Article { get; set; }
    public int VersionNo { get; set; }
    public string? Title { get; set; }
    public string? MetaDescription { get; set; }
    public string? BodyMarkdown { get; set; }
    public string? BriefJson { get; set; }
    public string? FaqJson { get; set; }
    public string? FooterJson { get; set; }
    public string? SelfScoreJson { get; set; }
    public string? ChangedBy { get; set; }
    public string? ChangeNote { get; set; }
}
