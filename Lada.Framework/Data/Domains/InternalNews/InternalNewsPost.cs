using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.InternalNews;

/// <summary>
/// A post of the internal news board.
/// </summary>
public class InternalNewsPost : BaseEntityWithKey<int>
{
    public string? Title { get; set; }
    public InternalNewsKind Kind { get; set; }
    public string? Summary { get; set; }
    public string? CoverImageUrl { get; set; }
    public InternalNewsStatus Status { get; set; }
    public bool IsImportant { get; set; }
    public bool IsPinned { get; set; }
    public DateTimeOffset? PinnedUntil { get; set; }
    public DateTimeOffset? EffectiveFrom { get; set; }
    public DateTimeOffset? EffectiveTo { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public bool RequireAcknowledgement { get; set; }
    public InternalNewsAudienceScope AudienceScope { get; set; }
    /// <summary>Readable description of the audience, kept for lists.</summary>
    public string? AudienceSummary { get; set; }
    public bool NotifyOnPublish { get; set; }
    public int AuthorId { get; set; }
    /// <summary>Agency the author wrote for; null = head office.</summary>
    public int? AgencyId { get; set; }
    public DateTimeOffset? PublishAt { get; set; }
    public int? ScheduledBy { get; set; }
    public DateTimeOffset? PublishedAt { get; set; }
    public DateTimeOffset? RepublishedAt { get; set; }
    /// <summary>Blocks as last published (JSON); the draft lives in Blocks.</summary>
    public string? PublishedBlocksJson { get; set; }
    /// <summary>Content fingerprint of PublishedBlocksJson, written with it.</summary>
    public string? PublishedBlocksFingerprint { get; set; }
    public bool IsActive { get; set; }
    public virtual ICollection<InternalNewsBlock> Blocks { get; set; } = new List<InternalNewsBlock>();
    public virtual ICollection<InternalNewsAudience> Audiences { get; set; } = new List<InternalNewsAudience>();
    public virtual ICollection<InternalNewsFile> Files { get; set; } = new List<InternalNewsFile>();
}
