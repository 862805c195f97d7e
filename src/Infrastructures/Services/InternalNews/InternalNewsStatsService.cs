/*
 * Builds read statistics for one published post. LoadAsync first checks that the actor's roles
 * allow viewing stats, then loads the post and resolves its current recipients through the admin
 * service. It joins those recipients with their read records and with agency and permission names
 * to produce sorted per-person rows and a count of readers outside the audience. GetAsync,
 * PeopleAsync and ExportAsync each run that full load again on every call and then summarise,
 * filter and page, or export the same snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lada.Framework.Data.Domains.InternalNews;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.InternalNews;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews;

public class InternalNewsStatsService : IInternalNewsStatsService
{
    /// <summary>
    /// Failure messages that LoadAsync returns when the actor lacks the stats role or the post is
    /// missing or unpublished.
    /// </summary>
    public const string ForbiddenMessage = "Chỉ người được giao quyền xem thống kê bảng tin mới xem được mục này.";
    public const string NotFoundMessage = "Không tìm thấy bài, hoặc bài chưa đăng lần nào nên chưa có thống kê.";

    private readonly IRepository<InternalNewsPost> _posts;
    private readonly IRepository<InternalNewsAudience> _audiences;
    private readonly IRepository<InternalNewsRead> _reads;
    private readonly IRepository<Lada.Framework.Data.Domains.Categories.Agency> _agencies;
    private readonly IRepository<Lada.Framework.Data.Domains.Identity.Permission> _permissions;
    private readonly IUserRepository<Lada.Framework.Data.Domains.Identity.User> _users;
    private readonly IUserRoleResolver _roleResolver;
    private readonly IInternalNewsAdminService _admin;

    public InternalNewsStatsService(
        IRepository<InternalNewsPost> posts,
        IRepository<InternalNewsAudience> audiences,
        IRepository<InternalNewsRead> reads,
        IRepository<Lada.Framework.Data.Domains.Categories.Agency> agencies,
        IRepository<Lada.Framework.Data.Domains.Identity.Permission> permissions,
        IUserRepository<Lada.Framework.Data.Domains.Identity.User> users,
        IUserRoleResolver roleResolver,
        IInternalNewsAdminService admin)
    {
        _posts = posts;
        _audiences = audiences;
        _reads = reads;
        _agencies = agencies;
        _permissions = permissions;
        _users = users;
        _roleResolver = roleResolver;
        _admin = admin;
    }

    /// <summary>
    /// A failed load short-circuits. Otherwise the snapshot is projected into totals by ToItem.
    /// </summary>
    public async Task<InternalNewsStatsOutcome<InternalNewsStatsItem>> GetAsync(int postId, InternalNewsActor actor)
    {
        var (snapshot, error) = await LoadAsync(postId, actor);
        return error != null
            ? InternalNewsStatsOutcome<InternalNewsStatsItem>.Fail(error)
            : InternalNewsStatsOutcome<InternalNewsStatsItem>.Ok(snapshot.ToItem());
    }

    public async Task<InternalNewsStatsOutcome<SmartTableResult<InternalNewsStatsPersonItem>>> PeopleAsync(
        int postId,
        InternalNewsStatsPeopleQuery query,
        InternalNewsActor actor)
    {
        // The filter is validated before LoadAsync, so an unknown status fails as Invalid without
        // any role check or database query, even for actors who would be forbidden.
        if (!InternalNewsStatsCalculator.IsKnownStatus(query.Status))
        {
            return InternalNewsStatsOutcome<SmartTableResult<InternalNewsStatsPersonItem>>.Fail(
                InternalNewsResult.Invalid("Bộ lọc danh sách không hợp lệ."));
        }

        var (snapshot, error) = await LoadAsync(postId, actor);
        if (error != null)
        {
            return InternalNewsStatsOutcome<SmartTableResult<InternalNewsStatsPersonItem>>.Fail(error);
        }

        // QĐ-05: bộ lọc áp dụng đúng trên danh sách đã tính theo lần đăng hiện tại.
        var filtered = InternalNewsStatsCalculator.Filter(
            snapshot.People,
            query.Status,
            query.AgencyId,
            query.Keyword);

        // The page size is clamped to 1..100 and the page number to at least 1. With 45 filtered
        // rows, PageSize 20 and Page 3, the query skips 40 and takes 5, and NumberOfPages is
        // ceil(45/20) = 3. A page past the end returns empty Items with correct totals.
        var pageSize = Math.Clamp(query.PageSize, 1, 100);
        var page = Math.Max(query.Page, 1);
        return InternalNewsStatsOutcome<SmartTableResult<InternalNewsStatsPersonItem>>.Ok(new SmartTableResult<InternalNewsStatsPersonItem>
        {
            Items = filtered.Skip((page - 1) * pageSize).Take(pageSize).ToList(),
            TotalRecord = filtered.Count,
            NumberOfPages = (int)Math.Ceiling(filtered.Count / (double)pageSize)
        });
    }

    public async Task<InternalNewsStatsOutcome<InternalNewsStatsFile>> ExportAsync(int postId, InternalNewsActor actor)
    {
        var (snapshot, error) = await LoadAsync(postId, actor);
        if (error != null)
        {
            return InternalNewsStatsOutcome<InternalNewsStatsFile>.Fail(error);
        }

        var item = snapshot.ToItem();
        // The workbook is built from the unfiltered People list, so the export always covers every
        // recipient regardless of any list filters.
        var bytes = InternalNewsStatsExcelBuilder.Build(item, snapshot.People);
        // The timestamp is shown at a fixed UTC+7 offset. For example, a ComputedAt of 01:30 UTC
        // gives a stamp ending in 0830.
        var stamp = item.ComputedAt.ToOffset(TimeSpan.FromHours(7)).ToString("yyyyMMdd-HHmm");
        var fileName = $"ThongKeDoc-BangTin-{postId}-{stamp}.xlsx";
        return InternalNewsStatsOutcome<InternalNewsStatsFile>.Ok(
            new InternalNewsStatsFile(bytes, fileName, snapshot.People.Count));
    }

    /// <summary>
    /// Holds one computation: the post, its per-person rows, the count of readers outside the
    /// audience, and when it was computed.
    /// </summary>
    private sealed record StatsSnapshot(
        InternalNewsPost Post,
        List<InternalNewsStatsPersonItem> People,
        int OutsideReadCount,
        DateTimeOffset ComputedAt)
    {
        /// <summary>
        /// Every count comes from People. TargetCount is the number of rows, while ReadCount and
        /// AcknowledgedCount count rows with a non-null timestamp.
        /// </summary>
        public InternalNewsStatsItem ToItem() => new()
        {
            PostId = Post.Id,
            Title = Post.Title,
            Status = Post.Status,
            StatusName = Post.Status.GetDescription(),
            RequireAcknowledgement = Post.RequireAcknowledgement,
            AudienceSummary = Post.AudienceSummary,
            PublishedAt = Post.PublishedAt,
            RepublishedAt = Post.RepublishedAt,
            TargetCount = People.Count,
            ReadCount = People.Count(p => p.FirstReadAt.HasValue),
            AcknowledgedCount = People.Count(p => p.AcknowledgedAt.HasValue),
            OutsideReadCount = OutsideReadCount,
            Agencies = InternalNewsStatsCalculator.ByAgency(People),
            ComputedAt = ComputedAt
        };
    }

    private async Task<(StatsSnapshot? Snapshot, InternalNewsResult? ErrorResult)> LoadAsync(int postId, InternalNewsActor actor)
    {
        // The role check comes first, so a forbidden actor learns nothing about whether the post
        // exists.
        var roles = await _roleResolver.GetRolesAsync(actor.UserId);
        if (!InternalNewsNavPermissions.CanViewStats(roles))
        {
            return (null, InternalNewsResult.Forbidden(ForbiddenMessage));
        }

        // Ids of zero or less skip the query. A post whose PublishedAt is null is reported as not
        // found, just like a missing one.
        var post = postId > 0
            ? await _posts.Query().FirstOrDefaultAsync(p => p.Id == postId && p.PublishedAt != null)
            : null;
        if (post == null)
        {
            return (null, InternalNewsResult.NotFound(NotFoundMessage));
        }

        var audiences = await _audiences.Query().Where(a => a.PostId == postId).ToListAsync();
        // Recipients are resolved from the post's current scope and audience rows, so the
        // statistics reflect today's audience rather than the one at publish time.
        var targetIds = await _admin.ResolveRecipientsAsync(post.AudienceScope, audiences);
        var targetSet = targetIds.ToHashSet();

        var reads = await _reads.Query()
            .Where(r => r.PostId == postId)
            .Select(r => new { r.UserId, r.FirstReadAt, r.AcknowledgedAt })
            .ToListAsync();
        // If a user has several read rows, only the first in the returned order is kept.
        var readMap = reads.GroupBy(r => r.UserId).ToDictionary(g => g.Key, g => g.First());

        // Only recipients with a matching user row become people, so a target id with no user is
        // left out of TargetCount.
        var users = await _users.Query().Where(u => targetIds.Contains(u.Id)).Select(u => new
        {
            u.Id,
            u.FullName,
            u.UserName,
            u.AgencyId,
            u.PermissionId
        }).ToListAsync();

        // Agencies with a blank name get a generated label built from their id.
        var agencyNames = await _agencies.Query()
            .Select(a => new { a.Id, a.Name })
            .ToDictionaryAsync(a => a.Id, a => string.IsNullOrWhiteSpace(a.Name) ? $"Đơn vị {a.Id}" : a.Name);
        var permissionNames = await _permissions.QueryAll()
            .Select(p => new { p.Id, p.Name })
            .ToDictionaryAsync(p => p.Id, p => p.Name);

        var people = users.Select(u =>
        {
            // An agency id is kept only if it exists in the loaded map. Otherwise the person is
            // grouped under the no-agency label.
            var agencyId = u.AgencyId.HasValue && agencyNames.ContainsKey(u.AgencyId.Value) ? u.AgencyId : (int?)null;
            readMap.TryGetValue(u.Id, out var read);
            return new InternalNewsStatsPersonItem
            {
                UserId = u.Id,
                FullName = !string.IsNullOrWhiteSpace(u.FullName) ? u.FullName : (u.UserName ?? string.Empty),
                UserName = u.UserName ?? string.Empty,
                AgencyId = agencyId,
                AgencyName = agencyId.HasValue ? agencyNames[agencyId.Value] : "Không thuộc đơn vị",
                PermissionName = u.PermissionId.HasValue ? permissionNames.GetValueOrDefault(u.PermissionId.Value) : null,
                FirstReadAt = read?.FirstReadAt,
                AcknowledgedAt = read?.AcknowledgedAt
            };
        }).ToList();
        // People are sorted in place before the snapshot is made, so paging and export share the
        // same order.
        InternalNewsStatsCalculator.SortPeople(people);

        // Counts distinct readers who are not current recipients, for example a user removed from
        // the audience after reading.
        var outsideReads = readMap.Keys.Count(id => !targetSet.Contains(id));
        // ComputedAt is taken after all queries have finished.
        return (new StatsSnapshot(post, people, outsideReads, DateTimeHelper.CurrentTime()), null);
    }
}
