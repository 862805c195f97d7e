/*
 * Low-level writes for access codes and their leads; most return a bool, and EndOpenVisitsAsync
 * returns an int.
 */
using Lada.Framework.Data.Domains.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public interface IFranchisePortalAccessCodeStore
{
    /// <summary>
    /// Takes both the expected and the new expiry, so the stored value can be compared before it is
    /// replaced.
    /// </summary>
    Task<bool> ExtendAsync(int id, DateTimeOffset expectedExpiresAt, DateTimeOffset newExpiresAt,
        DateTimeOffset at, int userId, string userName);

    Task<bool> RevokeAsync(int id, string? reason, DateTimeOffset at, int userId, string userName);

    Task<bool> LockLeadAsync(int leadId);

    /// <summary>
    /// Takes an expected lead status alongside the change text.
    /// </summary>
    Task<bool> MarkLeadAccessCodeIssuedAsync(int leadId, FranchiseLeadStatus expectedStatus, string change,
        DateTimeOffset at, int userId, string userName);

    Task<int> EndOpenVisitsAsync(int accessCodeId, DateTimeOffset at, int userId, string userName);

    Task<bool> TouchActiveAsync(int id, DateTimeOffset at, int userId, string userName);
}
