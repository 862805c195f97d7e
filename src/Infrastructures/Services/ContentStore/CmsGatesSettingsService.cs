/*
 * Declares the content store's service contracts: access tokens, articles, authors, HTML
 * sanitizing, the image kit, import, publishing and a gate check, plus a gate rule enum and the
 * audit action names. Each call that takes a ContentActor returns a ContentStoreResult, so changes
 * are tied to an actor and report their outcome through one wrapper type. Reads such as GetById,
 * List and Versions return plain DTOs, while Render and PublishCheck also use the wrapper without
 * an actor. Article checks come in two synchronous forms, CheckForm and the gate Check, and both
 * return ContentStoreValidationResult.
 */
using Dapper;
using Microsoft.Data.SqlClient;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore;

/// <summary>
/// No explicit values, so the members are 0, 1 and 2 in declaration order; Plain is
/// default(GateRuleKind), and inserting a member shifts the numbers of those after it.
/// </summary>
public enum GateRuleKind
{
    Plain,
    LadaSubjectSameSentence,
    NoDigitInSentence,
}

/// <summary>
/// Create returns a create-result model separate from the list item type; Validate works from the
/// raw token string, while Revoke works by numeric id.
/// </summary>
public interface IContentAccessTokenService
{
    Task<ContentStoreResult<DTO.Models.ContentStore.ContentAccessTokenCreateResultModel>> Create(DTO.Models.ContentStore.ContentAccessTokenCreateModel model, ContentActor actor);
    /// <summary>
    /// userId is nullable, and includeRevoked is a required flag with no default.
    /// </summary>
    Task<List<DTO.Models.ContentStore.ContentAccessTokenItem>> List(int? userId, bool includeRevoked);
    Task<ContentStoreResult<DTO.Models.ContentStore.ContentAccessTokenItem>> Revoke(int id, string reason, ContentActor actor);
    Task<DTO.Models.ContentStore.ContentAccessTokenValidation> Validate(string rawToken);
}

public interface IContentArticleService
{
    Task<ContentStoreResult<DTO.Models.ContentStore.ContentArticleCreateResultModel>> CreateDraft(DTO.Models.ContentStore.ContentArticleModel model, ContentActor actor);
    ContentStoreValidationResult CheckForm(DTO.Models.ContentStore.ContentArticleModel model);
    /// <summary>
    /// GetById and GetByTopicCode return the same detail model, so either key leads to one shape.
    /// </summary>
    Task<DTO.Models.ContentStore.ContentArticleDetailModel> GetById(int id);
    Task<DTO.Models.ContentStore.ContentArticleDetailModel> GetByTopicCode(string topicCode);
    Task<Lada.Framework.DTO.SmartTable.SmartTableResult<DTO.Items.ContentStore.ContentArticleItem>> Search(Lada.Framework.DTO.SmartTable.SmartTableParam param);
    /// <summary>
    /// The format is passed as a free string, not an enum, and the rendered model comes back inside
    /// a ContentStoreResult even though no actor is passed.
    /// </summary>
    Task<ContentStoreResult<DTO.Models.ContentStore.ContentArticleRenderModel>> Render(int id, string format);
    Task<ContentStoreResult<DTO.Models.ContentStore.ContentArticleUpdateResultModel>> Update(DTO.Models.ContentStore.ContentArticleUpdateModel model, ContentActor actor);
    /// <summary>
    /// SetStatus, Approve and RevokeApproval all return ContentArticleStatusResultModel, so callers
    /// read their outcomes the same way.
    /// </summary>
    Task<ContentStoreResult<DTO.Models.ContentStore.ContentArticleStatusResultModel>> SetStatus(DTO.Models.ContentStore.ContentArticleStatusModel model, ContentActor actor);
    Task<ContentStoreResult<DTO.Models.ContentStore.ContentArticleStatusResultModel>> Approve(DTO.Models.ContentStore.ContentArticleApproveModel model, ContentActor actor);
    Task<ContentStoreResult<DTO.Models.ContentStore.ContentArticleStatusResultModel>> RevokeApproval(DTO.Models.ContentStore.ContentArticleRevokeApprovalModel model, ContentActor actor);
    Task<ContentStoreResult<DTO.Models.ContentStore.ContentArticleDetailModel>> SetPeople(DTO.Models.ContentStore.ContentArticlePeopleModel model, ContentActor actor);
    Task<DTO.Models.ContentStore.ContentSlugCheckModel> CheckSlug(string slug);
    Task<List<DTO.Items.ContentStore.ContentArticleVersionItem>> Versions(int articleId);
    Task<ContentStoreResult<DTO.Items.ContentStore.ContentImageItem>> SetImageStatus(DTO.Models.ContentStore.ContentImageStatusModel model, ContentActor actor);
    Task<ContentStoreResult<DTO.Items.ContentStore.ContentImageItem>> DeleteImage(int imageId, ContentActor actor);
    /// <summary>
    /// Takes only an article id and no actor, and returns a check model wrapped in
    /// ContentStoreResult.
    /// </summary>
    Task<ContentStoreResult<DTO.Models.ContentStore.ContentPublishCheckModel>> PublishCheck(int articleId);
}

/// <summary>
/// Offers two read paths: Search pages with SmartTableParam, and List returns a plain list driven
/// by a ContentAuthorListRequest.
/// </summary>
public interface IContentAuthorService
{
    Task<Lada.Framework.DTO.SmartTable.SmartTableResult<DTO.Items.ContentStore.ContentAuthorItem>> Search(Lada.Framework.DTO.SmartTable.SmartTableParam param);
    Task<List<DTO.Items.ContentStore.ContentAuthorItem>> List(DTO.Models.ContentStore.ContentAuthorListRequest request);
    Task<DTO.Items.ContentStore.ContentAuthorItem> GetById(int id);
    Task<ContentStoreResult<DTO.Items.ContentStore.ContentAuthorItem>> Save(DTO.Models.ContentStore.ContentAuthorModel model, ContentActor actor);
    Task<ContentStoreResult<DTO.Items.ContentStore.ContentAuthorItem>> Delete(int id, ContentActor actor);
}

/// <summary>
/// Both methods are synchronous, take a string and return ContentHtmlSanitizeResult;
/// SanitizeRichText is a separate entry point from Sanitize, so callers choose which one to use.
/// </summary>
public interface IContentHtmlSanitizer
{
    ContentHtmlSanitizeResult Sanitize(string html);
    ContentHtmlSanitizeResult SanitizeRichText(string html);
}

/// <summary>
/// GetSnapshot and GetKit return the same ContentImageKitSnapshot type; save and delete come in
/// pairs for style bases, frames and references, and each delete takes only an id and the actor.
/// </summary>
public interface IContentImageKitService
{
    Task<DTO.Items.ContentStore.ContentImageKitSnapshot> GetSnapshot();
    Task<DTO.Items.ContentStore.ContentImageKitSnapshot> GetKit();
    Task<ContentStoreResult<DTO.Items.ContentStore.ContentStyleBaseItem>> SaveStyleBase(DTO.Models.ContentStore.ContentStyleBaseModel model, ContentActor actor);
    Task<ContentStoreResult<DTO.Items.ContentStore.ContentStyleBaseItem>> DeleteStyleBase(int id, ContentActor actor);
    Task<ContentStoreResult<DTO.Items.ContentStore.ContentImageFrameItem>> SaveFrame(DTO.Models.ContentStore.ContentImageFrameModel model, ContentActor actor);
    Task<ContentStoreResult<DTO.Items.ContentStore.ContentImageFrameItem>> DeleteFrame(int id, ContentActor actor);
    Task<ContentStoreResult<DTO.Items.ContentStore.ContentImageReferenceItem>> SaveReference(DTO.Models.ContentStore.ContentImageReferenceModel model, ContentActor actor);
    Task<ContentStoreResult<DTO.Items.ContentStore.ContentImageReferenceItem>> DeleteReference(int id, ContentActor actor);
}

public interface IContentImportService
{
    /// <summary>
    /// dryRun defaults to false, so a caller must pass true explicitly to ask for a dry run;
    /// ImportFolder takes a folder model in place of the file sequence.
    /// </summary>
    Task<ContentStoreResult<DTO.Models.ContentStore.ContentImportResultModel>> Import(IEnumerable<ContentImportFile> files, ContentActor actor, bool dryRun = false);
    Task<ContentStoreResult<DTO.Models.ContentStore.ContentImportResultModel>> ImportFolder(DTO.Models.ContentStore.ContentImportFolderModel model, ContentActor actor);
}

public interface IContentPublishService
{
    Task<ContentStoreResult<DTO.Models.ContentStore.ContentPublishResultModel>> Publish(DTO.Models.ContentStore.ContentPublishModel model, ContentActor actor);
    Task<ContentStoreResult<DTO.Models.ContentStore.ContentPublishResyncResultModel>> ResyncImages(DTO.Models.ContentStore.ContentPublishResyncModel model, ContentActor actor);
    /// <summary>
    /// SyncPublishedStatus and Categories take no actor and return plain values, unlike Publish and
    /// ResyncImages.
    /// </summary>
    Task<DTO.Models.ContentStore.ContentPublishSyncResultModel> SyncPublishedStatus();
    Task<List<DTO.Models.ContentStore.ContentPublishCategoryItem>> Categories();
}

/// <summary>
/// Each of the 25 values is the snake_case form of its member name, for example CreateArticleDraft
/// gives create_article_draft, and all values are distinct; new entries should keep both rules.
/// </summary>
public static class ContentAuditActions
{
    public const string CreateArticleDraft = "create_article_draft";
    public const string CreateTopics = "create_topics";
    public const string UpdateArticle = "update_article";
    public const string SetArticleStatus = "set_article_status";
    public const string SetArticlePeople = "set_article_people";
    public const string UpdateTopicStatus = "update_topic_status";
    public const string AppendRunLog = "append_run_log";
    public const string SaveAuthor = "save_author";
    public const string DeleteAuthor = "delete_author";
    public const string ImportMarkdown = "import_markdown";
    public const string SetImageStatus = "set_image_status";
    public const string DeleteImage = "delete_image";
    public const string CreateAccessToken = "create_access_token";
    public const string RevokeAccessToken = "revoke_access_token";
    public const string ApproveArticle = "approve_article";
    public const string RevokeArticleApproval = "revoke_article_approval";
    public const string PublishArticle = "publish_article";
    public const string SyncPublishedStatus = "sync_published_status";
    public const string ResyncImages = "resync_images";
    public const string SaveStyleBase = "save_style_base";
    public const string DeleteStyleBase = "delete_style_base";
    public const string SaveImageFrame = "save_image_frame";
    public const string DeleteImageFrame = "delete_image_frame";
    public const string SaveImageReference = "save_image_reference";
    public const string DeleteImageReference = "delete_image_reference";
}

/// <summary>
/// Check is synchronous, takes a ContentGateInput and returns the same ContentStoreValidationResult
/// type as CheckForm.
/// </summary>
public interface IContentGateService
{
    ContentStoreValidationResult Check(ContentGateInput input);
}
