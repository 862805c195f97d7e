/*
 * Creates a draft content article from an editor payload. The payload is NFC-normalized and
 * validated first. Then DraftedBy is checked against the acting user, the image and self-score
 * gates run where the actor needs them, and the topic, author and checker ids are resolved. Inside
 * a retried transaction, the topic must have no article and the slug must be unused. The article,
 * its images, a first version snapshot and an audit row are then written and committed. Each
 * refusal comes back as a failed result carrying a code, a message and optional details.
 */
using System.Text;
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Domains.ContentStore;
using Lada.Framework.Data.Repositories;
using Soldevel.BackEnd.Infrastructures.DTO.Items.ContentStore;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore;

// Second copy of ContentArticleService.CreateDraft, moved here from ContentArticleService.cs: it is
// written for another data model (ContentTopic.Code, string author ids, ContentUrlRecord ...); the
// copy in ContentArticleService.CreateDraft.cs fits the model and is the one in the build.
public partial class ContentArticleService : IContentArticleService
{
    #region CreateDraft

    /// <inheritdoc />
    public async Task<ContentStoreResult<ContentArticleCreateResultModel>> CreateDraft(
        ContentArticleModel model, ContentActor actor)
    {
        #region Validate input + Unicode normalize (NFC)

        // Lỗi validation → trả VALIDATION_ERROR với Details (không throw)
        model = NormalizeUnicode(model);
        // Normalization runs before validation, so the checks and every later step see the NFC
        // form of the text; a missing error code or message falls back to the generic
        // VALIDATION_ERROR text.
        var validation = ValidateForm(model);
        if (!validation.Ok)
        {
            return ContentStoreResult<ContentArticleCreateResultModel>.Fail(
                validation.ErrorCode ?? "VALIDATION_ERROR",
                validation.Message ?? "Soạn bài payload sai",
                validation.Details);
        }

        #endregion Validate input + Unicode normalize (NFC)

        #region Gate: ImageSpecValidator + ScorePassGate

        // The comparison is ordinal and so case-sensitive: DraftedBy "Admin" against actor "admin"
        // is refused.
        if (!model.DraftedBy.Equals(actor.Name, StringComparison.Ordinal))
        {
            return Fail(ContentStoreResultCode.VALIDATION_ERROR,
                $"DraftedBy phải khớp người tạo (API-controlled): \"{model.DraftedBy}\" ≠ \"{actor.Name}\" (CONTENT_ROUTINE_ACTOR chỉ được dùng cho nhân sự cố định)");
        }

        // Only actors that the gate marks for validation go through the image and self-score
        // checks; the first failing check returns its message and extra data as details.
        if (_gate.RequiresFacebookPageValidation(actor))
        {
            ContentValidationError? gate = _imageValidator.ValidateAll(model.Images, model.Footer);
            if (gate != null)
            {
                return Fail(ContentStoreResultCode.VALIDATION_ERROR, gate.Message, gate.Extra);
            }

            gate = _scoreValidator.ValidatePassGate(model.SelfScore);
            if (gate != null)
            {
                return Fail(ContentStoreResultCode.VALIDATION_ERROR, gate.Message, gate.Extra);
            }
        }

        #endregion Gate: ImageSpecValidator + ScorePassGate

        #region Resolve topic + authors + dates

        string topicCode = model.TopicCode.Trim();
        string slug = model.Slug;

        // The topic is matched on the trimmed code, and the same trimmed code is stored on the
        // article and used in the duplicate check below.
        ContentTopic? topic = await _topicRepo.Query().FirstOrDefaultAsync(t => t.Code == topicCode);
        if (topic == null)
        {
            return Fail(ContentStoreResultCode.TOPIC_NOT_FOUND,
                $"TopicCode {topicCode} chưa có trong bảng ContentTopic — seed 152 topic trước khi soạn bài");
        }

        // AuthorId/CheckerId (nếu có) phải tồn tại trong ContentAuthor
        if (!string.IsNullOrWhiteSpace(model.AuthorId))
        {
            // Author and checker are checked only when an id is given; blank ids skip the lookup
            // and are stored as null.
            ContentAuthor? authorById = await _authorRepo.Query().FirstOrDefaultAsync(a => a.Id == model.AuthorId);
            if (authorById == null)
            {
                return Fail(ContentStoreResultCode.AUTHOR_NOT_FOUND, $"Không tìm thấy ContentAuthor id={model.AuthorId}");
            }
        }

        if (!string.IsNullOrWhiteSpace(model.CheckerId))
        {
            ContentAuthor? checkerById = await _authorRepo.Query().FirstOrDefaultAsync(a => a.Id == model.CheckerId);
            if (checkerById == null)
            {
                return Fail(ContentStoreResultCode.AUTHOR_NOT_FOUND,
                    $"Không tìm thấy ContentAuthor (checker) id={model.CheckerId}");
            }
        }

        ContentArticleStatus newStatus = ParseStatus(model.Status, ContentArticleStatus.Draft);
        // An explicit PublishedAt always wins. Otherwise a Published status gets the current UTC
        // time and any other status leaves it null, with Draft passed as the fallback status.
        DateTime? publishedAt = model.PublishedAt ?? (newStatus == ContentArticleStatus.Published ? DateTime.UtcNow : (DateTime?)null);

        #endregion Resolve topic + authors + dates

        #region TX — khởi tạo ExecutionStrategy + transaction

        // An EF Core execution strategy may rerun the whole delegate on a transient failure. The
        // transaction is therefore opened inside it, so a retry reopens it and repeats the
        // duplicate checks.
        IExecutionStrategy strategy = _articleRepo.CreateExecutionStrategy();

        return await strategy.ExecuteAsync(async () =>
        {
            await using IDbContextTransaction transaction = await OpenTransactionInStrategy();

            #region Kiểm tra trùng BÊN TRONG transaction

            // Topic đã có bài → không tạo bài mới đè lên
            IQueryable<ContentArticle> topicTakenQuery = _articleRepo.Query()
                .Where(a => a.TopicCode == topicCode);

            // Any article already on the topic blocks creation, whatever its status. A Published
            // one yields TOPIC_ALREADY_PUBLISHED, any other status NEW_TOPIC_LWP_EXISTS, and the
            // blocking article's id goes into the details.
            ContentArticle? anyExisting = await topicTakenQuery.FirstOrDefaultAsync();

            if (anyExisting != null)
            {
                string wireCode = anyExisting.Status == ContentArticleStatus.Published
                    ? ContentStoreResultCode.TOPIC_ALREADY_PUBLISHED
                    : ContentStoreResultCode.NEW_TOPIC_LWP_EXISTS;

                string message = anyExisting.Status == ContentArticleStatus.Published
                    ? $"Topic {topicCode} đã Published — cần bài viết mới khác slug, không ghi đè"
                    : $"Topic {topicCode} đang có bài viết ở trạng thái {anyExisting.Status}; để viết lại hãy Archive/Reject bản cũ";

                return Fail(wireCode, message,
                    new Dictionary<string, object> { ["existingArticleId"] = anyExisting.Id });
            }

            // Both active and deactivated URL records block the slug; the details report the
            // record's id, content type and active flag.
            ContentUrlRecord? freshLwpUrlRecord = await ContentUrlRecordQuery()
                .FirstOrDefaultAsync(u => u.Slug == slug);

            if (freshLwpUrlRecord != null)
            {
                Dictionary<string, object> extra = new Dictionary<string, object>
                {
                    ["existingId"] = freshLwpUrlRecord.Id,
                    ["conflictType"] = freshLwpUrlRecord.ContentType.ToString(),
                    ["conflictActive"] = freshLwpUrlRecord.IsActive
                };

                string detail = freshLwpUrlRecord.IsActive ? "đang active" : "đã deactivate";

                return Fail(FormatNiche(ContentStoreResultCode.NEW_TOPIC_CONFLICT),
                    $"Slug {slug} đã tồn tại trong quản lý URL (type={freshLwpUrlRecord.ContentType}, {detail})",
                    extra);
            }

            #endregion Kiểm tra trùng BÊN TRONG transaction

            #region Insert bài + ảnh + version v1 + audit log

            // The new row starts inactive and unapproved. Optional texts are trimmed and blank
            // ones become null, and a blank body format defaults to HTML. SearchIntent!.Value
            // throws if the payload has no SearchIntent.
            var article = new ContentArticle
            {
                TopicCode = topicCode,
                Slug = slug,
                Title = model.Title.Trim(),
                AltTitlesJson = ContentStoreJson.Serialize(model.AltTitles),
                MetaDescription = Truncate(model.MetaDescription.Trim(), MetaDescriptionMaxLength),
                SearchIntent = model.SearchIntent!.Value,
                PrimaryKeyword = model.PrimaryKeyword.Trim(),
                SecondaryKeywordsJson = ContentStoreJson.Serialize(model.SecondaryKeywords),
                Cta = Truncate(model.Cta?.Trim(), CtaMaxLength),
                BriefJson = ContentStoreJson.Serialize(model.Brief),
                BodyFormat = string.IsNullOrWhiteSpace(model.BodyFormat) ? FormatHtml : model.BodyFormat!.Trim(),
                BodyMarkdown = model.BodyMarkdown,
                FaqJson = ContentStoreJson.Serialize(model.Faq),
                FooterJson = ContentStoreJson.Serialize(model.Footer),
                SelfScoreJson = ContentStoreJson.Serialize(model.SelfScore),
                DraftedBy = Truncate(model.DraftedBy.Trim(), DraftedByMaxLength),
                DraftedAt = DateTime.UtcNow,
                AuthorId = string.IsNullOrWhiteSpace(model.AuthorId) ? null : model.AuthorId!.Trim(),
                AuthorName = string.IsNullOrWhiteSpace(model.AuthorName) ? (string?)null : model.AuthorName!.Trim(),
                CheckerId = string.IsNullOrWhiteSpace(model.CheckerId) ? null : model.CheckerId!.Trim(),
                CheckerName = string.IsNullOrWhiteSpace(model.CheckerName) ? (string?)null : model.CheckerName!.Trim(),
                Status = newStatus,
                ApprovedAt = null,
                PublishedAt = publishedAt,
                IsActive = false
            };

            // The article is inserted first because the images need its new id.
            long articleId = await _articleRepo.InsertGetIdAsync(article);

            List<ContentImage> images = BuildImages(model.Images, articleId);

            await _imageRepo.InsertAsync(images);

            // The inserted images are attached to the article before the version snapshot and the
            // audit serialization read it.
            article.Images = images;

            ContentArticleVersion version = await SnapshotVersion(
                article,
                new Dictionary<string, object?> { ["action"] = "create" },
                actor);

            // A creation has no previous state, so the old value is null and the new value is the
            // whole serialized article.
            await WriteAudit(articleId.ToString(), ContentAuditLogAction.Create, null, ContentStoreJson.Serialize(article), versionNo: null, actor, "soạn bài mới " + article.Slug);

            _logger.LogWarning("[ContentArticleService] Created draft article={ArticleId} topic={TopicCode} slug={Slug} by {Actor}",
                article.Id, article.TopicCode, article.Slug, actor.Name);

            #endregion Insert bài + ảnh + version v1 + audit log

            #region Commit + kết quả

            // The commit comes only after every write. An earlier Fail return leaves through the
            // await using without committing.
            await transaction.CommitAsync();

            // GateEnforced repeats the gate check made before the transaction. SelfScorePassed is
            // true only when a self-score was sent and its Pass is true.
            return ContentStoreResult<ContentArticleCreateResultModel>.Success(new ContentArticleCreateResultModel
            {
                ArticleId = article.Id,
                TopicCode = article.TopicCode,
                Slug = article.Slug,
                Status = article.Status.ToString(),
                VersionNo = version.VersionNo,
                ImageCount = images.Count,
                GateEnforced = _gate.RequiresFacebookPageValidation(actor),
                SelfScorePassed = model.SelfScore?.Pass == true
            }, "Tạo bản nháp bài viết thành công");

            #endregion Commit + kết quả
        });

        #endregion TX — khởi tạo ExecutionStrategy + transaction
    }

    #endregion CreateDraft
}
