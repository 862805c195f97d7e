/*
 * Returns one page of agency profiles that the actor's scope can see, filtered and sorted from the
 * smart-table parameters. Each row carries its publish check, its nearest region from the agency
 * tree and its 30-day call clicks. The full agency tree is loaded once and used both for
 * region-descendant filtering and for the nearest-region lookup on each row.
 */
#region

using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO.SmartTable;
using Microsoft.EntityFrameworkCore;

#endregion

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public partial class AgencyProfileService : IAgencyProfileService
{
    #region Search

    public async Task<AgencyProfileResult<SmartTableResult<AgencyProfileSearchItem>>> Search(
        SmartTableParam? param, AgencyProfileActor actor)
    {
        var scope = await _scopeResolver.ResolveAsync(actor.UserId);
        scope.EnsureAny();
        var filter = AgencyProfileSearchFilter.From(param);

        // Every agency is pulled as a light node keyed by Id, so the tree walks below need no
        // further queries.
        var tree = (await _agencyRepo.Query().Select(a => new AgencyTreeNode
        {
            Id = a.Id, ParentId = a.ParentId,
            AgencyType = a.AgencyType, Name = a.Name
        }).ToListAsync()).ToDictionary(n => n.Id);

        // Left null when no region is requested, which tells Search to apply no region
        // restriction.
        int[]? under = null;
        if (filter.RegionId is { } regionId)
            under = AgencyProfileQueries.Descendants(
                    tree.Values.Select(n => (n.Id, n.ParentId)), regionId)
                .ToArray();

        var filtered = AgencyProfileQueries.Search(
            _profileRepo.Query(), _agencyRepo.QueryAll(), _locationRepo.Query(),
            filter, scope, under);
        var query = AgencyProfileQueries.Sort(filtered, param?.Sort);
        var pageSize = param?.Pagination?.PageSize ?? 0;
        // A missing or non-positive page size falls back to DefaultPageSize, and larger requests
        // are capped at MaxPageSize.
        var size = pageSize > 0 ? Math.Min(pageSize, MaxPageSize) : DefaultPageSize;
        var start = Math.Max(0, param?.Pagination?.Start ?? 0);

        Dictionary<int, AgencyPublishCheck> checks;
        int total;
        List<AgencyProfileSearchRow> rows;

        // This filter depends on BuildChecksAsync results rather than on the query, so every
        // matching row is loaded and checked before paging in memory. Rows with no check entry are
        // dropped, and total counts only the rows that cannot publish.
        if (filter.MissingPublishCondition)
        {
            var all = await query.ToListAsync();
            checks = await BuildChecksAsync(all.Select(r => r.AgencyId).ToArray());
            var gaps = all.Where(r => checks.TryGetValue(r.AgencyId, out var c) && !c.CanPublish).ToList();
            total = gaps.Count;
            rows = gaps.Skip(start).Take(size).ToList();
        }
        else
        {
            // The count runs on the unsorted query, and checks are built only for the current
            // page.
            total = await filtered.CountAsync();
            rows = await query.Skip(start).Take(size).ToListAsync();
            checks = await BuildChecksAsync(rows.Select(r => r.AgencyId).ToArray());
        }

        var calls = await CallClicks30dAsync(rows.Select(r => r.AgencyId).ToArray());

        // For example, total 45, size 20 and start 20 give 3 pages with From 21 and To 40, while
        // total 0 gives 0 pages and From 0.
        var numberOfPages = (int)Math.Ceiling(total / (double)size);
        var payload = new SmartTableResult<AgencyProfileSearchItem>
        {
            Items = rows.Select(r => ToSearchItem(r, checks.GetValueOrDefault(r.AgencyId),
                AgencyProfileQueries.NearestRegion(tree, r.ParentId),
                calls.GetValueOrDefault(r.AgencyId))).ToList(),
            TotalRecord = total,
            NumberOfPages = numberOfPages,
            From = total == 0 ? 0 : start + 1,
            To = Math.Min(start + size, total),
            LastPage = numberOfPages
        };
        return AgencyProfileResult<SmartTableResult<AgencyProfileSearchItem>>.Ok(payload);
    }

    #endregion

}
