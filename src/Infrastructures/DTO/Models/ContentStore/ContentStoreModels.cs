/*
 * Defines plain data shapes for the content store: an article as submitted, with its brief, FAQ,
 * footer, self-score and image plans; the detail view read back from storage; and the request and
 * result shapes for access tokens, versioned updates, status changes, approval, publishing and
 * resync, slug checks, author lists, run logs and batch import. The classes have no behaviour
 * beyond default values, one factory method and one computed count. The brief, footer, FAQ and
 * self-score models are shared by the create, patch and detail shapes, so one JSON fragment fits
 * all of them.
 */
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Items.ContentStore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;

/// <summary>
/// String and list members start as empty values, so readers need no null checks for them. Brief,
/// Footer, SelfScore and Cta have no initializer and start as null.
/// </summary>
public class ContentArticleModel
{
    public string TopicCode { get; set; } = string.Empty;

    public string Slug { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public List<string> AltTitles { get; set; } = new();

    public string MetaDescription { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so a payload that leaves the intent out can be told apart from one that sets the
    /// enum's default value.
    /// </summary>
    public ContentSearchIntent? SearchIntent { get; set; }

    public string PrimaryKeyword { get; set; } = string.Empty;

    public List<string> SecondaryKeywords { get; set; } = new();

    public ContentArticleBriefModel Brief { get; set; }

    public string BodyMarkdown { get; set; } = string.Empty;

    public List<ContentFaqModel> Faq { get; set; } = new();

    public string Cta { get; set; }

    public ContentArticleFooterModel Footer { get; set; }

    public ContentSelfScoreModel SelfScore { get; set; }

    public List<ContentImageModel> Images { get; set; } = new();

    public int? RunLogId { get; set; }

    public string DraftedBy { get; set; } = string.Empty;
}

/// <summary>
/// Holds the created token item together with a separate PlainToken string; neither has a default
/// value.
/// </summary>
public class ContentAccessTokenCreateResultModel
{
    public ContentAccessTokenItem Token { get; set; }

    public string PlainToken { get; set; }
}

public class ContentAccessTokenRevokeModel
{
    public string Reason { get; set; }
}

/// <summary>
/// Outcome of a token check. On success the id, name and Scopes fields are filled. On failure only
/// FailureReason is meaningful.
/// </summary>
public class ContentAccessTokenValidation
{
    public bool Success { get; set; }

    public string FailureReason { get; set; }

    public int TokenId { get; set; }

    public string TokenName { get; set; }

    public int UserId { get; set; }

    public string UserName { get; set; }

    public List<string> Scopes { get; set; } = new();

    /// <summary>
    /// Builds a failed result in which TokenId and UserId stay 0, the names stay null and Scopes
    /// stays an empty list, so callers should test Success before reading any of them.
    /// </summary>
    public static ContentAccessTokenValidation Fail(string reason)
    {
        return new ContentAccessTokenValidation
        {
            Success = false,
            FailureReason = reason
        };
    }
}

public class ContentArticleBriefModel
{
    public string Audience { get; set; }

    public string PillarLink { get; set; }

    public List<string> LateralLinks { get; set; } = new();

    public List<string> DataNeeded { get; set; } = new();

    public string EditorialNotes { get; set; }

    public ContentBranchModel Branch { get; set; }

    /// <summary>
    /// Has three states: true, false, or null when the payload does not say.
    /// </summary>
    public bool? SubjectConsent { get; set; }

    /// <summary>
    /// Newtonsoft's JsonExtensionData gathers every JSON property of the brief that matches no
    /// member here into Extra when reading, and writes those properties back out when serializing,
    /// so unknown brief fields survive a round trip. Extra has no initializer and starts as null.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JToken> Extra { get; set; }
}

public class ContentFaqModel
{
    public string Q { get; set; }

    public string A { get; set; }
}

public class ContentArticleFooterModel
{
    public string AuthorPlaceholder { get; set; }

    public string CheckerPlaceholder { get; set; }

    /// <summary>
    /// Unlike the other lists in this footer, Notes has no initializer and may be null.
    /// </summary>
    public List<string> Notes { get; set; }

    public List<string> InternalLinks { get; set; } = new();

    public List<string> SchemaSuggestion { get; set; } = new();
}

/// <summary>
/// One planned image. Role, Decision and Tool are nullable enums, so an unset value differs from
/// each enum's default, and WidthPx and HeightPx may be absent.
/// </summary>
public class ContentImageModel
{
    public int OrderNo { get; set; }

    public ContentImageRole? Role { get; set; }

    public string H2Key { get; set; }

    public ContentImageDecision? Decision { get; set; }

    public string NoneReason { get; set; }

    public string FrameCode { get; set; }

    public string Lane { get; set; }

    public ContentImageTool? Tool { get; set; }

    public int? WidthPx { get; set; }

    public int? HeightPx { get; set; }

    /// <summary>
    /// Has no initializer, so it is null when the payload gives no text zones.
    /// </summary>
    public List<ContentTextOnImageModel> TextOnImage { get; set; }

    public string BriefVi { get; set; }

    public string CaptionAlt { get; set; }

    public string PromptEn { get; set; }

    public string StyleBaseVersion { get; set; }

    public string DoNotExtra { get; set; }
}

public class ContentTextOnImageModel
{
    public string Zone { get; set; }

    public string Text { get; set; }

    public int? MaxChars { get; set; }
}

/// <summary>
/// Sections maps a string key to that section's max, score and note. Total and Verdict are separate
/// nullable values and are not computed from Sections here.
/// </summary>
public class ContentSelfScoreModel
{
    public bool? GatePassed { get; set; }

    public string GateNotes { get; set; }

    public Dictionary<string, ContentSelfScoreSectionModel> Sections { get; set; } = new();

    public int? Total { get; set; }

    public ContentSelfScoreVerdict? Verdict { get; set; }

    public string VerdictNote { get; set; }

    public List<string> ReviewerTodos { get; set; } = new();
}

public class ContentSelfScoreSectionModel
{
    public int? Max { get; set; }

    public int? Score { get; set; }

    public string Note { get; set; }
}

public class ContentArticleCreateResultModel
{
    public int ArticleId { get; set; }

    public int VersionNo { get; set; }

    public ContentArticleStatus Status { get; set; }

    public string StatusStr { get; set; }

    /// <summary>
    /// Maps a string key to a count and starts empty.
    /// </summary>
    public Dictionary<string, int> ImageCounts { get; set; } = new();
}

/// <summary>
/// Read shape of a stored article. Enum members such as PageType, SearchIntent and Status each have
/// a matching Str string that is filled separately. Images and ImageReferences use item types
/// rather than the ContentImageModel used on create.
/// </summary>
public class ContentArticleDetailModel
{
    public int Id { get; set; }

    public int TopicId { get; set; }

    public string TopicCode { get; set; }

    public string TopicTitle { get; set; }

    public int WeekNo { get; set; }

    public string CategoryL2 { get; set; }

    public ContentPageType PageType { get; set; }

    public string PageTypeStr { get; set; }

    public string Slug { get; set; }

    public string Title { get; set; }

    public string MetaDescription { get; set; }

    /// <summary>
    /// Not nullable here, although it is nullable on the create model, so a stored article always
    /// carries some value.
    /// </summary>
    public ContentSearchIntent SearchIntent { get; set; }

    public string SearchIntentStr { get; set; }

    public string PrimaryKeyword { get; set; }

    public List<string> AltTitles { get; set; } = new();

    public List<string> SecondaryKeywords { get; set; } = new();

    public string Cta { get; set; }

    public ContentArticleBriefModel Brief { get; set; }

    public string BodyMarkdown { get; set; }

    public List<ContentFaqModel> Faq { get; set; } = new();

    public ContentArticleFooterModel Footer { get; set; }

    public List<ContentImageItem> Images { get; set; } = new();

    public List<ContentImageReferenceItem> ImageReferences { get; set; } = new();

    public int? AuthorId { get; set; }

    public string AuthorName { get; set; }

    public int? CheckerId { get; set; }

    public string CheckerName { get; set; }

    public ContentSelfScoreModel SelfScore { get; set; }

    /// <summary>
    /// A plain int, so an article without a score reads as 0 here, while SelfScore.Total can be
    /// null.
    /// </summary>
    public int SelfScoreTotal { get; set; }

    public ContentArticleStatus Status { get; set; }

    public string StatusStr { get; set; }

    public string StatusReason { get; set; }

    public int WordCount { get; set; }

    public int CurrentVersionNo { get; set; }

    public bool PublishWithoutImages { get; set; }

    public string PublishWithoutImagesReason { get; set; }

    public string OverrideNote { get; set; }

    public int? CmsCategoryId { get; set; }

    public int? PostId { get; set; }

    public string PublishedUrl { get; set; }

    public DateTimeOffset? PublishedAt { get; set; }

    public DateTimeOffset? UpdatedContentAt { get; set; }

    public string DraftedBy { get; set; }

    public int? RunLogId { get; set; }

    public DateTimeOffset? CreatedTime { get; set; }

    public DateTimeOffset? UpdatedTime { get; set; }
}

public class ContentStyleBaseModel
{
    public int Id { get; set; }

    public string Code { get; set; }

    public string Lane { get; set; }

    public string DisplayName { get; set; }

    public string StyleBaseText { get; set; }
    public string DoNotText { get; set; }

    public bool IsDefault { get; set; }

    public string Note { get; set; }

    /// <summary>
    /// Defaults to true, so a new style base is active unless it is set otherwise.
    /// </summary>
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// Mode defaults to WaitToPublish and DryRun defaults to true. A request that names only ArticleId
/// therefore asks for a dry run, and DryRun must be set to false explicitly for any other outcome.
/// </summary>
public class ContentPublishModel
{
    public int ArticleId { get; set; }

    public ContentPublishMode Mode { get; set; } = ContentPublishMode.WaitToPublish;

    public bool DryRun { get; set; } = true;

    public int? CmsCategoryId { get; set; }
}

public class ContentPublishResultModel
{
    public int ArticleId { get; set; }

    public string TopicCode { get; set; }

    public string Title { get; set; }

    public bool DryRun { get; set; }

    public ContentPublishMode Mode { get; set; }

    public string ModeStr { get; set; }

    public string Slug { get; set; }

    public string PublishedUrl { get; set; }

    public int? PostId { get; set; }

    /// <summary>
    /// Named with its full namespace instead of a using directive.
    /// </summary>
    public Lada.Framework.Data.Domains.Cms.PostStatus PostStatus { get; set; }

    public string PostStatusStr { get; set; }

    /// <summary>
    /// Not nullable here, although CmsCategoryId is optional on the publish request.
    /// CmsCategorySource is a separate string.
    /// </summary>
    public int CmsCategoryId { get; set; }

    public string CmsCategoryName { get; set; }

    public string CmsCategorySource { get; set; }

    public DateTimeOffset ValidFrom { get; set; }

    public int H2Count { get; set; }

    public int H3Count { get; set; }

    public int ImageCount { get; set; }

    public int FaqCount { get; set; }

    public string Thumbnail { get; set; }

    public string OgImage { get; set; }

    public bool KhongCoAnh { get; set; }

    public int WordCount { get; set; }

    public int HtmlLength { get; set; }

    public string Html { get; set; }

    public string Toc { get; set; }

    public List<string> Tags { get; set; } = new();

    /// <summary>
    /// Kept apart from the SanitizerRemoved list, and nothing in this type keeps the two in step.
    /// </summary>
    public int SanitizerRemovedCount { get; set; }

    public List<string> SanitizerRemoved { get; set; } = new();

    public string AuthorName { get; set; }

    public string AuthorProfileUrl { get; set; }

    public string CheckerName { get; set; }

    public List<string> Actions { get; set; } = new();
}

public class ContentPublishResyncModel
{
    public int ArticleId { get; set; }

    /// <summary>
    /// Defaults to true, as on the publish request, so a resync is a dry run unless it is turned
    /// off.
    /// </summary>
    public bool DryRun { get; set; } = true;
}

public class ContentPublishResyncResultModel
{
    public int ArticleId { get; set; }

    public string TopicCode { get; set; }

    public string Title { get; set; }

    public int PostId { get; set; }

    public string PublishedUrl { get; set; }

    public bool DryRun { get; set; }

    public string Thumbnail { get; set; }

    public string OgImage { get; set; }

    public bool KhongCoAnh { get; set; }

    public bool ThumbnailDaDoi { get; set; }

    public bool ThanBaiDaDoi { get; set; }

    public bool ThanBaiBiSuaTay { get; set; }

    public int ImageCount { get; set; }

    public string Html { get; set; }

    public string Toc { get; set; }

    public int SanitizerRemovedCount { get; set; }

    public List<string> SanitizerRemoved { get; set; } = new();

    public List<string> Actions { get; set; } = new();
}

/// <summary>
/// Checked, Updated and ArticleIds are independent members, and nothing here ties Updated to the
/// length of ArticleIds.
/// </summary>
public class ContentPublishSyncResultModel
{
    public int Checked { get; set; }

    public int Updated { get; set; }

    public List<int> ArticleIds { get; set; } = new();
}

/// <summary>
/// ArticleId is nullable and sits alongside TopicCode. ExpectedVersion is a non-nullable int, so a
/// payload that leaves it out binds as 0.
/// </summary>
public class ContentArticleUpdateModel
{
    public int? ArticleId { get; set; }

    public string TopicCode { get; set; }

    public int ExpectedVersion { get; set; }

    public ContentArticlePatchModel Patch { get; set; }

    public string ChangeNote { get; set; }
}

/// <summary>
/// Every member is a reference type with no initializer, so an omitted field stays null and can be
/// told apart from an empty string or an empty list.
/// </summary>
public class ContentArticlePatchModel
{
    public string Title { get; set; }

    public List<string> AltTitles { get; set; }

    public string MetaDescription { get; set; }

    public string BodyMarkdown { get; set; }

    public List<ContentFaqModel> Faq { get; set; }

    public ContentArticleBriefModel Brief { get; set; }

    public ContentArticleFooterModel Footer { get; set; }

    public string Cta { get; set; }

    public ContentSelfScoreModel SelfScore { get; set; }
}

public class ContentArticleUpdateResultModel
{
    public int ArticleId { get; set; }

    public int VersionNo { get; set; }

    public ContentArticleStatus Status { get; set; }

    public string StatusStr { get; set; }

    public string StatusReason { get; set; }

    public int WordCount { get; set; }
}

public class ContentArticleStatusModel
{
    public int ArticleId { get; set; }

    /// <summary>
    /// Nullable, so a request without a status binds as null rather than as the enum's first value.
    /// </summary>
    public ContentArticleStatus? Status { get; set; }

    public string Reason { get; set; }
}

public class ContentArticleApproveModel
{
    public int ArticleId { get; set; }

    public bool PublishWithoutImages { get; set; }

    public string PublishWithoutImagesReason { get; set; }

    public string OverrideNote { get; set; }

    public string Reason { get; set; }
}

public class ContentArticleRevokeApprovalModel
{
    public int ArticleId { get; set; }

    public string Reason { get; set; }
}

public class ContentArticleStatusResultModel
{
    public int ArticleId { get; set; }

    public ContentArticleStatus PreviousStatus { get; set; }

    public string PreviousStatusStr { get; set; }

    public ContentArticleStatus Status { get; set; }

    public string StatusStr { get; set; }

    public string StatusReason { get; set; }
}

public class ContentTopicStatusModel
{
    public string TopicCode { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, while TopicCode defaults to an empty string rather than null.
    /// </summary>
    public ContentTopicStatus? Status { get; set; }

    public int? ArticleId { get; set; }

    public string Notes { get; set; }
}

public class ContentSlugCheckModel
{
    public string Slug { get; set; }

    public bool Available { get; set; }

    public string Suggestion { get; set; }

    public string TakenBy { get; set; }

    public string Message { get; set; }
}

/// <summary>
/// IsActive defaults to true but is nullable, so a caller can send null explicitly. Limit defaults
/// to 50 when it is not given.
/// </summary>
public class ContentAuthorListRequest
{
    public bool? IsActive { get; set; } = true;

    public string RoleTitle { get; set; }

    public int Limit { get; set; } = 50;
}

public class ContentArticlePeopleModel
{
    public int ArticleId { get; set; }

    public int? AuthorId { get; set; }

    public int? CheckerId { get; set; }
}

public class ContentRunLogModel
{
    /// <summary>
    /// A DateTime, while StartedAt and FinishedAt are DateTimeOffset values that carry an offset.
    /// </summary>
    public DateTime? RunDate { get; set; }

    public DateTimeOffset? StartedAt { get; set; }

    public DateTimeOffset? FinishedAt { get; set; }

    public List<string> TopicCodes { get; set; } = new();

    public List<int> Scores { get; set; } = new();

    /// <summary>
    /// This dictionary and ImagesTotal have no initializer and stay null unless they are set,
    /// unlike TopicCodes and Scores.
    /// </summary>
    public Dictionary<string, int> PlaceholdersTotal { get; set; }

    public Dictionary<string, int> ImagesTotal { get; set; }

    public string Notes { get; set; }

    public string TriggeredBy { get; set; }
}

public class ContentImportResultModel
{
    /// <summary>
    /// Computed from Files on every read, so it always equals the number of file entries.
    /// SuccessCount and FailedCount are set separately and are not checked against it.
    /// </summary>
    public int TotalCount => Files.Count;

    public int SuccessCount { get; set; }

    public int FailedCount { get; set; }

    public List<ContentImportFileResultModel> Files { get; set; } = new();

    public List<string> CreatedTopicCodes { get; set; } = new();
}

/// <summary>
/// Outcome for one imported file. ArticleId and Status are nullable so they can stay unset, and
/// Errors, Warnings and ImageCounts start empty.
/// </summary>
public class ContentImportFileResultModel
{
    public string FileName { get; set; }

    public bool Success { get; set; }

    public string TopicCode { get; set; }

    public string Slug { get; set; }

    public int? ArticleId { get; set; }

    public ContentArticleStatus? Status { get; set; }

    public string StatusStr { get; set; }

    public string ErrorCode { get; set; }

    public string Message { get; set; }

    public string SlugSuggestion { get; set; }

    public Dictionary<string, int> ImageCounts { get; set; } = new();

    public List<ContentStoreIssueModel> Errors { get; set; } = new();

    public List<string> Warnings { get; set; } = new();
}
