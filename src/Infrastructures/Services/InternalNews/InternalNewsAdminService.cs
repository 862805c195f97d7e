/*
 * Lets publishers manage internal news posts: list them, load one for editing, preview it as
 * readers would see it, and create or update it along with its audiences. Each public entry point
 * first builds a publisher scope for the actor. Unless that scope can publish everything, the
 * actor only sees and edits their own posts. Saving runs every check before any write. It then
 * writes the post and replaces its audience rows inside one transaction. A scheduled post whose
 * audience or scope changes is first sent back to draft through the post store, guarded by a
 * version token.
 */
using System.Linq.Expressions;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Items.InternalNews;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Models.InternalNews;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.Services.Cms;
using Soldevel.BackEnd.Infrastructures.Services.Notifications;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.InternalNews;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews;

public partial class InternalNewsAdminService : IInternalNewsAdminService
{
    private const string NotFoundMessage = "Không tìm thấy bài hoặc bạn không quản lý bài này.";
    public const int MaxBlocks = 60;
    /// <summary>
    /// Together with SystemUserName, this is the update stamp for changes the system makes to a
    /// post itself, rather than a signed-in user.
    /// </summary>
    public const int SystemUserId = 0;
    public const string SystemUserName = "bang-tin-lich-dang";

    private readonly IRepository<Lada.Framework.Data.Domains.InternalNews.InternalNewsPost> _posts;
    private readonly IRepository<InternalNewsBlock> _blocks;
    private readonly IRepository<InternalNewsAudience> _audiences;
    private readonly IRepository<InternalNewsRead> _reads;
    private readonly IRepository<InternalNewsFile> _files;
    private readonly IRepository<Permission> _permissions;
    private readonly IRepository<Agency> _agencies;
    private readonly IUserRepository<Lada.Framework.Data.Domains.Identity.User> _users;
    private readonly IViewerContextBuilder _contexts;
    private readonly IInternalNewsPostStore _store;
    private readonly IBlockValidationContextFactory _blockContextFactory;
    private readonly IInternalNewsHtmlSanitizer _sanitizer;
    private readonly INotificationService _notifications;
    private readonly ILogger<InternalNewsAdminService> _logger;

    /// <summary>
    /// A post matches only if it is a draft and both UpdatedBy and UpdatedByUserName carry the
    /// system values. A draft last saved by a real user, or a post in any other status, never
    /// matches.
    /// </summary>
    public static bool IsScheduleCancelledBySystem(Lada.Framework.Data.Domains.InternalNews.InternalNewsPost post)
        => post.Status == InternalNewsStatus.Draft
           && post.UpdatedBy == SystemUserId
           && post.UpdatedByUserName == SystemUserName;

    public InternalNewsAdminService(
        IRepository<Lada.Framework.Data.Domains.InternalNews.InternalNewsPost> posts,
        IRepository<InternalNewsBlock> blocks,
        IRepository<InternalNewsAudience> audiences,
        IRepository<InternalNewsRead> reads,
        IRepository<InternalNewsFile> files,
        IRepository<Permission> permissions,
        IRepository<Agency> agencies,
        IUserRepository<Lada.Framework.Data.Domains.Identity.User> users,
        IViewerContextBuilder contexts,
        IInternalNewsPostStore store,
        IBlockValidationContextFactory blockContextFactory,
        IInternalNewsHtmlSanitizer sanitizer,
        INotificationService notifications,
        ILogger<InternalNewsAdminService> logger)
    {
        _posts = posts;
        _blocks = blocks;
        _audiences = audiences;
        _reads = reads;
        _files = files;
        _permissions = permissions;
        _agencies = agencies;
        _users = users;
        _contexts = contexts;
        _store = store;
        _blockContextFactory = blockContextFactory;
        _sanitizer = sanitizer;
        _notifications = notifications;
        _logger = logger;
    }

    public BlockProfileItem GetBlockProfile() => BlockProfileItem.From(BlockHostProfiles.InternalNews);

    public async Task<SmartTableResult<InternalNewsAdminListItem>> SearchAsync(SmartTableParam param, InternalNewsActor actor)
    {
        var scope = await _contexts.BuildPublisherScopeAsync(actor.UserId, actor.UserName);
        // An actor without the manage right gets an empty page instead of an error.
        if (!scope.CanManage) return new SmartTableResult<InternalNewsAdminListItem> { Items = new List<InternalNewsAdminListItem>() };

        IQueryable<Lada.Framework.Data.Domains.InternalNews.InternalNewsPost> query = _posts.Query();
        if (!scope.CanPublishAll) query = query.Where(p => p.AuthorId == scope.UserId);

        JObject predicate = param?.Search?.PredicateObject;
        // Status and kind are compared as the enum's integer value. When the helper returns null
        // for a key, that filter is skipped.
        if (ReadInt(predicate, "status") is { } status) query = query.Where(p => (int)p.Status == status);
        if (ReadInt(predicate, "kind") is { } kind) query = query.Where(p => (int)p.Kind == kind);
        // The keyword key takes precedence over globalSearch. A keyword that is only whitespace
        // applies no title filter.
        var keyword = ReadString(predicate, "keyword") ?? ReadString(predicate, "globalSearch");
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            var value = keyword.Trim();
            query = query.Where(p => p.Title.Contains(value));
        }

        // The code reads param with null-conditionals above, so a null param is valid and replaced
        // here. With no sort predicate, the most recently updated posts come first.
        param ??= new SmartTableParam();
        if (string.IsNullOrWhiteSpace(param.Sort?.Predicate)) param.Sort = new Sort { Predicate = "UpdatedTime", Reverse = true };

        var result = await query.ToSmartTableResultAsync(param, p => p.ToAdminListItem());
        // Author and read data are filled only for the items on the returned page.
        await FillAuthorsAndReadsAsync(result.Items);
        return result;
    }

    public async Task<InternalNewsAdminDetailItem?> GetAsync(int postId, InternalNewsActor actor)
    {
        // Returns null both when the post is missing and when the actor cannot manage it.
        var (post, _) = await LoadManageableAsync(postId, actor);
        if (post == null) return null;

        var item = post.ToAdminDetailItem();
        await FillAuthorsAndReadsAsync([item]);

        // Ordering by Id keeps the audience list in insertion order on every load.
        var audiences = await _audiences.Query().Where(a => a.PostId == postId).OrderBy(a => a.Id).ToListAsync();
        item.Audiences = await DescribeAudiencesAsync(audiences);

        var blocks = await LoadBlockRowsAsync(postId);
        item.Blocks = blocks.Select(ToModel).ToList();
        item.DraftVersion = DraftVersion(blocks);
        var publishedBlocks = PublishedBlocks.TryDeserialize(post.PublishedBlocksJson);
        // This only applies to published posts. The flag is true when the stored published
        // snapshot is missing or cannot be read, or when the sanitized draft blocks differ from
        // it. Comparing sanitized blocks means markup the sanitizer would strip does not count as
        // a change.
        item.HasUnpublishedChanges = post.Status == InternalNewsStatus.Published
            && (publishedBlocks == null || !PublishedBlocks.SameContent(publishedBlocks, Sanitized(blocks).Select(ToPublished)));

        var files = await _files.Query().Where(f => f.PostId == postId).OrderBy(f => f.Id).ToListAsync();
        item.Files = files.Select(f => f.ToItem()).ToList();
        return item;
    }

    public async Task<InternalNewsDetailItem?> PreviewAsync(int postId, InternalNewsActor actor)
    {
        var (post, _) = await LoadManageableAsync(postId, actor);
        if (post == null) return null;

        var item = post.ToDetailItem();
        item.IsPinned = IsPinnedNow(post, DateTimeHelper.CurrentTime());
        item.AuthorName = (await AuthorNamesAsync([post.AuthorId])).GetValueOrDefault(post.AuthorId, string.Empty);
        // The preview shows the current draft blocks after sanitizing, not the published snapshot.
        var blocks = Sanitized(await LoadBlockRowsAsync(postId));
        item.Blocks = blocks.Select(b => new InternalNewsBlockItem
        {
            BlockType = b.BlockType,
            Title = PublishedBlock.NormalizeTitle(b.Title),
            Payload = b.Payload,
            SortOrder = b.SortOrder
        }).ToList();
        // Only files that the blocks actually reference are listed.
        item.Files = await ReferencedFilesAsync(postId, item.Blocks.Select(b => (b.BlockType, b.Payload)));
        return item;
    }

    public async Task<InternalNewsResult> CreateOrUpdateAsync(InternalNewsPostModel model, InternalNewsActor actor)
    {
        if (model == null) return InternalNewsResult.Invalid("Thiếu dữ liệu bài.");

        var scope = await _contexts.BuildPublisherScopeAsync(actor.UserId, actor.UserName);
        if (!scope.CanManage) return InternalNewsResult.Forbidden("Bạn chưa được cấp quyền đăng bài lên bảng tin.");

        Lada.Framework.Data.Domains.InternalNews.InternalNewsPost? post = null;
        // An Id above zero means update. Zero or a negative Id creates a new post.
        if (model.Id > 0)
        {
            post = await _posts.Query().FirstOrDefaultAsync(p => p.Id == model.Id);
            // A missing post and one outside the actor's scope give the same NotFound result.
            if (post == null || !InternalNewsPostAccess.CanManagePost(post, scope))
                return InternalNewsResult.NotFound(NotFoundMessage);
        }

        // For scoped publishers, the audiences already on the post must fit their scope before any
        // edit is allowed.
        var existing = await CheckExistingAudiencesAsync(post, scope);
        if (existing != null) return existing;

        var info = await ValidateInfoAsync(model, post);
        if (info != null) return InternalNewsResult.Invalid(info);

        if (model.AudienceScope is { } scopeValue && !Enum.IsDefined(scopeValue))
            return InternalNewsResult.Invalid("Phạm vi bài không hợp lệ.");
        // The scope used is decided by the publisher scope from the requested value and the post's
        // current one. scopeChanged is always false for a new post.
        var audienceScope = scope.EffectiveAudienceScope(model.AudienceScope, post?.AudienceScope);
        var scopeChanged = post != null && post.AudienceScope != audienceScope;

        List<InternalNewsAudienceModel>? audiences = null;
        if (model.Audiences != null)
        {
            var (normalized, audienceError) = InternalNewsAudienceRules.Normalize(model.Audiences);
            if (audienceError != null) return InternalNewsResult.Invalid(audienceError);
            audiences = normalized;
        }

        // If the request sends audiences, those are checked. Otherwise, if the scope changed, the
        // stored rows are reloaded and checked against the new scope. For example, a request with
        // no audiences that moves a post to a narrower scope re-checks its existing rows against
        // that scope. With neither, nothing is checked.
        var rowsToCheck = audiences ?? (scopeChanged
            ? InternalNewsAudienceRules.ToModels(await _audiences.Query().Where(a => a.PostId == post!.Id).ToListAsync())
            : null);
        if (rowsToCheck != null)
        {
            var check = await CheckAudiencesAsync(rowsToCheck, audienceScope, scope);
            // A scope violation becomes Forbidden. Any other audience problem becomes Invalid.
            if (!check.IsOk)
                return check.Forbidden ? InternalNewsResult.Forbidden(check.Error) : InternalNewsResult.Invalid(check.Error);
        }

        // Changing who can see a scheduled post cancels its schedule and returns it to a draft.
        var now = DateTimeHelper.CurrentTime();
        var message = "Đã lưu bài";
        if (post is { Status: InternalNewsStatus.Scheduled } && (audiences != null || scopeChanged))
        {
            // The unpublish call passes the post's version. If the post changed since it was
            // loaded, the call fails and a ChangedMeanwhile result is returned before anything
            // else is written. This step runs before the transaction below is opened.
            if (!await _store.TryUnpublishAsync(post.Id, InternalNewsPostVersion.Of(post), now,
                    actor.UserId, actor.UserName))
                return ChangedMeanwhile(post.Id);
            message = "Đã lưu bài — đối tượng hoặc phạm vi đổi nên lịch đăng đã huỷ, bài về nháp. Hẹn giờ lại khi sẵn sàng.";
        }

        // The transaction covers the post insert or update and the audience replacement, so they
        // are committed together.
        await using var transaction = _posts.BeginTransaction();
        if (post == null)
        {
            post = model.ApplyTo(new Lada.Framework.Data.Domains.InternalNews.InternalNewsPost());
            // A new post always starts as a draft owned by the actor, whatever status the model
            // carries.
            post.Status = InternalNewsStatus.Draft;
            post.AuthorId = actor.UserId;
            post.AudienceScope = audienceScope;
            // When no audiences were sent, the summary is left null.
            post.AudienceSummary = audiences == null ? null : await SummarizeAsync(audienceScope, audiences);
            Stamp(post, actor, now, creating: true);
            await _posts.InsertAsync(post);
        }
        else
        {
            model.ApplyTo(post);
            post.AudienceScope = audienceScope;
            // The summary is recomputed only when audience rows were checked, meaning audiences
            // were sent or the scope changed. Otherwise the stored summary is kept.
            if (rowsToCheck != null) post.AudienceSummary = await SummarizeAsync(audienceScope, rowsToCheck);
            Stamp(post, actor, now, creating: false);
            await _posts.UpdateAsync(post);
        }

        if (audiences != null)
        {
            // Audiences are replaced wholesale: every current row is removed and the normalized
            // set inserted. An empty list leaves the post with no audience rows.
            var current = await _audiences.QueryAll().Where(a => a.PostId == post.Id).ToListAsync();
            if (current.Count > 0) await _audiences.RemoveAsync(current);
            var rows = InternalNewsAudienceRules.ToRows(audiences, post.Id);
            foreach (var row in rows) Stamp(row, actor, now, creating: true);
            if (rows.Count > 0) await _audiences.InsertAsync(rows);
        }

        await transaction.CommitAsync();
        return InternalNewsResult.Ok(post.Id, message);
    }

    private async Task<InternalNewsResult?> CheckExistingAudiencesAsync(
        Lada.Framework.Data.Domains.InternalNews.InternalNewsPost? post, PublisherScope scope)
    {
        // Null means saving may continue. New posts and publish-all scopes skip this check.
        if (post == null || scope.CanPublishAll) return null;

        var rows = await _audiences.Query().Where(a => a.PostId == post.Id).ToListAsync();
        // Rows are checked against the post's stored scope, not the requested one. Any failure is
        // reported as Forbidden, whatever the check's own reason.
        var existing = await CheckAudiencesAsync(InternalNewsAudienceRules.ToModels(rows), post.AudienceScope, scope);
        return existing.IsOk ? null : InternalNewsResult.Forbidden(
            "Bài này đang có đối tượng ngoài phạm vi của bạn (người đăng mức công ty đã đặt) — chỉ người đăng mức công ty sửa được.");
    }
}
