/*
 * Builds provider-side queries for the agency profile grid and related lookups, plus two in-memory
 * walks over the agency parent tree. Search joins each profile to its agency, narrows by scope,
 * filters and keyword, and projects rows that Sort then orders with a fixed whitelist and a
 * tie-breaker. CoverageCounts and RouteCounts give per-agency counts for a page of agency ids, and
 * ServicePages lists product pages whose slug has the service prefix. NearestRegion and
 * Descendants work on nodes already in memory and do not touch the database.
 */
using System.Linq.Expressions;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Các queryable composition dùng chung provider-side cho Agency Profile Portal/CMS.
/// Mỗi quyết định visibility/scope phải đi qua đây, không lặp ad hoc theo controller.
/// </summary>
public static class AgencyProfileQueries
{
    /// <summary>
    /// ServicePages matches slugs that begin with this value, so changing it changes which URL
    /// records count as service pages.
    /// </summary>
    public const string ServiceSlugPrefix = "dich-vu/";

    /// <summary>
    /// Grid search. Scope/visibility enforce trên SQL, KHÔNG materialize rồi lọc memory.
    /// Sort whitelist theo cột seed (xem <see cref="Sort"/>); DisplayName/ownership là
    /// AgencyProfile, không filter/sort thẳng lên Agency base.
    /// </summary>
    public static IQueryable<AgencyProfileSearchRow> Search(
        IQueryable<AgencyProfile> profiles,
        IQueryable<Agency> agencies,
        IQueryable<Location> locations,
        AgencyProfileSearchFilter filter,
        AgencyProfileScope scope,
        int[] regionAgencyIds)
    {
        // This is an inner join, so a profile whose AgencyId has no agency row never appears in
        // the results.
        var joined = profiles.Join(agencies, p => p.AgencyId, a => a.Id, (p, a) => new { p, a });
        // Only None and Own narrow the rows here; any other scope kind leaves the join unfiltered
        // at this step.
        switch (scope.Kind)
        {
            case AgencyProfileScopeKind.None:
                // An always-false predicate returns an empty query that callers can still compose,
                // count and page.
                joined = joined.Where(x => false);
                break;
            case AgencyProfileScopeKind.Own:
                // The id is copied into a local so the predicate captures a plain int rather than
                // the scope object.
                var own = scope.OwnAgencyId;
                joined = joined.Where(x => x.p.AgencyId == own);
                break;
        }
        if (filter.ProvinceId is { } provinceId)
            joined = joined.Where(x => x.a.CityId == provinceId);
        if (filter.PublishStatus is { } status)
            joined = joined.Where(x => x.p.PublishStatus == status);
        if (filter.AgencyType is { } type)
            joined = joined.Where(x => x.a.AgencyType == type);
        // A null array means no region restriction, while an empty array matches no rows because
        // Contains is false for every id.
        if (regionAgencyIds is not null)
            joined = joined.Where(x => regionAgencyIds.Contains(x.p.AgencyId));
        var keyword = filter.Keyword;
        // A null keyword skips text matching. Agency Name and Code are coalesced to an empty
        // string so that Contains is never called on null.
        if (keyword is not null)
            joined = joined.Where(x => x.p.DisplayName.Contains(keyword)
                || x.p.Slug.Contains(keyword)
                || (x.a.Name ?? "").Contains(keyword)
                || (x.a.Code ?? "").Contains(keyword));

        // CityName comes from a correlated subquery and is null when no location has the agency's
        // CityId.
        return joined.Select(x => new AgencyProfileSearchRow
        {
            AgencyId = x.p.AgencyId,
            ProfileId = x.p.Id,
            Code = x.a.Code,
            AgencyName = x.a.Name,
            DisplayName = x.p.DisplayName,
            Slug = x.p.Slug,
            AgencyType = x.a.AgencyType,
            AgencyStatus = x.a.Status,
            AgencyDeleted = x.a.IsDeleted,
            ParentId = x.a.ParentId,
            PublishStatus = x.p.PublishStatus,
            IsHub = x.p.IsHub,
            CityId = x.a.CityId,
            CityName = locations.Where(l => l.Id == x.a.CityId).Select(l => l.Name).FirstOrDefault(),
            PhoneMain = x.p.PhoneMain,
            VersionNo = x.p.VersionNo,
            UpdatedTime = x.p.UpdatedTime,
            UpdatedByUserName = x.p.UpdatedByUserName,
            PublishedAt = x.p.PublishedAt,
            ContentUpdatedAt = x.p.ContentUpdatedAt,
        });
    }

    public static IQueryable<AgencyProfileSearchRow> Sort(IQueryable<AgencyProfileSearchRow> rows, Sort sort)
    {
        var reverse = sort?.Reverse ?? false;
        // Unknown, empty or null predicates fall back to DisplayName. For example, Predicate
        // "CityName" with Reverse true gives OrderByDescending on CityName.
        var ordered = (sort?.Predicate ?? string.Empty).ToLowerInvariant() switch
        {
            "code" => reverse ? rows.OrderByDescending(r => r.Code) : rows.OrderBy(r => r.Code),
            "agencyname" => reverse ? rows.OrderByDescending(r => r.AgencyName) : rows.OrderBy(r => r.AgencyName),
            "publishstatus" => reverse ? rows.OrderByDescending(r => r.PublishStatus) : rows.OrderBy(r => r.PublishStatus),
            "cityname" => reverse ? rows.OrderByDescending(r => r.CityName) : rows.OrderBy(r => r.CityName),
            "updatedtime" => reverse ? rows.OrderByDescending(r => r.UpdatedTime) : rows.OrderBy(r => r.UpdatedTime),
            "publishedat" => reverse ? rows.OrderByDescending(r => r.PublishedAt) : rows.OrderBy(r => r.PublishedAt),
            "contentupdatedat" => reverse ? rows.OrderByDescending(r => r.ContentUpdatedAt) : rows.OrderBy(r => r.ContentUpdatedAt),
            _ => reverse ? rows.OrderByDescending(r => r.DisplayName) : rows.OrderBy(r => r.DisplayName),
        };
        // AgencyId breaks ties in ascending order even when the sort is reversed, so rows with
        // equal keys keep a fixed order across pages.
        return ordered.ThenBy(r => r.AgencyId);
    }

    /// <summary>Số xã phường theo đại lý — provider-side group-by.</summary>
    public static IQueryable<AgencyRowCount> CoverageCounts(IQueryable<Location> locations, int[] agencyIds) =>
        locations.Where(l => agencyIds.Contains(l.AgencyId) && l.Level == 3 && l.LevelType == LocationLevelType.WardOrVillage)
            .GroupBy(l => l.AgencyId)
            .Select(g => new AgencyRowCount { AgencyId = g.Key, Count = g.Count() });

    /// <summary>Số tuyến theo đầu tuyến.</summary>
    public static IQueryable<AgencyRowCount> RouteCounts(IQueryable<AgencyRoute> routes, int[] agencyIds) =>
        routes.Where(r => agencyIds.Contains(r.AgencyId))
            .GroupBy(r => r.AgencyId)
            .Select(g => new AgencyRowCount { AgencyId = g.Key, Count = g.Count() });

    /// <summary>
    /// Trang dịch vụ public: lọc slug theo prefix trên SQL, không load all.
    /// </summary>
    public static IQueryable<AgencyServicePageRow> ServicePages(
        IQueryable<UrlRecord> urlRecords,
        IQueryable<Product> products)
    {
        // URL records whose ProductId has no matching product are dropped by the join before the
        // prefix filter runs.
        return urlRecords
            .Join(
                products,
                url => url.ProductId,
                product => product.Id,
                (url, product) => new { url, product })
            .Where(x => x.url.ProductId != null && x.url.Slug.StartsWith(ServiceSlugPrefix))
            .Select(x => new AgencyServicePageRow
            {
                ProductId = x.product.Id,
                Name = x.product.Name,
                Slug = x.url.Slug,
                RouteFromCityId = x.product.RouteFromCityId,
                RouteToCityId = x.product.RouteToCityId,
            });
    }

    /// <summary>Đại lý vùng gần nhất đi lên cây cha (ParentId).</summary>
    public static AgencyTreeNode? NearestRegion(
        IReadOnlyDictionary<int, AgencyTreeNode> nodes,
        int parentId)
    {
        // Tracking visited ids stops the walk if ParentId links form a cycle.
        var visited = new HashSet<int>();
        var cur = parentId;
        // The walk stops at a non-positive id, a repeated id or an id missing from nodes. For
        // example, starting at 5 where node 5 has parent 9 and node 9 is regional, the method
        // returns node 9.
        while (cur > 0 && visited.Add(cur) && nodes.TryGetValue(cur, out var node))
        {
            if (node.AgencyType == AgencyType.RegionalAgency)
                return node;
            cur = node.ParentId;
        }
        return null;
    }

    /// <summary>Node gốc cùng toàn bộ node con cháu của nó.</summary>
    public static IReadOnlyList<int> Descendants(IEnumerable<(int Id, int ParentId)> nodes, int rootId)
    {
        // The input is materialized once because the loop below scans it again for every dequeued
        // node.
        var list = nodes.ToList();
        // If the root is not in the list, the result is empty rather than just the root.
        if (list.All(n => n.Id != rootId))
            return Array.Empty<int>();
        var result = new List<int> { rootId };
        // The visited set keeps each id in the result once, even when ids are duplicated or parent
        // links loop back.
        var visited = new HashSet<int> { rootId };
        var queue = new Queue<int>();
        queue.Enqueue(rootId);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            // Each level rescans the whole list, so the cost grows with the node count times the
            // number of ids visited.
            foreach (var child in list.Where(n => n.ParentId == current))
            {
                if (visited.Add(child.Id))
                {
                    result.Add(child.Id);
                    queue.Enqueue(child.Id);
                }
            }
        }
        // The root comes first and the rest follow in breadth-first order.
        return result;
    }
}
