/*
 * Holds one content-store article: its text, SEO fields and brief, kept largely as JSON strings,
 * the review state, the named author and checker, and where it landed on the CMS once published.
 * Images and Versions hang off it through their ArticleId, and Topic leads back to the plan entry
 * it was written for.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.ContentStore;

/// <summary>Một bài viết của kho nội dung: bản hiện hành, trạng thái duyệt và chỗ đã đăng lên CMS. Các trường *Json giữ nguyên khối JSON của payload.</summary>
public class ContentArticle : BaseEntityWithKey<int>
{
    /// <summary>
    /// Foreign key to a ContentTopic of the weekly plan, not to a CMS Topic; TopicCode keeps that
    /// topic's code on the row as a plain string as well.
    /// </summary>
    public int TopicId { get; set; }
    public ContentTopic? Topic { get; set; }
    public string TopicCode { get; set; }
    public string Slug { get; set; }
    public string Title { get; set; }
    public string? AltTitlesJson { get; set; }
    public string? CategoryL2 { get; set; }
    public ContentPageType PageType { get; set; }
    public string? MetaDescription { get; set; }
    public ContentSearchIntent SearchIntent { get; set; }
    public string? PrimaryKeyword { get; set; }
    public string? SecondaryKeywordsJson { get; set; }
    public string? Cta { get; set; }
    public string? BriefJson { get; set; }
    public string? BodyFormat { get; set; }
    public string? BodyMarkdown { get; set; }
    public string? BodyHtml { get; set; }
    public string? FaqJson { get; set; }
    public string? FooterJson { get; set; }
    public string? SelfScoreJson { get; set; }
    public int SelfScoreTotal { get; set; }
    public ContentArticleStatus Status { get; set; }
    public string? StatusReason { get; set; }
    public int WordCount { get; set; }
    public int CurrentVersionNo { get; set; }
    public string? DraftedBy { get; set; }
    /// <summary>
    /// A plain DateTime with no offset, unlike ApprovedAt, PublishedAt and UpdatedContentAt, which
    /// are DateTimeOffset.
    /// </summary>
    public DateTime? DraftedAt { get; set; }
    public int? AuthorId { get; set; }
    public ContentAuthor? Author { get; set; }
    /// <summary>
    /// The names are stored beside the ContentAuthor links, so a row can show them when Author or
    /// Checker is not loaded.
    /// </summary>
    public string? AuthorName { get; set; }
    public int? CheckerId { get; set; }
    public ContentAuthor? Checker { get; set; }
    public string? CheckerName { get; set; }
    public bool PublishWithoutImages { get; set; }
    public string? PublishWithoutImagesReason { get; set; }
    public string? OverrideNote { get; set; }
    public DateTimeOffset? ApprovedAt { get; set; }
    public int? ApprovedBy { get; set; }
    public string? ApprovedByUserName { get; set; }
    /// <summary>
    /// CMS side of a publish: target category, post id and public address, all nullable while the
    /// article is not on the CMS.
    /// </summary>
    public int? CmsCategoryId { get; set; }
    public int? PostId { get; set; }
    public string? PublishedUrl { get; set; }
    public DateTimeOffset? PublishedAt { get; set; }
    public DateTimeOffset? UpdatedContentAt { get; set; }
    public int? RunLogId { get; set; }
    public bool IsActive { get; set; }
    public ICollection<ContentImage> Images { get; set; } = new List<ContentImage>();
    public ICollection<ContentArticleVersion> Versions { get; set; } = new List<ContentArticleVersion>();
}
