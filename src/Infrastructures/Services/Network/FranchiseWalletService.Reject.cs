/*
 * Rejects a pending wallet adjustment so that it never reaches the balance. The caller must see
 * all wallets and hold the manage or approve flag, and must give a trimmed reason of at least the
 * minimum length. Only manual entries and RedrawRejected refunds in PendingApproval or Provisional
 * status qualify, and never the caller's own entry. The entry is then marked Cancelled, its reason
 * extended, stamped and saved, logged, and mapped to an item using the current dual-approval
 * threshold.
 */
using Lada.Framework.Data.Domains.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public partial class FranchiseWalletService
{
    /// <summary>
    /// Từ chối một điều chỉnh đang chờ duyệt: dòng bị huỷ (không vào số dư) kèm lý do. Cùng quyền và
    /// cùng loại dòng như duyệt; người tạo không tự từ chối dòng của mình.
    /// </summary>
    public async Task<InternalPriceResult<FranchiseWalletEntryItem>> RejectAdjustmentAsync(long id, FranchiseAdjustmentRejectModel model, InternalPriceActor actor)
    {
        var access = await GetAccessAsync(actor.UserId);
        // Both parts must hold: an agency-scoped user (CanSeeAll false) is refused even with the
        // approve flag.
        if (!access.CanSeeAll || !(access.Flags.CanManage || access.Flags.CanApprove))
            return InternalPriceResult<FranchiseWalletEntryItem>.Forbidden("Cần quyền duyệt điều chỉnh Ví.");

        // A null model or reason becomes empty, and trimming means a whitespace-only reason counts
        // as length zero.
        var reason = (model?.Reason ?? string.Empty).Trim();
        if (reason.Length < FranchiseWalletRules.MinReasonLength)
            return InternalPriceResult<FranchiseWalletEntryItem>.Fail($"Ghi lý do từ chối (ít nhất {FranchiseWalletRules.MinReasonLength} ký tự).");

        var entry = await _entryRepo.Query().FirstOrDefaultAsync(e => e.Id == id);
        if (entry is null) return InternalPriceResult<FranchiseWalletEntryItem>.NotFound("Không tìm thấy dòng Ví.");
        // RedrawRejected is accepted so that a refund left PendingApproval by a withdrawal
        // reversal can be refused here as well.
        if (!FranchiseWalletRules.ManualTypes.Contains(entry.EntryType) && entry.EntryType != WalletEntryType.RedrawRejected)
            return InternalPriceResult<FranchiseWalletEntryItem>.Fail("Chỉ từ chối được dòng điều chỉnh tay hoặc hoàn lệnh rút bị từ chối.");
        if (entry.Status is not (WalletEntryStatus.PendingApproval or WalletEntryStatus.Provisional))
            return InternalPriceResult<FranchiseWalletEntryItem>.Fail("Dòng này không chờ duyệt.");
        // Four-eyes rule: whoever created the entry cannot reject it.
        if (entry.CreatedBy == actor.UserId)
            return InternalPriceResult<FranchiseWalletEntryItem>.Fail("Người tạo không tự từ chối dòng của mình.");

        var now = _clock();
        entry.Status = WalletEntryStatus.Cancelled;
        // Any existing reason is kept and the rejection is appended, so "X" with reason "Y"
        // becomes "X — từ chối: Y".
        entry.Reason = string.IsNullOrWhiteSpace(entry.Reason) ? $"Từ chối: {reason}" : $"{entry.Reason} — từ chối: {reason}";
        Stamp(entry, actor, now, false);
        await _entryRepo.UpdateAsync(entry);

        _logger.LogInformation("Ví bưu cục: {User} từ chối điều chỉnh {Id}: {Reason}", actor.UserName, id, reason);
        // Single() throws unless ToItemsAsync returns exactly one item for the one entry passed
        // in.
        var items = await ToItemsAsync([entry], await DualApprovalThresholdAsync());
        return InternalPriceResult<FranchiseWalletEntryItem>.Ok(items.Single(), "Đã từ chối — dòng không vào số dư.");
    }
}
