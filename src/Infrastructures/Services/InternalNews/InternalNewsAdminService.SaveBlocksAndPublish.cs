/*
 * Validates a news post's details, saves its content blocks and publishes it or schedules it for
 * later. SaveBlocksAsync cleans and renumbers the incoming blocks and validates them. It pulls a
 * scheduled post back to draft, then swaps the whole block set inside a transaction and returns a
 * draft version string. PublishAsync chooses between publishing now and scheduling, then runs
 * PreparePublishAsync to check expiry, audiences and blocks. It rejects the request if the blocks
 * changed since the caller read the draft version, then either schedules through the store or
 * calls PublishNowAsync, which writes a serialized, fingerprinted snapshot and may send
 * notifications.
 */
using AutoMapper;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Domains.InternalNews;
using Lada.Framework.Data.Domains.Notifications;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.InternalNews;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Models.InternalNews;
using Soldevel.BackEnd.Infrastructures.Services.Cms;
using Soldevel.BackEnd.Infrastructures.Services.Notifications;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews;

/// <summary>
/// Soạn và đăng bản tin nội bộ.
/// </summary>
public partial class InternalNewsAdminService : IInternalNewsAdminService
{
    #region Kiểm tra

    /// <summary>
    /// Returns the first failing rule's message, or null when every check passes; existing is null
    /// for a new post, so existing?.ExpiresAt is null and any given expiry date gets checked.
    /// </summary>
    private async Task<string> ValidateInfoAsync(InternalNewsPostModel model, InternalNewsPost existing)
    {
        if (string.IsNullOrWhiteSpace(model.Title)) return "Chưa nhập tiêu đề.";
        // Length is measured after trimming, so surrounding whitespace does not count toward the
        // 256 limit.
        if (model.Title.Trim().Length > 256) return "Tiêu đề tối đa 256 ký tự.";
        // A null summary passes, because the lifted comparison null > 512 is false.
        if (model.Summary?.Trim().Length > 512) return "Tóm tắt tối đa 512 ký tự.";
        // Enum.IsDefined rejects numeric values that have no named member, such as a cast integer.
        if (!Enum.IsDefined(typeof(InternalNewsKind), model.Kind)) return "Loại bài không hợp lệ.";

        // Runs only when both dates are set; equal dates are allowed.
        if (model.EffectiveFrom.HasValue && model.EffectiveTo.HasValue && model.EffectiveFrom > model.EffectiveTo)
            return "Ngày bắt đầu áp dụng phải trước ngày kết thúc.";

        // Chỉ kiểm khi ngày tự lưu trữ đổi: bài cũ giữ nguyên ngày đã lưu thì không bị chặn.
        if (model.ExpiresAt.HasValue && model.ExpiresAt != existing?.ExpiresAt
            && model.ExpiresAt <= DateTimeHelper.CurrentTime())
            return "Ngày tự lưu trữ phải sau thời điểm hiện tại.";

        // Ảnh bìa phải nằm trên miền kho ảnh của hệ thống.
        if (!string.IsNullOrWhiteSpace(model.CoverImageUrl))
        {
            // The block context is built only when a cover URL is present; its MediaDomain is the
            // only host accepted.
            var context = await _blockContextFactory.CreateAsync(BlockHostProfiles.InternalNews);
            if (!BlockUrl.IsSafeImage(model.CoverImageUrl.Trim(), context.MediaDomain))
                return "Ảnh bìa chỉ nhận ảnh đã tải lên kho ảnh của hệ thống.";
        }

        return null;
    }

    #endregion

    #region Nội dung + xuất bản

    /// <summary>
    /// Checks that the actor may manage the post and its existing audiences before touching any
    /// content.
    /// </summary>
    public async Task<InternalNewsResult> SaveBlocksAsync(int postId, IReadOnlyList<ProductBlockModel> blocks, InternalNewsActor actor)
    {
        var (post, scope) = await LoadManageableAsync(postId, actor);
        if (post == null) return InternalNewsResult.NotFound(NotFoundMessage);
        var forbidden = await CheckExistingAudiencesAsync(post, scope);
        if (forbidden != null) return forbidden;

        // Đánh lại thứ tự liên tục theo SortOrder
        var models = (blocks ?? [])
            .Where(b => b != null)
            .OrderBy(b => b.SortOrder)
            .Select((b, index) => new ProductBlockModel
            {
                BlockType = b.BlockType,
                Title = string.IsNullOrWhiteSpace(b.Title) ? null : b.Title.Trim(),
                Payload = _sanitizer.SanitizeBlockPayload(b.BlockType, b.Payload),
                SortOrder = index,
            })
            .ToList();
        // The limit counts blocks after null entries are dropped; for example, SortOrder values 5,
        // 2, 9 become 1, 0, 2, and ties keep their input order because OrderBy is stable.
        if (models.Count > MaxBlocks) return InternalNewsResult.Invalid($"Một bài tối đa {MaxBlocks} khối nội dung.");

        // Validation runs before any write, so a rejected save leaves both the post and its blocks
        // unchanged.
        var error = await ValidateBlocksAsync(postId, models);
        if (error != null) return InternalNewsResult.Invalid(error);
        // Normalize runs only on payloads that have already passed validation.
        foreach (var m in models) m.Payload = ProductBlockPayloadValidator.Normalize(m.BlockType, m.Payload);

        // One timestamp is shared by the unpublish, the block stamps and the post stamp.
        var now = DateTimeHelper.CurrentTime();
        var message = "Đã lưu nội dung";

        // Lưu trên bài đang hẹn giờ: huỷ lịch, thu hồi bài về nháp trước.
        if (post.Status == InternalNewsStatus.Scheduled)
        {
            // The store compares against the version captured from the loaded post; if the post
            // changed in the meantime it returns false and nothing is saved.
            if (!await _store.TryUnpublishAsync(postId, InternalNewsPostVersion.Of(post), now, actor.UserId, actor.UserName))
                return ChangedMeanwhile(postId);
            message = "Đã lưu nội dung — lịch đăng đã huỷ vì nội dung đổi, bài về nháp. Hẹn giờ lại khi sẵn sàng.";
        }

        // Every row is stamped as newly created because the old set is deleted rather than
        // updated.
        var rows = models.Select(m =>
        {
            var row = new InternalNewsBlock
            {
                PostId = postId,
                BlockType = m.BlockType,
                Title = m.Title,
                Payload = m.Payload,
                SortOrder = m.SortOrder
            };
            Stamp(row, actor, now, creating: true);
            return row;
        }).ToList();

        // Khối cũ không hỏi id: thay nguyên loạt
        await using var transaction = _blocks.BeginTransaction();
        var existing = await _blocks.QueryAll().Where(b => b.PostId == postId).ToListAsync();
        if (existing.Count > 0) await _blocks.RemoveAsync(existing);
        // An empty block list leaves the post with no blocks at all.
        if (rows.Count > 0) await _blocks.InsertAsync(rows);

        // The post is updated inside the same transaction, so its stamp and the new block set
        // commit together.
        Stamp(post, actor, now, creating: false);
        await _posts.UpdateAsync(post);
        await transaction.CommitAsync();
        // DraftVersion comes from the rows just written; a caller can echo it back as
        // ExpectedDraftVersion when publishing.
        return new InternalNewsResult
        {
            Result = Result.Success,
            Id = postId,
            Message = message,
            DraftVersion = DraftVersion(rows),
        };
    }

    /// <summary>
    /// Payload validation fills fileRefs; the file-block check runs only when that validation found
    /// no error.
    /// </summary>
    private async Task<string> ValidateBlocksAsync(int postId, IReadOnlyList<ProductBlockModel> blocks)
    {
        var context = await _blockContextFactory.CreateAsync(BlockHostProfiles.InternalNews);
        var fileRefs = new List<(int RowIndex, ProductBlockFileRef File)>();
        var error = ProductBlockPayloadValidator.ValidateAll(blocks, context, fileRefs: fileRefs);
        return error ?? await CheckFileBlocksAsync(fileRefs, postId);
    }

    /// <summary>
    /// Đăng ngay (kể cả đăng lại bài đang đăng) hoặc hẹn giờ khi thời điểm đăng sau hiện tại
    /// hơn một phút; bài đang đăng không hẹn giờ được, bài đã lưu trữ không đăng được.
    /// </summary>
    public async Task<InternalNewsResult> PublishAsync(int postId, InternalNewsPublishModel model, InternalNewsActor actor)
    {
        // A null model is treated as an immediate publish with default options.
        model ??= new InternalNewsPublishModel();
        var (post, scope) = await LoadManageableAsync(postId, actor);
        if (post == null) return InternalNewsResult.NotFound(NotFoundMessage);
        if (post.Status == InternalNewsStatus.Archived)
            return InternalNewsResult.Invalid("Bài đã lưu trữ — thu hồi về nháp trước khi đăng lại.");

        var now = DateTimeHelper.CurrentTime();
        // Schedules only when PublishAt is more than one minute ahead; with now at 10:00, 10:00:30
        // or any past time publishes now, while 10:05 schedules.
        var scheduling = model.PublishAt.HasValue && model.PublishAt > now.AddMinutes(1);
        if (scheduling && post.Status == InternalNewsStatus.Published)
            return InternalNewsResult.Invalid("Bài đang đăng không hẹn giờ được — bấm Đăng lại để cập nhật ngay.");

        // Expiry is checked against the scheduled time when scheduling, otherwise against now.
        var (audiences, blocks, error) = await PreparePublishAsync(post, scope, scheduling ? model.PublishAt.Value : now);
        if (error != null) return error;

        // Nội dung được lưu lại sau khi người đăng mở màn hình thì không đăng.
        var rows = await LoadBlockRowsAsync(postId);
        // A null expected version skips the check; otherwise the comparison is ordinal and exact.
        if (model.ExpectedDraftVersion != null
            && !string.Equals(model.ExpectedDraftVersion, DraftVersion(rows), StringComparison.Ordinal))
            return new InternalNewsResult
            {
                Result = Result.Fail,
                Id = postId,
                DraftChanged = true,
                Message = "Nội dung bài vừa được lưu lại sau khi bạn mở màn này — chưa đăng. Tải lại, xem lại rồi mới bấm Đăng.",
            };

        if (scheduling)
        {
            if (!await _store.TryScheduleAsync(postId, InternalNewsPostVersion.Of(post), model.PublishAt.Value, now, actor.UserId, actor.UserName))
                return ChangedMeanwhile(postId);
            // The confirmation time is shown in the offset of the server's current time.
            return InternalNewsResult.Ok(postId, $"Đã hẹn giờ đăng lúc {model.PublishAt.Value.ToOffset(now.Offset):HH:mm dd/MM/yyyy}");
        }

        // Passes the version captured at load, so a concurrent change makes the store reject the
        // publish.
        return await PublishNowAsync(post, InternalNewsPostVersion.Of(post), blocks, audiences, actor, model.NotifyAgain);
    }

    /// <summary>
    /// Kiểm trước khi đăng: ngày tự lưu trữ phải sau thời điểm đăng, bài phải có đối tượng nhận
    /// hợp lệ và các khối nội dung (đã làm sạch) phải hợp lệ. Lỗi trả ở phần tử cuối.
    /// </summary>
    private async Task<(List<InternalNewsAudience> Audiences, List<ProductBlockModel> Blocks, InternalNewsResult Error)> PreparePublishAsync(
        InternalNewsPost post, PublisherScope scope, DateTimeOffset goLiveAt)
    {
        // An expiry exactly equal to the go-live time is also rejected.
        if (post.ExpiresAt.HasValue && post.ExpiresAt.Value <= goLiveAt)
            return (null, null, InternalNewsResult.Invalid("Ngày tự lưu trữ của bài không sau thời điểm đăng — sửa hoặc bỏ trống ngày tự lưu trữ rồi đăng lại."));

        var audiences = await _audiences.Query()
            .Where(a => a.PostId == post.Id)
            .ToListAsync();
        if (audiences.Count == 0) return (null, null, InternalNewsResult.Invalid("Bài chưa chọn đối tượng nhận — chọn ít nhất một nhóm, đơn vị hoặc người."));
        // Stored audience rows are rechecked against the post's AudienceScope and the publisher's
        // scope; the Forbidden flag decides between a forbidden result and an invalid one.
        var check = await CheckAudiencesAsync(InternalNewsAudienceRules.ToModels(audiences), post.AudienceScope, scope);
        if (!check.IsOk) return (null, null, check.Forbidden ? InternalNewsResult.Forbidden(check.Error) : InternalNewsResult.Invalid(check.Error));

        // Blocks are reloaded from storage and sanitized again, so the checks use what is actually
        // saved, not client input.
        var blocks = Sanitized(await LoadBlockRowsAsync(post.Id));
        // The publish composition rule runs only when the block validation passed.
        var error = await ValidateBlocksAsync(post.Id, blocks)
            ?? BlockHostProfiles.InternalNews.ValidatePublishComposition(blocks.Select(b => b.BlockType));
        if (error != null) return (null, null, InternalNewsResult.Invalid("Chưa đăng được — " + error));
        return (audiences, blocks, null);
    }

    private async Task<InternalNewsResult> PublishNowAsync(
        InternalNewsPost post, InternalNewsPostVersion expected, List<ProductBlockModel> blocks,
        List<InternalNewsAudience> audiences, InternalNewsActor actor, bool notifyAgain)
    {
        var now = DateTimeHelper.CurrentTime();
        // The published snapshot is serialized and fingerprinted so the stored copy can be
        // compared later.
        var published = blocks.Select(ToPublished).ToList();
        // A post counts as first published when PublishedAt has never been set.
        var firstPublish = !post.PublishedAt.HasValue;
        var writes = new InternalNewsPublishWrite(
            PublishedBlocks.Serialize(published), PublishedBlocks.Fingerprint(published),
            now, actor.UserId, actor.UserName, firstPublish);
        if (!await _store.TryPublishAsync(post.Id, expected, writes)) return ChangedMeanwhile(post.Id);

        var result = InternalNewsResult.Ok(post.Id, firstPublish ? "Đã đăng bài" : "Đã đăng lại bài");
        // A first publish follows the post's NotifyOnPublish setting; a republish follows the
        // caller's notifyAgain flag.
        if (firstPublish ? post.NotifyOnPublish : notifyAgain)
        {
            var (notified, audienceCount) = await NotifyAsync(post, audiences);
            result.NotifiedCount = notified;
            // Failed notifications never undo the publish; for example, 3 of 10 sent appends a
            // partial notice, and 0 sent appends a separate one.
            if (notified < audienceCount)
                result.Message += notified == 0
                    ? " — chưa gửi được chuông thông báo, bài vẫn đã đăng."
                    : $" — mới gửi được chuông cho {notified}/{audienceCount} người (phần còn lại lỗi, xem log), bài vẫn đã đăng.";
        }
        return result;
    }

    #endregion
}
