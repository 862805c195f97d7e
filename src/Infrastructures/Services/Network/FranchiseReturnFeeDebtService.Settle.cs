/*
 * Marks a return-fee debt entry as collected outside the system, with a required reason. It loads
 * the entry to check it exists and has the right type, then runs a single conditional database
 * update that acts as a compare-and-swap, so only one of several competing payment paths can close
 * the debt. After a successful update it logs the change, re-reads the row and maps it to the
 * returned item.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Lada.Framework.Data.Domains.Network;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public partial class FranchiseReturnFeeDebtService
{
    /// <summary>
    /// Đánh dấu khoản nợ đã thu NGOÀI hệ thống: bưu cục tự trả (có chứng từ) hoặc được xoá nợ.
    /// </summary>
    public async Task<InternalPriceResult<FranchiseReturnFeeDebtItem>> SettleOutsideAsync(
        long entryId, FranchiseReturnFeeDebtSettleModel model, InternalPriceActor actor)
    {
        // This first read only checks existence and supplies AgencyId for the log; the debt status
        // is checked later, inside the update filter.
        var entry = await _entryRepo.Query().FirstOrDefaultAsync(e => e.Id == entryId);
        // The pattern also matches null, so a missing row and an entry of another type both give
        // NotFound.
        if (entry is not { EntryType: FranchiseWalletEntryType.ReturnFeeDebt })
            return InternalPriceResult<FranchiseReturnFeeDebtItem>.NotFound("Không tìm thấy khoản nợ cước.");

        // A null reason becomes empty, and trimming means "  abcd  " counts as 4 characters and is
        // rejected.
        var reason = (model.Reason ?? string.Empty).Trim();
        if (reason.Length < 5)
            return InternalPriceResult<FranchiseReturnFeeDebtItem>.BadRequest(
                "Nhập lý do (tối thiểu 5 ký tự), ví dụ: đã chuyển khoản ngoài hệ thống, có chứng từ.");

        // CAS: trạng thái Open đồng thời phải chưa bị phiên nào chiếm. Hai đường thanh toán đua nhau chỉ
        // một thắng.
        var now = _clock();
        // ExecuteUpdateAsync issues one UPDATE and returns the affected row count. A null status
        // counts as Open, and any entry already held by a slip is skipped.
        var updated = await _entryRepo.Query()
            .Where(e => e.Id == entryId
                        && e.EntryType == FranchiseWalletEntryType.ReturnFeeDebt
                        && (e.DebtStatus == null || e.DebtStatus == FranchiseReturnFeeDebtStatus.Open)
                        && e.DebtSlipId == null)
            .ExecuteUpdateAsync(s => s
                .SetProperty(e => e.DebtStatus, FranchiseReturnFeeDebtStatus.Collected)
                .SetProperty(e => e.DebtClosedAt, now)
                .SetProperty(e => e.DebtResolution,
                    FranchiseReturnFeeDebtResolution.SettledOutside.ToString())
                .SetProperty(e => e.Reason, reason)
                .SetProperty(e => e.UpdatedBy, actor.UserId)
                .SetProperty(e => e.UpdatedByUserName, actor.UserName));
        // Zero rows means the entry was closed or claimed after the first read.
        if (updated == 0)
            return InternalPriceResult<FranchiseReturnFeeDebtItem>.Conflict(
                "Khoản nợ này đã được thu hoặc đang do một phiên đối soát giữ. Tải lại để xem trạng thái mới.");

        _logger.LogInformation("Đánh dấu đã thu ngoài hệ thống khoản nợ cước #{EntryId} (bưu cục #{AgencyId}) bởi {User} ({Reason}).",
            entryId, entry.AgencyId, actor.UserName, reason);

        // The bulk update bypasses change tracking, so the row is re-read; if it is gone, the
        // earlier copy is mapped instead.
        var fresh = await _entryRepo.Query().AsNoTracking().FirstOrDefaultAsync(e => e.Id == entryId);
        var items = await ToItemsAsync([fresh ?? entry]);
        return InternalPriceResult<FranchiseReturnFeeDebtItem>.Ok(
            items[0], "Đã đánh dấu khoản nợ cước là 'Đã thu'.");
    }
}
