/*
 * Carries one article row for listing: its topic link, title and slug, page type and status each
 * beside a separate string form, a status reason, score and count figures, the drafter's name, and
 * author and checker ids.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.ContentStore;

public class ContentArticleItem
{
    public int Id { get; set; }
    public int TopicId { get; set; }
    public string? TopicCode { get; set; }
    public string? Title { get; set; }
    public string? Slug { get; set; }
    public string? CategoryL2 { get; set; }
    /// <summary>
    /// The enum and its string form are set on their own; nothing here keeps them in step.
    /// </summary>
    public ContentPageType PageType { get; set; }
    public string? PageTypeStr { get; set; }
    public ContentArticleStatus Status { get; set; }
    public string? StatusStr { get; set; }
    public string? StatusReason { get; set; }
    public int SelfScoreTotal { get; set; }
    public int WordCount { get; set; }
    public int CurrentVersionNo { get; set; }
    public int ImageCount { get; set; }
    public string? DraftedBy { get; set; }
    public int? AuthorId { get; set; }
    public int? CheckerId { get; set; }
    public DateTimeOffset? CreatedTime { get; set; }
    public DateTimeOffset? UpdatedTime { get; set; }
}
