/*
 * Shared core for cancelling or rejecting a withdrawal that is still Pending. Inside one
 * transaction and a FranchiseLedgerScope, it loads the withdrawal and inserts a RedrawRejected
 * entry for the same amount. That entry is linked to the withdrawal's entry through
 * ReversalOfEntryId. The withdrawal then gets the new status, the reason and the reversal entry
 * id. Only after commit does it log, notify the agency and return the mapped item. Failures are
 * turned into Fail results instead of being thrown.
 */
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Services.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    public partial class FranchiseWalletWithdrawalService
    {
        /// <summary>
        /// Đảo lệnh rút còn chờ chuyển (huỷ hoặc từ chối): hoàn lại số đã trừ bằng bút toán đảo nối với
        /// bút toán rút. Số lớn cần duyệt kép thì bút toán đảo chờ duyệt, chưa cộng vào số dư.
        /// </summary>
        private async Task<InternalPriceResult<FranchiseWithdrawalItem>> ReverseAsync(
            int id, InternalPriceActor actor, FranchiseWithdrawalStatus status, string? reason, bool needsApproval)
        {
            var now = _clock();
            FranchiseWalletWithdrawal? row;
            try
            {
                await using var tx = _withdrawalRepo.BeginTransaction();
                // The scope is disposed at the end of its block, before CommitAsync runs.
                await using (var scope = new FranchiseLedgerScope(tx))
                {
                    // The row is loaded through the scope, so the status check and the writes
                    // below run inside the same transaction.
                    row = await LoadForUpdateAsync(id, scope);
                    if (row is null)
                        return InternalPriceResult<FranchiseWithdrawalItem>.NotFound("Không tìm thấy lệnh rút.");
                    // Only Pending qualifies, so a second cancel or reject of the same withdrawal
                    // fails here and the refund cannot be made twice.
                    if (row.Status != FranchiseWithdrawalStatus.Pending)
                        return InternalPriceResult<FranchiseWithdrawalItem>.Fail($"Lệnh rút đang ở trạng thái \"{StatusName(row.Status)}\" — chỉ huỷ / từ chối được lệnh chờ chuyển.");

                    var verb = status == FranchiseWithdrawalStatus.Rejected ? "từ chối" : "huỷ";
                    // While approval is pending, the timestamp after now is passed as null and the
                    // description notes the dual approval.
                    var entry = NewEntry(row.WalletId, row.AgencyId, WalletEntryType.RedrawRejected, row.Amount, now,
                        needsApproval ? null : now,
                        $"RUT-HOAN · Hoàn {Money(row.Amount)} do {verb} lệnh rút #{row.Id}" + (needsApproval ? " — chờ duyệt kép" : string.Empty),
                        reason, actor);
                    entry.ReversalOfEntryId = row.EntryId;
                    if (needsApproval)
                        entry.Status = WalletEntryStatus.PendingApproval;
                    // The entry is inserted before the row is updated, because the row records
                    // entry.Id as its ReversalEntryId.
                    await _entryRepo.InsertAsync(entry);

                    row.Status = status;
                    row.RejectedReason = reason;
                    row.ReversalEntryId = entry.Id;
                    Stamp(row, actor, now, isNew: false);
                    await _withdrawalRepo.UpdateAsync(row);
                }
                await tx.CommitAsync();
            }
            catch (TimeoutException e) { return InternalPriceResult<FranchiseWithdrawalItem>.Fail(e.Message); }
            catch (Exception e)
            {
                _logger.LogError(e, "Ví bưu cục: đảo lệnh rút #{Id} lỗi", id);
                // Any other failure is logged, and the user is told the wallet was not refunded.
                return new InternalPriceResult<FranchiseWithdrawalItem> { Result = Result.Fail, Message = "Lỗi hệ thống khi đảo lệnh rút — ví chưa được hoàn." };
            }

            _logger.LogInformation("Ví bưu cục: {User} đảo lệnh rút #{Id} ({Status})", actor.UserName, id, status);
            // row is non-null here, because every path that leaves it null returned inside the
            // try.
            var message = status == FranchiseWithdrawalStatus.Rejected
                ? $"Lệnh rút {Money(row!.Amount)} bị từ chối: {reason}" + (needsApproval ? " — tiền hoàn về ví chờ duyệt." : " — đã hoàn tiền về ví.")
                : $"Đã huỷ lệnh rút {Money(row!.Amount)} — đã hoàn tiền về ví.";
            // The notification runs only after commit, so the agency is never told about a refund
            // that was rolled back.
            await _notifier.NotifyWithdrawalResultAsync(row, message);
            return InternalPriceResult<FranchiseWithdrawalItem>.Ok(await ToItemAsync(row), message);
        }
    }
}
