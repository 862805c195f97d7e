using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Infrastructures.Services.Network;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Store wallet — approval of pending adjustments. The decision rules themselves live in
/// <see cref="FranchiseWalletRules"/> in the shared Framework library; this partial holds the DB access.
/// </summary>
public partial class FranchiseWalletService : IFranchiseWalletService
{
    // ---- Approval ----------------------------------------------------------------------------

    /// <summary>
    /// Approve a pending adjustment (manual credit/debit, or a rejected withdrawal being returned).
    /// Above the dual-approval threshold the first approver is recorded and a second one is needed.
    /// </summary>
    public async Task<InternalPriceResult<FranchiseWalletEntryItem>> ApproveAdjustmentAsync(long id, InternalPriceActor actor)
    {
        var access = await GetAccessAsync(actor.UserId);
        // Rights are checked before the lookup, so a caller without them gets Forbidden whether or
        // not the id exists.
        if (!access.CanSeeAll)
            return InternalPriceResult<FranchiseWalletEntryItem>.Forbidden("Cần quyền duyệt điều chỉnh Ví.");

        var entry = await _entryRepo.Query().FirstOrDefaultAsync(e => e.Id == id);
        if (entry is null) return InternalPriceResult<FranchiseWalletEntryItem>.NotFound("Không tìm thấy dòng Ví.");
        // Other entry types are refused before the threshold is read or any field is touched.
        if (!FranchiseWalletRules.ManualTypes.Contains(entry.EntryType) && entry.EntryType != WalletEntryType.RedrawRejected)
            return InternalPriceResult<FranchiseWalletEntryItem>.Fail("Chỉ duyệt được dòng điều chỉnh tay hoặc hoàn lệnh rút bị từ chối.");

        var threshold = await DualApprovalThresholdAsync();
        var (decision, error) = FranchiseWalletRules.Decide(entry, actor.UserId, access.Flags.CanManage || access.Flags.CanApprove,
            access.Flags.CanApprove, threshold);
        if (decision == FranchiseAdjustmentDecision.Rejected)
            return InternalPriceResult<FranchiseWalletEntryItem>.Fail(error ?? "Không duyệt được.");

        // One clock read is used, so approval, posting and stamp times on this entry are
        // identical.
        var now = _clock();
        // Which approver slot gets filled depends only on whether ApprovedBy is already set. An
        // entry waiting for its second approval therefore gets the second-approver fields.
        if (entry.ApprovedBy is null) { entry.ApprovedBy = actor.UserId; entry.ApprovedByUserName = actor.UserName; entry.ApprovedAt = now; }
        else { entry.SecondApprovedBy = actor.UserId; entry.SecondApprovedByUserName = actor.UserName; entry.SecondApprovedAt = now; }

        var settlementLate = false;
        // Only a full approval posts the entry. A first approval above the threshold leaves Status
        // as it was and just records the approver.
        if (decision == FranchiseAdjustmentDecision.Approved)
        {
            entry.Status = WalletEntryStatus.Posted;
            entry.PostedAt = now;
            // The statement moved on while this line waited for approval — it lands in the next one.
            if (entry.SettlementId is int sid && _settlementRepo is not null &&
                await _settlementRepo.Query().AnyAsync(s => s.Id == sid && s.Status != FranchiseSettlementStatus.Draft))
            {
                entry.SettlementId = null;
                settlementLate = true;
            }
        }
        // Stamp runs for both outcomes, so the entry's audit fields change even when it stays
        // pending.
        Stamp(entry, actor, now, false);
        await _entryRepo.UpdateAsync(entry);

        _logger.LogInformation("Ví bưu cục: {User} duyệt điều chỉnh {Id} → {Decision}", actor.UserName, id, decision);
        // The same threshold read above is passed on, so the returned item matches the rule the
        // decision used.
        var items = await ToItemsAsync([entry], threshold);
        return InternalPriceResult<FranchiseWalletEntryItem>.Ok(items.Single(),
            decision == FranchiseAdjustmentDecision.Approved
                ? settlementLate
                    ? "Đã duyệt — dòng vào số dư. Phiếu đối soát đã phát hành trong lúc chờ duyệt nên điều chỉnh vào kỳ sau."
                    : "Đã duyệt — dòng vào số dư."
                : "Đã ghi người duyệt lần 1, chờ người duyệt lần 2.");
    }
}
