/*
 * Describes one planned content topic: its code, week number, two category levels, title, page
 * type and status with their string forms, when it was drafted, the linked article, sort order and
 * notes.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.ContentStore;

public class ContentTopicItem
{
    public int Id { get; set; }
    public string? TopicCode { get; set; }
    public int WeekNo { get; set; }
    public string? CategoryL1 { get; set; }
    public string? CategoryL2 { get; set; }
    public string? Title { get; set; }
    public ContentPageType PageType { get; set; }
    public string? PageTypeStr { get; set; }
    public ContentTopicStatus Status { get; set; }
    public string? StatusStr { get; set; }
    public DateTime? DraftedAt { get; set; }
    /// <summary>
    /// ArticleId, ArticleSlug and ArticleStatus are all nullable, so a topic row can carry no
    /// article link at all.
    /// </summary>
    public int? ArticleId { get; set; }
    public string? ArticleSlug { get; set; }
    public ContentArticleStatus? ArticleStatus { get; set; }
    public int SortOrder { get; set; }
    public string? Notes { get; set; }
    public DateTimeOffset? CreatedTime { get; set; }
    public DateTimeOffset? UpdatedTime { get; set; }
}
