/*
 * Narrows and pages a query of agency change requests. Callers chain InScope and WithStatus on the
 * same IQueryable before Page. Each step only appends Where, OrderBy, Skip or Take clauses, so
 * nothing runs until the caller enumerates.
 */
using Lada.Framework.Data.Domains.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public static class AgencyChangeRequestQueries
{
    public static IQueryable<AgencyChangeRequest> InScope(IQueryable<AgencyChangeRequest> requests, int? ownAgencyId, int? agencyId)
    {
        // When both ids are given, both filters apply, so an agencyId that differs from
        // ownAgencyId yields an empty result.
        if (ownAgencyId is { } own)
        {
            requests = requests.Where(r => r.AgencyId == own);
        }
        if (agencyId is > 0 and var only)
        {
            requests = requests.Where(r => r.AgencyId == only);
        }

        return requests;
    }

    public static IQueryable<AgencyChangeRequest> WithStatus(IQueryable<AgencyChangeRequest> requests, int? status)
    {
        // A null, zero or negative status adds no status filter.
        if (status is > 0 and var wanted)
        {
            var wantedStatus = (AgencyChangeRequestStatus)wanted;
            requests = requests.Where(r => r.Status == wantedStatus);
        }

        return requests;
    }

    /// <summary>
    /// Pending requests sort first, then by newest id. For example, start 20 and size 10 return
    /// rows 21 to 30 of that order.
    /// </summary>
    public static IQueryable<AgencyChangeRequest> Page(IQueryable<AgencyChangeRequest> requests, int start, int size)
        => requests.OrderBy(r => r.Status == AgencyChangeRequestStatus.Pending ? 0 : 1)
            .ThenByDescending(r => r.Id).Skip(start).Take(size);
}
