using Soldevel.BackEnd.Infrastructures.DTO.Items.InternalNews;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Models.InternalNews;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.Services.Cms;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Domains.InternalNews;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews;

/// <summary>Quản lý bài đăng Bảng tin: thu hồi, lưu trữ, đăng theo lịch, gửi chuông người nhận và khối nội dung của bài.</summary>
public partial class InternalNewsAdminService : IInternalNewsAdminService
{
    /// <summary>Gửi chuông cho người nhận của bài vừa đăng, theo lô 1000 người — trả (số đã gửi, tổng người nhận).
    /// Không tính được người nhận → (0, 1); lô lỗi thì dừng, giữ số đã gửi.</summary>
    private async Task<(int Sent, int Total)> NotifyAsync(InternalNewsPost post, IReadOnlyCollection<InternalNewsAudience> audiences)
    {
        List<int> recipients;
        try
        {
            recipients = await ResolveRecipientsAsync(post.AudienceScope, audiences);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[InternalNews] Đăng bài {PostId} xong nhưng không tính được người nhận chuông", post.Id);
            return (0, 1);
        }

        var data = new Dictionary<string, string>
        {
            ["PostId"] = post.Id.ToString(),
            ["type"] = "INTERNAL_NEWS_PUBLISHED"
        };
        var content = string.IsNullOrWhiteSpace(post.Summary)
            ? EnumHelper.GetDescription(post.Kind) + " mới trên Bảng tin — bấm để xem."
            : post.Summary;

        var sent = 0;
        foreach (var batch in InternalNewsNotifyBatches.Split(recipients, 1000))
        {
            try
            {
                await _notifications.SendToUsersAsync("INTERNAL_NEWS_PUBLISHED", batch, data, post.Title, content);
                sent += batch.Count;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[InternalNews] Bài {PostId}: gửi chuông lỗi sau {Sent}/{Total} người", post.Id, sent, recipients.Count);
                break;
            }
        }

        return (sent, recipients.Count);
    }

    /// <summary>Thu hồi bài về nháp (bài đang hẹn giờ thì huỷ hẹn giờ).</summary>
    public async Task<InternalNewsResult> UnpublishAsync(int postId, InternalNewsActor actor)
    {
        var (post, _) = await LoadManageableAsync(postId, actor);
        if (post == null)
        {
            return InternalNewsResult.NotFound(NotFoundMessage);
        }

        if (post.Status == InternalNewsStatus.Draft)
        {
            return InternalNewsResult.Invalid("Bài đang là nháp.");
        }

        var applied = await _store.TryUnpublishAsync(postId, InternalNewsPostVersion.Of(post), DateTimeHelper.CurrentTime(), actor.UserId, actor.UserName);
        return applied
            ? InternalNewsResult.Ok(postId, post.Status == InternalNewsStatus.Scheduled ? "Đã huỷ hẹn giờ" : "Đã thu hồi bài về nháp")
            : ChangedMeanwhile(postId);
    }

    /// <summary>Lưu trữ thủ công — chỉ bài đang đăng.</summary>
    public async Task<InternalNewsResult> ArchiveAsync(int postId, InternalNewsActor actor)
    {
        var (post, _) = await LoadManageableAsync(postId, actor);
        if (post == null)
        {
            return InternalNewsResult.NotFound(NotFoundMessage);
        }

        if (post.Status != InternalNewsStatus.Published)
        {
            return InternalNewsResult.Invalid("Chỉ lưu trữ được bài đang đăng.");
        }

        var applied = await _store.TryArchiveAsync(postId, InternalNewsStatus.Published, DateTimeHelper.CurrentTime(), actor.UserId, actor.UserName);
        return applied
            ? InternalNewsResult.Ok(postId)
            : ChangedMeanwhile(postId);
    }

    /// <summary>Đăng mọi bài đã tới giờ trong lịch đăng — trả số bài đăng được.</summary>
    public async Task<int> PublishDueAsync(DateTimeOffset now)
    {
        var published = 0;
        foreach (var id in await ListDuePostIdsAsync(now))
        {
            var applied = await PublishScheduledAsync(id, now);
            if (applied)
            {
                published++;
            }
        }

        return published;
    }

    /// <summary>Bài đã tới giờ đăng trong lịch đăng (Scheduled + PublishAt quá hạn) — id theo PublishAt, cũ trước.</summary>
    public async Task<List<int>> ListDuePostIdsAsync(DateTimeOffset now)
    {
        return await _posts.Query()
            .Where(p => (int)p.Status == (int)InternalNewsStatus.Scheduled && p.PublishAt != null && p.PublishAt <= now)
            .OrderBy(p => p.PublishAt)
            .Select(p => p.Id)
            .ToListAsync();
    }

    /// <summary>Tự đăng 1 bài Scheduled tới giờ. Người đăng là người đặt lịch (ScheduledBy, không có thì AuthorId);
    /// bài không qua được kiểm tra trước khi đăng thì đưa về nháp.</summary>
    public async Task<bool> PublishScheduledAsync(int postId, DateTimeOffset now)
    {
        var post = await _posts.Query().FirstOrDefaultAsync(p => p.Id == postId);
        if (post == null || post.Status != InternalNewsStatus.Scheduled || post.PublishAt is null || post.PublishAt > now)
        {
            return false;
        }

        // Người đã đặt lịch đăng — bài chưa có ScheduledBy thì lấy AuthorId; phạm vi tính theo quyền hiện tại của người đó.
        var schedulerId = post.ScheduledBy ?? post.AuthorId;
        var schedulerName = await _users.Query().Where(u => u.Id == schedulerId).Select(u => u.UserName).FirstOrDefaultAsync()
                         ?? SystemUserName;
        var scope = await _contexts.BuildPublisherScopeAsync(schedulerId, schedulerName);

        var (schedAudiences, schedBlocks, failure) = await PreparePublishAsync(post, scope, now);
        if (failure != null)
        {
            _logger.LogWarning("[InternalNews] Bài {PostId} tới giờ đăng nhưng không đăng được ({Message}) — đưa về nháp", post.Id, failure.Message);
            await _store.TryUnpublishAsync(post.Id, InternalNewsPostVersion.Of(post), now, 0, SystemUserName);
            return false;
        }

        var result = await PublishNowAsync(post, InternalNewsPostVersion.Of(post), schedBlocks!, schedAudiences!,
            new InternalNewsActor(schedulerId, schedulerName), false);
        return result.Result == Result.Ok;
    }

    /// <summary>Lưu trữ bài Published đã quá ExpiresAt. Trả số bài lưu trữ trong lần này.</summary>
    public async Task<int> ArchiveExpiredAsync(DateTimeOffset now)
    {
        var ids = await _posts.Query()
            .Where(p => (int)p.Status == (int)InternalNewsStatus.Published && p.ExpiresAt != null && p.ExpiresAt <= now)
            .Select(p => p.Id)
            .ToListAsync();

        var archived = 0;
        foreach (var id in ids)
        {
            var applied = await _store.TryArchiveAsync(id, InternalNewsStatus.Published, now, 0, SystemUserName);
            if (applied)
            {
                archived++;
            }
        }

        return archived;
    }

    /// <summary>Trạng thái bài đổi giữa lúc tải trang và lúc bấm.</summary>
    private static InternalNewsResult ChangedMeanwhile(int postId)
    {
        return new InternalNewsResult
        {
            Result = Result.Invalid,
            Id = postId,
            Message = "Bài vừa được người khác (hoặc lịch đăng) đổi trạng thái — tải lại rồi thử lại."
        };
    }

    /// <summary>Ước tính số người nhận của phạm vi + đối tượng đang chọn trước khi lưu — hiển thị "≈ N người".</summary>
    public async Task<InternalNewsRecipientCountResult> PreviewRecipientCountAsync(
        IReadOnlyList<InternalNewsAudienceModel> audiences,
        InternalNewsAudienceScope? audienceScope, InternalNewsActor actor)
    {
        var scope = await _contexts.BuildPublisherScopeAsync(actor.UserId, actor.UserName);

        var (normalized, scopeError) = InternalNewsAudienceRules.Normalize(audiences);
        if (scopeError != null)
        {
            return new InternalNewsRecipientCountResult { Result = Result.Invalid, Message = scopeError };
        }

        if (audienceScope is { } requested && !Enum.IsDefined(typeof(InternalNewsAudienceScope), requested))
        {
            return new InternalNewsRecipientCountResult { Result = Result.Invalid, Message = "Phạm vi bài không hợp lệ." };
        }

        var effective = scope.EffectiveAudienceScope(audienceScope);
        var check = await CheckAudiencesAsync(normalized, effective, scope);
        if (!check.IsOk)
        {
            return new InternalNewsRecipientCountResult
            {
                Result = Result.Invalid,
                IsForbidden = check.Forbidden,
                Message = check.Error
            };
        }

        var count = (await ResolveRecipientsAsync(effective, InternalNewsAudienceRules.ToRows(normalized, 0))).Count;
        return new InternalNewsRecipientCountResult
        {
            Result = Result.Ok,
            Count = count,
            Message = $"≈ {count} người"
        };
    }

    /// <summary>Bài người dùng được quản lý — không có quyền quản lý, id không hợp lệ hoặc bài ngoài phạm vi thì post = null.</summary>
    private async Task<(InternalNewsPost? Post, PublisherScope Scope)> LoadManageableAsync(int postId, InternalNewsActor actor)
    {
        var scope = await _contexts.BuildPublisherScopeAsync(actor.UserId, actor.UserName);
        if (!scope.CanManage || postId <= 0)
        {
            return (null, scope);
        }

        var post = await _posts.Query().FirstOrDefaultAsync(p => p.Id == postId);
        return post != null && InternalNewsPostAccess.CanManagePost(post, scope)
            ? (post, scope)
            : (null, scope);
    }

    /// <summary>Các khối của bài theo SortOrder, rồi theo Id.</summary>
    private Task<List<InternalNewsBlock>> LoadBlockRowsAsync(int postId)
    {
        return _blocks.Query()
            .Where(b => b.PostId == postId)
            .OrderBy(b => b.SortOrder)
            .ThenBy(b => b.Id)
            .ToListAsync();
    }

    private static ProductBlockModel ToModel(InternalNewsBlock b)
    {
        return new ProductBlockModel
        {
            Id = b.Id,
            BlockType = b.BlockType,
            Title = b.Title,
            Payload = b.Payload,
            SortOrder = b.SortOrder
        };
    }

    /// <summary>Khối → model, payload đã qua bộ lọc HTML.</summary>
    private List<ProductBlockModel> Sanitized(IEnumerable<InternalNewsBlock> rows)
    {
        return rows.Select(b =>
        {
            var model = ToModel(b);
            model.Payload = _sanitizer.SanitizeBlockPayload(b.BlockType, b.Payload);
            return model;
        }).ToList();
    }

    private static PublishedBlock ToPublished(ProductBlockModel b)
    {
        return PublishedBlock.FromDraft(b.Id, b.BlockType, b.Title, b.Payload, b.SortOrder);
    }

    /// <summary>Dấu vân tay của bản nháp hiện tại các khối.</summary>
    private static string DraftVersion(IEnumerable<InternalNewsBlock> rows)
    {
        return PublishedBlocks.Fingerprint(rows.Select(b => PublishedBlock.FromDraft(b.Id, b.BlockType, b.Title, b.Payload, b.SortOrder)));
    }

    /// <summary>Bài ghim có còn ở trên cùng Bảng tin tại thời điểm xét — pin không hạn (PinnedUntil = null) ghim
    /// đến khi bỏ thủ công.</summary>
    internal static bool IsPinnedNow(InternalNewsPost post, DateTimeOffset now)
    {
        return post.IsPinned && (post.PinnedUntil == null || post.PinnedUntil > now);
    }

    /// <summary>File mà các khối tham chiếu → item, chỉ file thuộc bài (file của bài khác bỏ qua).</summary>
    private async Task<List<InternalNewsFileItem>> ReferencedFilesAsync(
        int postId, IEnumerable<(ProductBlockType type, string payload)> blocks)
    {
        var ids = blocks.SelectMany(b => ProductBlockPayloadValidator.CollectFileRefs(b.type, b.payload))
            .Select(r => r.FileId).Distinct().ToList();
        if (ids.Count == 0)
        {
            return [];
        }

        var files = await _files.Query().Where(f => f.PostId == postId && ids.Contains(f.Id)).ToListAsync();
        return files.Select(f => f.ToItem()).ToList();
    }
}
