/*
 * Builds query filters, orderings and a batch lookup over franchise leads, keyed on each lead's
 * most recent portal visit time. A visit belongs to a lead when the visit's access code has a
 * FranchiseLeadId equal to the lead's Id. The filter and ordering methods only compose IQueryable
 * expressions for the caller to run, while LastSeenByLeadAsync runs one grouped query itself.
 */
using Lada.Framework.Data.Domains.Network;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;
public sealed class FranchiseLeadPortalVisits
{
    /// <summary>
    /// Both sources stay unexecuted so the lambdas below can embed them as correlated subqueries
    /// per lead.
    /// </summary>
    private readonly IQueryable<FranchisePortalAccessCode> _codes;
    private readonly IQueryable<FranchisePortalVisit> _visits;

    public FranchiseLeadPortalVisits(IQueryable<FranchisePortalAccessCode> codes,
        IQueryable<FranchisePortalVisit> visits)
    {
        _codes = codes;
        _visits = visits;
    }

    /// <summary>Leads whose last portal visit is on/after <paramref name="from" />.</summary>
    public IQueryable<FranchiseLead> WhereLastSeenFrom(IQueryable<FranchiseLead> query, DateTimeOffset from)
        => query.Where(l =>
            _visits.Where(v =>
                    _codes.Any(c => c.Id == v.AccessCodeId && c.FranchiseLeadId == (int?)l.Id))
                .Max(v => (DateTimeOffset?)v.LastSeenAt) >= from);

    /// <summary>Leads whose last portal visit is before <paramref name="toExclusive" /> (exclusive upper bound).</summary>
    public IQueryable<FranchiseLead> WhereLastSeenBefore(IQueryable<FranchiseLead> query, DateTimeOffset toExclusive)
        => query.Where(l =>
            _visits.Where(v =>
                    _codes.Any(c => c.Id == v.AccessCodeId && c.FranchiseLeadId == (int?)l.Id))
                .Max(v => (DateTimeOffset?)v.LastSeenAt) < toExclusive);

    /// <summary>Order by last portal activity, tie-break by id.</summary>
    public IOrderedQueryable<FranchiseLead> OrderByLastSeen(IQueryable<FranchiseLead> query, bool desc)
    {
        // Both branches repeat the same latest-visit subquery. The nullable cast lets Max yield
        // null for a lead with no visits instead of failing.
        if (!desc)
        {
            return query
                .OrderBy(l =>
                    _visits.Where(v =>
                            _codes.Any(c => c.Id == v.AccessCodeId && c.FranchiseLeadId == (int?)l.Id))
                        .Max(v => (DateTimeOffset?)v.LastSeenAt))
                .ThenBy(l => l.Id);
        }

        return query
            .OrderByDescending(l =>
                _visits.Where(v =>
                        _codes.Any(c => c.Id == v.AccessCodeId && c.FranchiseLeadId == (int?)l.Id))
                    .Max(v => (DateTimeOffset?)v.LastSeenAt))
            .ThenByDescending(l => l.Id);
    }

    /// <summary>Per-lead maximum <c>LastSeenAt</c> in one batch.</summary>
    public async Task<Dictionary<int, DateTimeOffset>> LastSeenByLeadAsync(
        IReadOnlyCollection<int> leadIds)
    {
        // An empty id list returns an empty map without querying.
        if (leadIds.Count == 0)
        {
            return new Dictionary<int, DateTimeOffset>();
        }

        // Codes with no lead are dropped, each remaining code is joined to its visits, and rows
        // are grouped per lead to take the latest LastSeenAt. Leads without visits form no group,
        // so they are absent from the result.
        var pairs = await _codes
            .Where(c => c.FranchiseLeadId != null && leadIds.Contains(c.FranchiseLeadId.Value))
            .Join(_visits,
                c => c.Id,
                v => v.AccessCodeId,
                (c, v) => new { LeadId = c.FranchiseLeadId!.Value, v.LastSeenAt })
            .GroupBy(x => x.LeadId)
            .Select(g => new { LeadId = g.Key, LastSeenAt = g.Max(x => x.LastSeenAt) })
            .ToListAsync();

        // Keys cannot collide because the grouping yields one row per lead.
        return pairs.ToDictionary(x => x.LeadId, x => x.LastSeenAt);
    }
}
