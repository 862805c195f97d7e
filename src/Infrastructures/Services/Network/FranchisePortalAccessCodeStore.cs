/*
 * Records state changes for franchise portal access codes, their visits and their leads, each as
 * one filtered update statement rather than a read followed by a save. Each filter carries the
 * state the caller expects, such as Active status or a lead with no code issued yet, so a row that
 * another call already changed matches nothing. Methods that return bool give true only when
 * exactly one row was updated, so callers can treat false as a lost race or a wrong state. The
 * only multi-step method inserts a lead history row, and only after its update succeeds.
 */
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public class FranchisePortalAccessCodeStore : IFranchisePortalAccessCodeStore
{
    private readonly IRepository<FranchisePortalAccessCode> _repository;
    private readonly IRepository<FranchisePortalVisit> _visitRepository;
    private readonly IRepository<FranchiseLead> _leadRepository;
    private readonly IRepository<FranchiseLeadHistory> _leadHistoryRepository;

    public FranchisePortalAccessCodeStore(
        IRepository<FranchisePortalAccessCode> repository,
        IRepository<FranchisePortalVisit> visitRepository,
        IRepository<FranchiseLead> leadRepository,
        IRepository<FranchiseLeadHistory> leadHistoryRepository)
    {
        _repository = repository;
        _visitRepository = visitRepository;
        _leadRepository = leadRepository;
        _leadHistoryRepository = leadHistoryRepository;
    }

    public async Task<bool> ExtendAsync(
        int id,
        DateTimeOffset expectedExpiresAt,
        DateTimeOffset newExpiresAt,
        DateTimeOffset at,
        int userId,
        string userName)
    {
        // Compare-and-set on the expiry: the row must still be Active and still hold
        // expectedExpiresAt. For example, if two callers both read expiry T and ask to extend it,
        // the first moves it to T2. The second caller's filter on T then matches 0 rows, so it
        // gets false.
        var affected = await _repository.BatchUpdateQuery()
            .WhereQuery(x => x.Id, id).And()
            .WhereQuery(x => x.Status, FranchisePortalAccessCodeStatus.Active).And()
            .WhereQuery(x => x.ExpiresAt, expectedExpiresAt)
            .UpdateAsync(row => row
                .SetColumn(x => x.ExpiresAt, newExpiresAt)
                .SetAuditFields(at, userId, userName));

        return affected == 1;
    }

    public async Task<bool> RevokeAsync(
        int id,
        string reason,
        DateTimeOffset at,
        int userId,
        string userName)
    {
        // A code that is not Active is left untouched and this returns false, so revoking twice
        // keeps only the first reason and time.
        var affected = await _repository.BatchUpdateQuery()
            .WhereQuery(x => x.Id, id).And()
            .WhereQuery(x => x.Status, FranchisePortalAccessCodeStatus.Active)
            .UpdateAsync(row => row
                .SetColumn(x => x.Status, FranchisePortalAccessCodeStatus.Revoked)
                .SetColumn(x => x.RevokedAt, at)
                .SetColumn(x => x.RevokedReason, reason)
                .SetAuditFields(at, userId, userName));

        return affected == 1;
    }

    public async Task<bool> LockLeadAsync(int leadId)
    {
        // Flips AccessCodeIssued from false to true and changes nothing else. Among concurrent
        // callers for one lead, only one can see 1 affected row, so true works as a claim on the
        // lead.
        var affected = await _leadRepository.BatchUpdateQuery()
            .WhereQuery(x => x.Id, leadId).And()
            .WhereQuery(x => x.AccessCodeIssued, false)
            .UpdateAsync(row => row
                .SetColumn(x => x.AccessCodeIssued, true));

        return affected == 1;
    }

    public async Task<bool> MarkLeadAccessCodeIssuedAsync(
        int leadId,
        FranchiseLeadStatus expectedStatus,
        string change,
        DateTimeOffset at,
        int userId,
        string userName)
    {
        // Also requires AccessCodeIssued to be false, so a lead already flagged by LockLeadAsync
        // or an earlier call matches 0 rows here. It further requires the lead to still be in
        // expectedStatus.
        var affected = await _leadRepository.BatchUpdateQuery()
            .WhereQuery(x => x.Id, leadId).And()
            .WhereQuery(x => x.AccessCodeIssued, false).And()
            .WhereQuery(x => x.Status, expectedStatus)
            .UpdateAsync(row => row
                .SetColumn(x => x.AccessCodeIssued, true)
                .SetColumn(x => x.Status, FranchiseLeadStatus.AccessCodeIssued)
                .SetAuditFields(at, userId, userName));

        // Returning before the insert means no history row describes a status change that did not
        // happen.
        if (affected != 1)
        {
            return false;
        }

        await _leadHistoryRepository.InsertAsync(new FranchiseLeadHistory
        {
            FranchiseLeadId = leadId,
            Status = FranchiseLeadStatus.AccessCodeIssued,
            Change = change,
            CreatedAt = at,
            CreatedBy = userId,
            CreatedOnBehalfOf = userName
        });

        return true;
    }

    public Task<int> EndOpenVisitsAsync(int accessCodeId, DateTimeOffset at, int userId, string userName)
    {
        // One statement for every visit of the code still open; a visit another call ended first is
        // not counted again.
        return _visitRepository.Query()
            .Where(v => v.AccessCodeId == accessCodeId && v.EndedAt == null)
            .ExecuteUpdateAsync(s => s
                .SetProperty(v => v.EndedAt, at)
                .SetProperty(v => v.UpdatedTime, at)
                .SetProperty(v => v.UpdatedBy, userId)
                .SetProperty(v => v.UpdatedByUserName, userName));
    }

    public async Task<bool> TouchActiveAsync(
        int id,
        DateTimeOffset at,
        int userId,
        string userName)
    {
        // Writes only the update-tracking columns and leaves ExpiresAt and Status alone. False
        // means the code is no longer Active.
        var affected = await _repository.BatchUpdateQuery()
            .WhereQuery(x => x.Id, id).And()
            .WhereQuery(x => x.Status, FranchisePortalAccessCodeStatus.Active)
            .UpdateAsync(row => row
                .SetColumn(x => x.UpdatedTime, at)
                .SetColumn(x => x.UpdatedBy, userId)
                .SetColumn(x => x.UpdatedByUserName, userName));

        return affected == 1;
    }
}
