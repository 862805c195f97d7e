/*
 * Defines the shapes that internal news posts travel in. These are operation results, admin list
 * and detail views, reader feed and detail views, audience and option lists for targeting, and
 * read and acknowledgement statistics. Each detail type extends a list or feed type, so it carries
 * every summary field plus blocks, files and audiences. The result factories all set Result to
 * Invalid for failures, so callers must read IsNotFound and IsForbidden to tell the failure kinds
 * apart.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.InternalNews;

public class InternalNewsResult : BaseResult
{
    public int Id { get; set; }
    public bool IsNotFound { get; set; }
    public bool IsForbidden { get; set; }
    /// <summary>
    /// None of the factories below sets DraftVersion, DraftChanged or NotifiedCount, so they stay
    /// null, false and 0 unless the result is built directly.
    /// </summary>
    public string? DraftVersion { get; set; }
    public bool DraftChanged { get; set; }
    public int NotifiedCount { get; set; }
    /// <summary>
    /// The success factory sets Result.Success and the post id. The message defaults to empty.
    /// </summary>
    public static InternalNewsResult Ok(int id, string message = "") => new() { Result = Result.Success, Id = id, Message = message };
    public static InternalNewsResult Invalid(string message) => new() { Result = Result.Invalid, Message = message };
    /// <summary>
    /// NotFound and Forbidden both set Result.Invalid, just like Invalid, so the flags are their
    /// only difference. For example, NotFound() gives Result.Invalid, IsNotFound true and its
    /// default Vietnamese message.
    /// </summary>
    public static InternalNewsResult NotFound(string message = "Không tìm thấy bài.") => new() { Result = Result.Invalid, IsNotFound = true, Message = message };
    /// <summary>
    /// Has no default message, so every caller must pass one.
    /// </summary>
    public static InternalNewsResult Forbidden(string message) => new() { Result = Result.Invalid, IsForbidden = true, Message = message };
}

public class InternalNewsNavItem
{
    public bool CanManage { get; set; }
    public bool CanPublishAll { get; set; }
    public bool CanViewStats { get; set; }
    /// <summary>
    /// Starts empty, so a viewer with no listed agencies gets an empty list rather than null.
    /// </summary>
    public List<int> ManageableAgencyIds { get; set; } = new();
}

public class InternalNewsAudienceItem
{
    public InternalNewsAudienceKind Kind { get; set; }
    public string KindName { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so an audience entry can name a kind without a specific target. IncludeChildren
    /// and IsFranchiseOnly further qualify the entry.
    /// </summary>
    public int? TargetId { get; set; }
    public string? TargetName { get; set; }
    public bool IncludeChildren { get; set; }
    public bool IsFranchiseOnly { get; set; }
}

/// <summary>
/// Result for an operation on a post's file. There is no success factory, and none for IsForbidden,
/// so those results are built directly. NotFound again uses Result.Invalid plus a flag.
/// </summary>
public class InternalNewsFileResult : BaseResult
{
    public int Id { get; set; }
    public string Url { get; set; } = string.Empty;
    public InternalNewsFileItem? File { get; set; }
    public bool IsNotFound { get; set; }
    public bool IsForbidden { get; set; }
    public static InternalNewsFileResult Invalid(string message) => new() { Result = Result.Invalid, Message = message };
    public static InternalNewsFileResult NotFound(string message = "Không tìm thấy bài hoặc tệp.") => new() { Result = Result.Invalid, IsNotFound = true, Message = message };
}

/// <summary>
/// One row in the admin list of posts. Each enum is paired with its display name.
/// </summary>
public class InternalNewsAdminListItem
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public InternalNewsKind Kind { get; set; }
    public string KindName { get; set; } = string.Empty;
    public InternalNewsStatus Status { get; set; }
    public string StatusName { get; set; } = string.Empty;
    public string? AudienceSummary { get; set; }
    public InternalNewsAudienceScope AudienceScope { get; set; }
    public string AudienceScopeName { get; set; } = string.Empty;
    public bool IsPinned { get; set; }
    public bool IsImportant { get; set; }
    public DateTimeOffset? PublishAt { get; set; }
    public DateTimeOffset? PublishedAt { get; set; }
    public DateTimeOffset? RepublishedAt { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public int AuthorId { get; set; }
    public string AuthorName { get; set; } = string.Empty;
    public int ReadCount { get; set; }
    public bool ScheduleCancelledBySystem { get; set; }
    public DateTimeOffset? CreatedTime { get; set; }
    public DateTimeOffset? UpdatedTime { get; set; }
}

/// <summary>
/// Extends the list row, so the admin detail carries every list field plus content, timing, flags,
/// audiences, blocks and files.
/// </summary>
public class InternalNewsAdminDetailItem : InternalNewsAdminListItem
{
    public string? Summary { get; set; }
    public string? CoverImageUrl { get; set; }
    public DateTimeOffset? PinnedUntil { get; set; }
    public DateTimeOffset? EffectiveFrom { get; set; }
    public DateTimeOffset? EffectiveTo { get; set; }
    public bool RequireAcknowledgement { get; set; }
    public bool NotifyOnPublish { get; set; }
    public bool HasUnpublishedChanges { get; set; }
    /// <summary>
    /// Non-null and defaults to empty, unlike the nullable DraftVersion on InternalNewsResult.
    /// </summary>
    public string DraftVersion { get; set; } = string.Empty;
    public List<InternalNewsAudienceItem> Audiences { get; set; } = new();
    /// <summary>
    /// Uses ProductBlockModel from the Cms models, while the reader detail uses
    /// InternalNewsBlockItem, so the two views do not share a block type.
    /// </summary>
    public List<ProductBlockModel> Blocks { get; set; } = new();
    public List<InternalNewsFileItem> Files { get; set; } = new();
}

public class InternalNewsBlockItem
{
    public ProductBlockType BlockType { get; set; }
    public string? Title { get; set; }
    /// <summary>
    /// The content is kept as one string whatever the BlockType, and it defaults to empty.
    /// </summary>
    public string Payload { get; set; } = string.Empty;
    public int SortOrder { get; set; }
}

public class InternalNewsFeedItem
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Summary { get; set; }
    public string? CoverImageUrl { get; set; }
    public InternalNewsKind Kind { get; set; }
    public string KindName { get; set; } = string.Empty;
    public InternalNewsStatus Status { get; set; }
    public string AuthorName { get; set; } = string.Empty;
    public bool IsImportant { get; set; }
    public bool IsPinned { get; set; }
    public DateTimeOffset? PublishedAt { get; set; }
    public DateTimeOffset? RepublishedAt { get; set; }
    /// <summary>The date readers see: a republish stands in for the first publish.</summary>
    public DateTimeOffset? PostedAt => RepublishedAt ?? PublishedAt;
    public DateTimeOffset? EffectiveFrom { get; set; }
    public DateTimeOffset? EffectiveTo { get; set; }
    public bool RequireAcknowledgement { get; set; }
    public bool IsRead { get; set; }
    public bool IsAcknowledged { get; set; }
}

/// <summary>
/// The reader detail adds the acknowledgement time, blocks and files to every feed field.
/// </summary>
public class InternalNewsDetailItem : InternalNewsFeedItem
{
    public DateTimeOffset? AcknowledgedAt { get; set; }
    public List<InternalNewsBlockItem> Blocks { get; set; } = new();
    public List<InternalNewsFileItem> Files { get; set; } = new();
}

public class InternalNewsCountItem
{
    public int Count { get; set; }
}

public class InternalNewsOptionItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// Each option type extends InternalNewsOptionItem, so every option carries Id and Name. The
/// agency, agency type and user options each add their own IsFranchise flag.
/// </summary>
public class InternalNewsAgencyOptionItem : InternalNewsOptionItem
{
    public int ParentId { get; set; }
    public int AgencyType { get; set; }
    public string AgencyTypeName { get; set; } = string.Empty;
    public bool CanIncludeChildren { get; set; }
    public bool IsFranchise { get; set; }
}

public class InternalNewsAgencyTypeOptionItem : InternalNewsOptionItem
{
    public bool IsFranchise { get; set; }
}

public class InternalNewsUserOptionItem : InternalNewsOptionItem
{
    public string UserName { get; set; } = string.Empty;
    public int? AgencyId { get; set; }
    public string? AgencyName { get; set; }
    public bool IsFranchise { get; set; }
}

public class InternalNewsAudienceOptionsItem
{
    public bool CanPublishAll { get; set; }
    public bool CanChooseScope { get; set; }
    /// <summary>
    /// Nullable, so it can be left unset when no scope is imposed.
    /// </summary>
    public InternalNewsAudienceScope? ForcedScope { get; set; }
    public List<InternalNewsOptionItem> Permissions { get; set; } = new();
    public List<InternalNewsAgencyOptionItem> Agencies { get; set; } = new();
    public List<InternalNewsAgencyTypeOptionItem> AgencyTypes { get; set; } = new();
}

/// <summary>
/// Inherits the static factories, but they return InternalNewsResult rather than this type. A
/// recipient count result must therefore be built directly to set Count.
/// </summary>
public class InternalNewsRecipientCountResult : InternalNewsResult
{
    public int Count { get; set; }
}

/// <summary>
/// Read figures for one post. ComputedAt is non-null, unlike the publish dates, and Agencies breaks
/// the counts down per agency.
/// </summary>
public class InternalNewsStatsItem
{
    public int PostId { get; set; }
    public string Title { get; set; } = string.Empty;
    public InternalNewsStatus Status { get; set; }
    public string StatusName { get; set; } = string.Empty;
    public bool RequireAcknowledgement { get; set; }
    public string? AudienceSummary { get; set; }
    public DateTimeOffset? PublishedAt { get; set; }
    public DateTimeOffset? RepublishedAt { get; set; }
    public int TargetCount { get; set; }
    public int ReadCount { get; set; }
    public int AcknowledgedCount { get; set; }
    public int OutsideReadCount { get; set; }
    public DateTimeOffset ComputedAt { get; set; }
    public List<InternalNewsStatsAgencyItem> Agencies { get; set; } = new();
}

/// <summary>
/// UnreadCount is stored, not computed here from TargetCount and ReadCount. Whoever fills it must
/// keep it consistent; for example, 10 targets with 7 reads should give 3.
/// </summary>
public class InternalNewsStatsAgencyItem
{
    public int? AgencyId { get; set; }
    public string AgencyName { get; set; } = string.Empty;
    public int TargetCount { get; set; }
    public int ReadCount { get; set; }
    public int UnreadCount { get; set; }
    public int AcknowledgedCount { get; set; }
}

public class InternalNewsStatsPersonItem
{
    public int UserId { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public int? AgencyId { get; set; }
    public string AgencyName { get; set; } = string.Empty;
    public string? PermissionName { get; set; }
    /// <summary>
    /// Both times are nullable, so a person can be listed with neither set.
    /// </summary>
    public DateTimeOffset? FirstReadAt { get; set; }
    public DateTimeOffset? AcknowledgedAt { get; set; }
}
