/*
 * Builds the predicates for single-statement writes. Each one pins a row by id and by the state
 * the caller expects, so a row changed in the meantime matches nothing.
 */
using System.Linq.Expressions;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Mệnh đề <c>WHERE</c> của lệnh <c>UPDATE</c> ghi mã trong <b>một câu</b>.
/// </summary>
public static class FranchisePortalAccessCodeWriteConditions
{
    public static Expression<Func<FranchisePortalAccessCode, bool>> Extend(int id, DateTimeOffset expectedExpiresAt)
    {
        // Matching on the expected ExpiresAt makes a concurrent extension that already moved the
        // expiry leave this update with zero rows.
        return x => x.Id == id
            && x.Status == FranchisePortalAccessCodeStatus.Active
            && x.ExpiresAt == expectedExpiresAt;
    }

    public static Expression<Func<FranchisePortalAccessCode, bool>> Revoke(int id)
    {
        // This is the same condition as TouchActive: only an active code qualifies.
        return x => x.Id == id
            && x.Status == FranchisePortalAccessCodeStatus.Active;
    }

    public static Expression<Func<FranchisePortalAccessCode, bool>> TouchActive(int id)
    {
        return x => x.Id == id
            && x.Status == FranchisePortalAccessCodeStatus.Active;
    }

    public static Expression<Func<FranchiseLead, bool>> MarkLeadAccessCodeIssued(int leadId, FranchiseLeadStatus expectedStatus)
    {
        // The caller passes the lead status it read earlier.
        return x => x.Id == leadId
            && x.Status == expectedStatus;
    }

    public static Expression<Func<FranchisePortalVisit, bool>> OpenVisits(int accessCodeId)
    {
        // A visit counts as open while its EndedAt is null.
        return v => v.AccessCodeId == accessCodeId && v.EndedAt == null;
    }
}
