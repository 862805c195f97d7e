/*
 * Handles four operations on content articles: approving an article for publishing, revoking that
 * approval, listing an article's versions and removing an image from an article. Approve first
 * checks the status transition, then runs the publish-precondition checker on the request. It runs
 * the checker again without overrides so that overrides are stored only for rows that really fail.
 * RevokeApproval moves an unpublished Approved article back to Revising and clears those
 * overrides. Every write pairs the entity change with an audit log insert inside one repository
 * transaction, and the log line and Ok result are produced only after the commit.
 */
using Lada.Framework.Data.Domains.ContentStore;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.ContentStore;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore
{
    public partial class ContentArticleService : IContentArticleService
    {
        // =================================================================== Duyệt đăng

        /// <summary>
        /// Duyệt bài để đăng: đánh Approved. Chỉ bài ở trạng thái được phép chuyển sang Approved mới duyệt được —
        /// còn lại → INVALID_TRANSITION kèm data.AllowedTargets. Bài còn điều kiện đăng chưa đạt → PUBLISH_PRECONDITION_FAILED.
        /// </summary>
        public async Task<ContentStoreResult<ContentArticleStatusResultModel>> Approve(ContentArticleApproveModel model, ContentActor actor)
        {
            // A null actor is replaced with an empty one so that Touch, the audit factory and the
            // log line can read actor fields without null checks.
            actor = actor ?? new ContentActor();
            // Ids of zero or less are rejected before any database query runs.
            if (model == null || model.ArticleId <= 0)
            {
                return ContentStoreResult<ContentArticleStatusResultModel>.Fail("VALIDATION_ERROR", "Thiếu ArticleId");
            }

            // Load Images + Author để tính điều kiện đăng.
            ContentArticle? article = await _articleRepo.Query()
                .Include(a => a.Author)
                .Include(a => a.Images)
                .FirstOrDefaultAsync(a => a.Id == model.ArticleId);
            // An unknown id returns ARTICLE_NOT_FOUND before any status or precondition logic
            // runs.
            if (article == null)
                return ContentStoreResult<ContentArticleStatusResultModel>.Fail("ARTICLE_NOT_FOUND", NotFoundMessage(model.ArticleId, null));

            ContentArticleStatus from = article.Status;
            // Approved is checked before IsAllowed so re-approving gets a message saying the
            // article is already in that state, not a generic refusal; both paths return
            // ManualTargetsFrom(from) as AllowedTargets.
            if (from == ContentArticleStatus.Approved)
                return InvalidTransition($"Bài #{article.Id} đã ở trạng thái \"{from.GetDescription()}\"", ContentArticleTransitions.ManualTargetsFrom(from));
            // Any other status that the transition table does not allow to move to Approved is
            // refused, and the valid manual targets from the current status are attached.
            if (!ContentArticleTransitions.IsAllowed(from, ContentArticleStatus.Approved))
                return InvalidTransition($"Không duyệt được bài đang ở \"{from.GetDescription()}\"", ContentArticleTransitions.ManualTargetsFrom(from));

            // Cổng điều kiện đăng: còn hàng chưa đạt thì chặn duyệt.
            ContentPublishCheckModel check = _publishChecker.Check(BuildPublishCheckInput(article, model));
            // This check is built from the request model, so overrides it carries count here. On
            // failure there is one issue per failed row, and data holds both Missing and the full
            // Checks list, so the caller can show passed rows too.
            if (!check.Ready)
            {
                return ContentStoreResult<ContentArticleStatusResultModel>.Fail("PUBLISH_PRECONDITION_FAILED",
                    $"Bài #{article.Id} còn {check.Missing.Count} điều kiện đăng chưa đạt",
                    check.Checks.Where(c => !c.Passed)
                        .Select(c => new ContentStoreIssue { Code = "PUBLISH_PRECONDITION_FAILED", Rule = c.Rule, Message = $"{c.Label}: {c.Detail}" })
                        .ToList(),
                    new Dictionary<string, object?> { ["Missing"] = check.Missing, ["Checks"] = check.Checks });
            }

            DateTimeOffset now = DateTimeOffset.UtcNow;
            // A blank or whitespace-only reason trims to empty and is stored as a null
            // StatusReason.
            string reason = (model.Reason ?? string.Empty).Trim();
            // Đánh giá lại khi không có override để biết bài thực sự thiếu ảnh / chưa đạt điểm tự chấm:
            // override "đăng không ảnh" và ghi chú override chỉ được lưu khi hàng tương ứng chưa đạt.
            var checkAfterOverride = _publishChecker.Check(BuildPublishCheckInput(article, new ContentArticleApproveModel()));
            // These flags are true only when the checker reports a failed row with exactly the
            // rule code "IMAGES" or "SELF_SCORE"; with any other codes both overrides end up null
            // or false.
            bool minhBaoThieuAnh = checkAfterOverride.Checks.Any(c => c.Rule == "IMAGES" && !c.Passed);
            bool minhBaoDiemTuCham = checkAfterOverride.Checks.Any(c => c.Rule == "SELF_SCORE" && !c.Passed);

            article.Status = ContentArticleStatus.Approved;
            article.StatusReason = reason.Length > 0 ? reason : null;
            // Example: the request asks to publish without images, but the IMAGES row passes
            // without overrides. The flag is then stored as false, and the reason becomes null on
            // the next line.
            article.PublishWithoutImages = model.PublishWithoutImages && minhBaoThieuAnh;
            article.PublishWithoutImagesReason = article.PublishWithoutImages
                ? ContentStoreText.CollapseWhitespace(model.PublishWithoutImagesReason ?? string.Empty)
                : null;
            // Example: an OverrideNote is sent, but SELF_SCORE passes on its own. The note is
            // discarded; it is kept, with whitespace collapsed, only when that row fails.
            article.OverrideNote = minhBaoDiemTuCham && !string.IsNullOrWhiteSpace(model.OverrideNote)
                ? ContentStoreText.CollapseWhitespace(model.OverrideNote)
                : null;
            // Touch gets the same timestamp that the audit entry uses, so both record one moment.
            Touch(article, actor, now);

            // The article update and the audit insert share this transaction. An exception rolls
            // both back and is rethrown, so Ok is returned only after a successful commit.
            using (var tx = _articleRepo.BeginTransaction())
            {
                try
                {
                    await _articleRepo.UpdateAsync(article);
                    // The audit payload records the version number being approved plus the stored
                    // override values, which are not the raw request values.
                    await _auditRepo.InsertAsync(ContentAuditLogFactory.Create(actor, "approve_article", "ContentArticle", article.Id, ContentStoreJson.Serialize(new
                    {
                        from = from.ToString(),
                        to = ContentArticleStatus.Approved.ToString(),
                        reason = article.StatusReason,
                        withoutImages = article.PublishWithoutImages,
                        withoutImagesReason = article.PublishWithoutImagesReason,
                        overrideNote = article.OverrideNote,
                        version = article.CurrentVersionNo
                    }), now));
                    await tx.CommitAsync();
                }
                catch
                {
                    await tx.RollbackAsync();
                    throw;
                }

                // Logging and the result come after the transaction block's try, so they run only
                // after a successful commit.
                _logger.LogInformation("Bài #{ArticleId} được duyệt đăng bởi {User} (từ {From})", article.Id, actor.UserName, from);
                return ContentStoreResult<ContentArticleStatusResultModel>.Ok(new ContentArticleStatusResultModel
                {
                    ArticleId = article.Id,
                    PreviousStatus = from,
                    PreviousStatusStr = from.GetDescription(),
                    Status = article.Status,
                    StatusStr = article.Status.GetDescription(),
                    StatusReason = article.StatusReason
                });
            }
        }

        /// <summary>
        /// Rút lại bài đã duyệt (Approved → Revising): bài được duyệt nhưng chưa xuất bản thành bài viết,
        /// cần sửa lại — hạ về Revising để mở khóa sửa tay ảnh và nội dung.
        /// </summary>
        public async Task<ContentStoreResult<ContentArticleStatusResultModel>> RevokeApproval(ContentArticleRevokeApprovalModel model, ContentActor actor)
        {
            actor = actor ?? new ContentActor();
            if (model == null || model.ArticleId <= 0)
            {
                return ContentStoreResult<ContentArticleStatusResultModel>.Fail("VALIDATION_ERROR", "Thiếu ArticleId");
            }

            // A reason is mandatory here; a reason of only whitespace trims to empty and fails
            // validation.
            string reason = (model.Reason ?? string.Empty).Trim();
            if (reason.Length == 0)
            {
                return ContentStoreResult<ContentArticleStatusResultModel>.Fail("VALIDATION_ERROR", "Rút lại bài đã duyệt phải nêu lý do");
            }

            ContentArticle? article = await FindForEdit(model.ArticleId);
            if (article == null)
                return ContentStoreResult<ContentArticleStatusResultModel>.Fail("ARTICLE_NOT_FOUND", NotFoundMessage(model.ArticleId, null));

            // The previous status is captured before any change so that the result and the audit
            // log can report it.
            ContentArticleStatus from = article.Status;
            // Only Approved can be revoked, whatever the general transition table allows from
            // other states.
            if (from != ContentArticleStatus.Approved)
            {
                // Every non-Approved status is refused, whatever the transition table would allow,
                // and the manual targets from the current status are attached.
                return InvalidTransition(
                    $"Chỉ rút lại được bài đang ở \"{ContentArticleStatus.Approved.GetDescription()}\"; bài #{article.Id} đang ở \"{from.GetDescription()}\"",
                    ContentArticleTransitions.ManualTargetsFrom(from));
            }
            // Bài đã xuất bản thành bài viết trong CMS (có PostId) thì không rút lại duyệt được nữa:
            // sửa hoặc gỡ bài đã đăng thì làm trong CMS.
            if (article.PostId.HasValue && article.PostId.Value > 0)
            {
                // Once a CMS post id is set, revoking is refused. Data carries PostId and
                // PublishedUrl, with an empty string when no URL is stored, so the caller can
                // point to the published post.
                return ContentStoreResult<ContentArticleStatusResultModel>.Fail("INVALID_TRANSITION",
                    $"Bài #{article.Id} đã xuất bản thành bài viết #{article.PostId} trong CMS — không rút lại duyệt được nữa. " +
                    "Sửa nội dung đã đăng thì sửa trong CMS; rút bài khỏi website thì đổi trạng thái bài viết đó trong CMS.",
                    null,
                    new Dictionary<string, object?>
                    {
                        ["PostId"] = article.PostId.Value,
                        ["PublishedUrl"] = article.PublishedUrl ?? string.Empty
                    });
            }

            DateTimeOffset now = DateTimeOffset.UtcNow;
            article.Status = ContentArticleStatus.Revising;
            article.StatusReason = reason;
            // Xoá các override đã ghi khi duyệt để lần duyệt lại phải qua đủ cổng điều kiện đăng.
            bool coCoTruocKhiRut = article.PublishWithoutImages || article.PublishWithoutImagesReason != null || article.OverrideNote != null;
            article.PublishWithoutImages = false;
            article.PublishWithoutImagesReason = null;
            article.OverrideNote = null;
            Touch(article, actor, now);

            // The update and the audit insert share one transaction; on failure both roll back and
            // the exception propagates.
            using (var tx = _articleRepo.BeginTransaction())
            {
                try
                {
                    await _articleRepo.UpdateAsync(article);
                    await _auditRepo.InsertAsync(ContentAuditLogFactory.Create(actor, "revoke_article_approval", "ContentArticle", article.Id, ContentStoreJson.Serialize(new
                    {
                        from = from.ToString(),
                        to = ContentArticleStatus.Revising.ToString(),
                        reason,
                        hadOverrides = coCoTruocKhiRut
                    }), now));
                    await tx.CommitAsync();
                }
                catch
                {
                    await tx.RollbackAsync();
                    throw;
                }

                // Only reached after commit; the result reports Approved as the previous status
                // and Revising as the new one.
                _logger.LogInformation("Bài #{ArticleId} bị rút lại khỏi duyệt bởi {User}", article.Id, actor.UserName);
                return ContentStoreResult<ContentArticleStatusResultModel>.Ok(new ContentArticleStatusResultModel
                {
                    ArticleId = article.Id,
                    PreviousStatus = from,
                    PreviousStatusStr = from.GetDescription(),
                    Status = article.Status,
                    StatusStr = article.Status.GetDescription(),
                    StatusReason = article.StatusReason
                });
            }
        }

        /// <summary>Các trạng thái đích bắt buộc phải nêu lý do.</summary>
        private static bool RequiresReason(ContentArticleStatus status)
        {
            // Four target statuses need a reason. Revising is not among them, and RevokeApproval
            // enforces its own reason check.
            return status == ContentArticleStatus.OnHold
                || status == ContentArticleStatus.Withdrawn
                || status == ContentArticleStatus.Rejected
                || status == ContentArticleStatus.Cancelled;
        }

        /// <summary>
        /// The human-readable message is followed by the described list of allowed targets. Data
        /// carries AllowedTargets as enum names, so clients can compare them without parsing the
        /// message.
        /// </summary>
        private static ContentStoreResult<ContentArticleStatusResultModel> InvalidTransition(string message, IReadOnlyList<ContentArticleStatus> allowed)
        {
            return ContentStoreResult<ContentArticleStatusResultModel>.Fail("INVALID_TRANSITION",
                message + ". Đích hợp lệ lúc này: " + ContentArticleTransitions.Describe(allowed),
                null,
                new Dictionary<string, object?> { ["AllowedTargets"] = allowed.Select(s => s.ToString()).ToList() });
        }

        // =================================================================== Phiên bản

        /// <summary>Danh sách phiên bản của bài, mới nhất trước; null khi không có bài.</summary>
        public async Task<List<ContentArticleVersionItem>?> Versions(int articleId)
        {
            // The existence check separates a missing article, which returns null, from an article
            // with no versions, which returns an empty list.
            bool exists = await _articleRepo.Query().AsNoTracking().AnyAsync(a => a.Id == articleId);
            if (!exists)
                return null;

            // Sorting by VersionNo descending puts the newest version first. The projection
            // fetches only list fields and no version body.
            return await _versionRepo.Query().AsNoTracking()
                .Where(v => v.ArticleId == articleId)
                .OrderByDescending(v => v.VersionNo)
                .Select(v => new ContentArticleVersionItem
                {
                    Id = v.Id,
                    ArticleId = v.ArticleId,
                    VersionNo = v.VersionNo,
                    Title = v.Title,
                    ChangedBy = v.ChangedBy,
                    ChangeNote = v.ChangeNote,
                    CreatedTime = v.CreatedTime
                })
                .ToListAsync();
        }

        // =================================================================== Ảnh

        /// <summary>
        /// Bỏ một ảnh khỏi bài. Không sửa được bộ ảnh khi bài đã duyệt đăng hoặc đã đăng; không bỏ được ảnh đại diện duy nhất.
        /// </summary>
        public async Task<ContentStoreResult<ContentImageItem>> DeleteImage(int imageId, ContentActor actor)
        {
            // A null actor is replaced with an empty one, as in the other operations, so the audit
            // entry can still be created.
            actor = actor ?? new ContentActor();
            // Images flagged IsDeleted count as not found.
            ContentImage? image = await _imageRepo.Query().FirstOrDefaultAsync(i => i.Id == imageId && !i.IsDeleted);
            if (image == null)
                return ContentStoreResult<ContentImageItem>.Fail("IMAGE_NOT_FOUND", $"Không có ảnh #{imageId}");

            // The owning article is looked up through the image's ArticleId; if no article row
            // exists, ARTICLE_NOT_FOUND is returned.
            ContentArticle? article = await _articleRepo.Query().FirstOrDefaultAsync(a => a.Id == image.ArticleId);
            if (article == null)
                return ContentStoreResult<ContentImageItem>.Fail("ARTICLE_NOT_FOUND", $"Không có bài #{image.ArticleId}");

            // The Published and Posted statuses block the removal; every other status goes on to
            // the cover check.
            if (article.Status == ContentArticleStatus.Published || article.Status == ContentArticleStatus.Posted)
            {
                return ContentStoreResult<ContentImageItem>.Fail("INVALID_TRANSITION",
                    $"Bài đang ở trạng thái \"{article.Status.GetDescription()}\" — không sửa được bộ ảnh");
            }

            // Example: if an article has two Cover images that are not deleted, either one can be
            // removed. If it has only one, removing it is refused.
            if (image.Role == ContentImageRole.Cover)
            {
                // The query excludes the image being removed and soft-deleted images, so only
                // remaining covers are counted.
                bool hasOtherCover = await _imageRepo.Query().AnyAsync(i =>
                    i.ArticleId == image.ArticleId && i.Id != image.Id && !i.IsDeleted && i.Role == ContentImageRole.Cover);
                if (!hasOtherCover)
                {
                    return ContentStoreResult<ContentImageItem>.Fail("VALIDATION_ERROR",
                        "Đây là ảnh đại diện duy nhất của bài — bỏ nó thì bài không sửa được nữa (mỗi bài phải có đúng một ảnh đại diện). " +
                        "Không cần ảnh thì bật \"đăng không ảnh\" kèm lý do khi duyệt đăng.");
                }
            }

            var warnings = new List<string>();
            DateTimeOffset now = DateTimeOffset.UtcNow;

            // Removing the image and inserting the audit entry share one transaction on the image
            // repository; on failure both roll back and the exception is rethrown.
            using (var tx = _imageRepo.BeginTransaction())
            {
                try
                {
                    await _imageRepo.DeleteAsync(image);
                    // The audit payload records the image's order, role, decision and asset URL,
                    // which keeps a record of what was removed.
                    await _auditRepo.InsertAsync(ContentAuditLogFactory.Create(actor, "delete_image", "ContentImage", image.Id, ContentStoreJson.Serialize(new
                    {
                        articleId = image.ArticleId,
                        orderNo = image.OrderNo,
                        role = image.Role.ToString(),
                        decision = image.Decision.ToString(),
                        assetUrl = image.AssetUrl
                    }), now));
                    await tx.CommitAsync();
                }
                catch
                {
                    await tx.RollbackAsync();
                    throw;
                }

                _logger.LogInformation("Bỏ ảnh #{ImageId} (thứ tự {OrderNo}) khỏi bài #{ArticleId}", image.Id, image.OrderNo, image.ArticleId);
                // The result maps the image entity already loaded in memory, so the caller gets
                // the removed image's last values.
                return ContentStoreResult<ContentImageItem>.Ok(image.ToItem(), warnings);
            }
        }
    }
}
