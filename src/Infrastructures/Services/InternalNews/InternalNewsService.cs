/*
 * Serves the reader side of internal news. Every query starts from VisibleAsync, which keeps only
 * published posts and lets the visibility resolver filter them by the reader's audience context.
 * The feed applies optional filters and a default pinned-first order, then adds per-reader state
 * for the page. The detail view rebuilds the body from the published block snapshot and loads only
 * the files those blocks reference. Marking a post read or acknowledged first checks visibility
 * again and then delegates the write to the post store.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.InternalNews;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.Services.Cms;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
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

/// <summary>
/// Bảng tin phía người đọc: chỉ bài đang đăng mà người đọc thấy được theo
/// <see cref="InternalNewsVisibilityResolver"/>; nội dung là bản đã đăng, không phải bản soạn.
/// </summary>
public class InternalNewsService : IInternalNewsService
{
    /// <summary>
    /// Shared by MarkReadAsync and AcknowledgeAsync, so an invisible post and a missing one look
    /// identical to the caller.
    /// </summary>
    private const string NotFoundMessage = "Không tìm thấy bài.";

    private readonly IRepository<InternalNewsPost> _posts;
    private readonly IRepository<InternalNewsAudience> _audiences;
    private readonly IRepository<InternalNewsRead> _reads;
    private readonly IRepository<InternalNewsFile> _files;
    private readonly IUserRepository<User> _users;
    private readonly IViewerContextBuilder _contexts;
    private readonly IInternalNewsPostStore _store;
    private readonly IUserRoleResolver _roleResolver;

    public InternalNewsService(
        IRepository<InternalNewsPost> posts,
        IRepository<InternalNewsAudience> audiences,
        IRepository<InternalNewsRead> reads,
        IRepository<InternalNewsFile> files,
        IUserRepository<User> users,
        IViewerContextBuilder contexts,
        IInternalNewsPostStore store,
        IUserRoleResolver roleResolver)
    {
        _posts = posts;
        _audiences = audiences;
        _reads = reads;
        _files = files;
        _users = users;
        _contexts = contexts;
        _store = store;
        _roleResolver = roleResolver;
    }

    public async Task<SmartTableResult<InternalNewsFeedItem>> FeedAsync(SmartTableParam param, int userId)
    {
        // A null param is treated as default paging and sorting.
        param ??= new SmartTableParam();
        var query = await VisibleAsync(userId);

        // Filters come from the smart-table search JSON; with no search object the predicate is
        // null and every Read* helper returns null, so no filter applies.
        JObject predicate = param.Search?.PredicateObject;
        if (ReadInt(predicate, "kind") is { } kind) query = query.Where(p => (int)p.Kind == kind);
        // "keyword" takes precedence; "globalSearch" is used only when "keyword" is absent or
        // null.
        var keyword = ReadString(predicate, "keyword") ?? ReadString(predicate, "globalSearch");
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            var value = keyword.Trim();
            // The trimmed keyword matches title or summary; a null summary is guarded so only the
            // title is tested.
            query = query.Where(p => p.Title.Contains(value) || (p.Summary != null && p.Summary.Contains(value)));
        }
        // Only an explicit true filters; false, missing or unparsable values leave the query
        // unfiltered.
        if (ReadBool(predicate, "unreadOnly") == true)
            query = query.Where(p => !_reads.Query().Any(r => r.PostId == p.Id && r.UserId == userId));

        // Without a requested order, posts pinned now come first, then the latest (re)published.
        var now = DateTimeHelper.CurrentTime();
        // Example: a pinned post whose PinnedUntil is already past sorts with unpinned posts by
        // its republish or publish time.
        if (string.IsNullOrWhiteSpace(param.Sort?.Predicate))
            query = query
                .OrderByDescending(p => p.IsPinned && (p.PinnedUntil == null || p.PinnedUntil > now))
                .ThenByDescending(p => p.RepublishedAt ?? p.PublishedAt)
                .ThenByDescending(p => p.Id);

        // FillReaderStateAsync pairs items and posts by index, so this list is filled inside the
        // projection in the same order as the page items.
        var posts = new List<InternalNewsPost>();
        var result = await query.ToSmartTableResultAsync(param, p =>
        {
            posts.Add(p);
            return p.ToFeedItem();
        });
        await FillReaderStateAsync(result.Items.ToList(), posts, userId, now);
        return result;
    }

    public async Task<InternalNewsDetailItem?> GetByIdAsync(int postId, int userId)
    {
        var post = await FindVisibleAsync(postId, userId);
        if (post == null) return null;

        var now = DateTimeHelper.CurrentTime();
        var item = post.ToDetailItem();
        // Reuses the feed filler for author, pinning and read flags; the acknowledgement timestamp
        // is then read separately because the filler only sets a bool.
        await FillReaderStateAsync([item], [post], userId, now);
        var read = await _reads.Query().FirstOrDefaultAsync(r => r.PostId == postId && r.UserId == userId);
        item.AcknowledgedAt = read?.AcknowledgedAt;

        // The body comes from the published snapshot; a null or unreadable snapshot yields an
        // empty block list instead of an error.
        var published = PublishedBlocks.TryDeserialize(post.PublishedBlocksJson) ?? [];
        item.Blocks = published.OrderBy(b => b.SortOrder).Select(b => new InternalNewsBlockItem
        {
            BlockType = b.BlockType,
            Title = b.Title,
            Payload = b.Payload,
            SortOrder = b.SortOrder,
        }).ToList();

        // Only files the published blocks point at, and only files of this post.
        var fileIds = item.Blocks
            .SelectMany(b => ProductBlockPayloadValidator.CollectFileRefs(b.BlockType, b.Payload))
            .Select(r => r.FileId).Distinct().ToList();
        // With no referenced files the query is skipped and Files keeps whatever ToDetailItem set.
        if (fileIds.Count > 0)
        {
            var files = await _files.Query().Where(f => f.PostId == postId && fileIds.Contains(f.Id)).ToListAsync();
            item.Files = files.Select(f => f.ToItem()).ToList();
        }
        return item;
    }

    public async Task<InternalNewsResult> MarkReadAsync(int postId, int userId, string userName)
    {
        // Visibility is checked first so a user cannot mark a post they cannot see.
        var post = await FindVisibleAsync(postId, userId);
        if (post == null) return InternalNewsResult.NotFound(NotFoundMessage);

        // false records a plain read; AcknowledgeAsync passes true for the same store call.
        await _store.MarkReadAsync(postId, userId, userName, false, DateTimeHelper.CurrentTime());
        return InternalNewsResult.Ok(postId);
    }

    public async Task<InternalNewsResult> AcknowledgeAsync(int postId, int userId, string userName)
    {
        var post = await FindVisibleAsync(postId, userId);
        if (post == null) return InternalNewsResult.NotFound(NotFoundMessage);
        // Acknowledging is allowed only on posts flagged RequireAcknowledgement.
        if (!post.RequireAcknowledgement) return InternalNewsResult.Invalid("Bài này không cần xác nhận đã đọc.");

        await _store.MarkReadAsync(postId, userId, userName, true, DateTimeHelper.CurrentTime());
        return InternalNewsResult.Ok(postId, "Đã xác nhận đã đọc");
    }

    public async Task<int> UnreadCountAsync(int userId)
    {
        var query = await VisibleAsync(userId);
        // Counts visible published posts with no read row for this user, using the same test as
        // the feed's unreadOnly filter.
        return await query.CountAsync(p => !_reads.Query().Any(r => r.PostId == p.Id && r.UserId == userId));
    }

    public async Task<InternalNewsNavItem> NavAsync(int userId, string userName)
    {
        var roles = await _roleResolver.GetRolesAsync(userId);
        var scope = await _contexts.BuildPublisherScopeAsync(userId, userName);
        // Navigation rights come from the user's roles plus the agencies the user can manage as a
        // publisher.
        return InternalNewsNavPermissions.Resolve(roles, scope.ManageableAgencyIds);
    }

    /// <summary>Published posts the user sees.</summary>
    private async Task<IQueryable<InternalNewsPost>> VisibleAsync(int userId)
    {
        var viewer = await _contexts.BuildAsync(userId);
        return InternalNewsVisibilityResolver.WhereVisible(
            _posts.Query().Where(p => p.Status == InternalNewsStatus.Published),
            _audiences.Query(),
            viewer);
    }

    private async Task<InternalNewsPost?> FindVisibleAsync(int postId, int userId)
    {
        // Non-positive ids return null without building the viewer context or querying.
        if (postId <= 0) return null;
        return await (await VisibleAsync(userId)).FirstOrDefaultAsync(p => p.Id == postId);
    }

    /// <summary>Author names, pinning at this moment and the reader's read/acknowledge state.</summary>
    private async Task FillReaderStateAsync(IReadOnlyList<InternalNewsFeedItem> items, IReadOnlyList<InternalNewsPost> posts, int userId, DateTimeOffset now)
    {
        // An empty page skips both lookups.
        if (items.Count == 0) return;

        var authorIds = posts.Select(p => p.AuthorId).Distinct().ToList();
        var authors = (await _users.QueryAll()
                .Where(u => authorIds.Contains(u.Id))
                .Select(u => new { u.Id, u.FullName, u.UserName })
                .ToListAsync())
            .ToDictionary(u => u.Id, u => string.IsNullOrWhiteSpace(u.FullName) ? u.UserName ?? string.Empty : u.FullName);

        var postIds = posts.Select(p => p.Id).ToList();
        var reads = (await _reads.Query()
                .Where(r => r.UserId == userId && postIds.Contains(r.PostId))
                .Select(r => new { r.PostId, r.AcknowledgedAt })
                .ToListAsync())
            .ToDictionary(r => r.PostId);

        // items[i] and posts[i] describe the same post; this relies on the pairing built by the
        // callers.
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            var post = posts[i];
            item.AuthorName = authors.GetValueOrDefault(post.AuthorId, string.Empty);
            // Pinning uses the same now as the feed's sort, so the flag and the order agree.
            item.IsPinned = InternalNewsAdminService.IsPinnedNow(post, now);
            // Any read row counts as read; acknowledged also needs a non-null AcknowledgedAt.
            item.IsRead = reads.ContainsKey(post.Id);
            item.IsAcknowledged = reads.TryGetValue(post.Id, out var read) && read.AcknowledgedAt != null;
        }
    }

    private static int? ReadInt(JObject? search, string key)
    {
        // Key lookup ignores case, so "Kind" also matches "kind".
        var token = search?.GetValue(key, StringComparison.OrdinalIgnoreCase);
        if (token?.Type is null or JTokenType.Null) return null;
        // Integer tokens are cast directly; string tokens such as "3" are parsed, and "abc" gives
        // null.
        return token.Type == JTokenType.Integer
            ? (int)token
            : int.TryParse(token.ToString(), out var value) ? value : null;
    }

    private static string? ReadString(JObject? search, string key)
    {
        var token = search?.GetValue(key, StringComparison.OrdinalIgnoreCase);
        return token is null or { Type: JTokenType.Null } ? null : token.ToString();
    }

    private static bool? ReadBool(JObject? search, string key)
    {
        var token = search?.GetValue(key, StringComparison.OrdinalIgnoreCase);
        if (token?.Type is null or JTokenType.Null) return null;
        // Boolean tokens are cast; strings parse through bool.TryParse, so "True" and "false"
        // work, and anything else gives null.
        return token.Type == JTokenType.Boolean
            ? (bool)token
            : bool.TryParse(token.ToString(), out var value) ? value : null;
    }
}
