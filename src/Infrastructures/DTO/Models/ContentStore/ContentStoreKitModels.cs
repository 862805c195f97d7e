/*
 * Groups the content-store request and response shapes: image frames, reference images, authors,
 * access tokens, a branch's contact details, a rendered article and publish categories. They carry
 * data only. Frames, references and authors start active, and token scopes start as empty lists.
 * Token creation takes a user, a name, scopes and an optional lifetime in days, while the token
 * item reports its state through expiry, last-use and revocation fields.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;

public class ContentImageFrameModel
{
    public int Id { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    /// <summary>
    /// Width and height are optional; null leaves the frame without a default size.
    /// </summary>
    public int? DefaultWidthPx { get; set; }
    public int? DefaultHeightPx { get; set; }
    public string TemplateUrl { get; set; }
    public bool IsManual { get; set; }
    public bool IsActive { get; set; } = true;
    public int OrderNo { get; set; }
}

public class ContentImageReferenceModel
{
    public int Id { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public string AssetUrl { get; set; }
    public string Lane { get; set; }
    public bool IsActive { get; set; } = true;
    public int OrderNo { get; set; }
}

public class ContentAuthorModel
{
    public int Id { get; set; }
    public string FullName { get; set; }
    public string RoleTitle { get; set; }
    public string ProfileUrl { get; set; }
    public bool IsActive { get; set; } = true;
    public int? UserId { get; set; }
}

public class ContentAccessTokenCreateModel
{
    public int UserId { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can add scopes without a null check.
    /// </summary>
    public List<string> Scopes { get; set; } = new();
    /// <summary>Days until the token expires; null takes the default.</summary>
    public int? ExpiresInDays { get; set; }
}

public class ContentAccessTokenItem
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public string UserName { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// Only a Prefix of the token is carried; the item has no field for the full token value.
    /// </summary>
    public string Prefix { get; set; }
    public List<string> Scopes { get; set; } = new();
    public DateTimeOffset? ExpiresAt { get; set; }
    public DateTimeOffset? LastUsedAt { get; set; }
    /// <summary>
    /// Revocation is recorded by RevokedAt, RevokedBy and RevokeReason, separately from the
    /// IsActive flag.
    /// </summary>
    public DateTimeOffset? RevokedAt { get; set; }
    public int? RevokedBy { get; set; }
    public string RevokeReason { get; set; }
    public bool IsActive { get; set; }
    public DateTimeOffset CreatedTime { get; set; }
    public string CreatedByUserName { get; set; }
}

/// <summary>The branch a branch-news brief is about.</summary>
public class ContentBranchModel
{
    public string Name { get; set; }
    public string Address { get; set; }
    public string Phone { get; set; }
    public string OpeningHours { get; set; }
}

public class ContentArticleRenderModel
{
    public int ArticleId { get; set; }
    public string TopicCode { get; set; }
    public string Slug { get; set; }
    public string Title { get; set; }
    public string Format { get; set; }
    public string Content { get; set; }
    public int H2Count { get; set; }
    public int FaqCount { get; set; }
}

public class ContentPublishCategoryItem
{
    public int Id { get; set; }
    public string Name { get; set; }
    public bool IsDefault { get; set; }
    public string ContentCategoryCode { get; set; }
}
