using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Cms;

/// <summary>
/// A fixed page of the public site (about, policies ...), drafted in blocks and published as a snapshot.
/// </summary>
public class Topic : BaseEntityWithKey<int>
{
    /// <summary>Fixed name the site asks the topic by (e.g. "about-us").</summary>
    public string? SystemName { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? Password { get; set; }
    public string? TOC { get; set; }
    public PostStatus Status { get; set; }
    public PostVisibility Visibility { get; set; }
    public bool IncludeInFooterColumn1 { get; set; }
    public bool IncludeInFooterColumn2 { get; set; }
    public bool IncludeInFooterColumn3 { get; set; }
    public bool IncludeInFooterBottom { get; set; }
    public int SortOrder { get; set; }
    public int? UrlRecordId { get; set; }
    /// <summary>Blocks as last published (JSON); the draft lives in TopicBlocks.</summary>
    public string? PublishedBlocksJson { get; set; }
    public DateTimeOffset? PublishedAt { get; set; }
    /// <summary>User id of who published the snapshot.</summary>
    public int? PublishedBy { get; set; }
    public string? PublishedByUserName { get; set; }
    public virtual UrlRecord? UrlRecord { get; set; }
    public virtual ICollection<TopicBlock> TopicBlocks { get; set; } = new List<TopicBlock>();
}
