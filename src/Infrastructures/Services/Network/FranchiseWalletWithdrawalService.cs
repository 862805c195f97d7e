/*
 * Runs the withdrawal queue for a franchise agency's wallet. CreateAsync debits the wallet at once
 * by posting a negative ledger entry alongside a Pending withdrawal row. TransferAsync moves a
 * Pending row to Transferred with a bank reference and writes no further entry. CancelAsync and
 * RejectAsync pass the row to ReverseAsync. Every write path opens a repository transaction, wraps
 * it in a FranchiseLedgerScope and locks the agency's wallet through the ledger store before
 * reading or writing, so concurrent requests on one wallet serialize. Notifications and
 * low-balance warnings go out only after commit, and ListAsync and the item mappers batch-load
 * agency names and pending reversals for display.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    /// <summary>Hàng đợi rút tiền ví bưu cục: tạo lệnh → ví bị trừ ngay (bút toán rút) → kế toán quỹ xác nhận đã chuyển (mã giao dịch).
    /// Từ chối (kế toán quỹ, bắt buộc lý do) / huỷ (chủ bưu cục) → đảo lệnh.</summary>
    public partial class FranchiseWalletWithdrawalService : IFranchiseWalletWithdrawalService
    {
        /// <summary>
        /// MaxNoteLength limits both the creator's note and the treasury rejection reason;
        /// ListLimit caps how many rows ListAsync returns.
        /// </summary>
        private const int MaxNoteLength = 500;
        private const int ListLimit = 500;

        private readonly IRepository<FranchiseWalletWithdrawal> _withdrawalRepo;
        private readonly IRepository<FranchiseWallet> _walletRepo;
        private readonly IRepository<FranchiseWalletEntry> _entryRepo;
        private readonly IRepository<Agency> _agencyRepo;
        private readonly IFranchiseWalletService _wallets;
        private readonly IFranchiseLedgerStore _store;
        private readonly IFranchiseLedgerService _ledger;
        private readonly IFranchiseNotifier _notifier;
        private readonly Microsoft.Extensions.Logging.ILogger<FranchiseWalletWithdrawalService> _logger;
        private readonly Func<DateTimeOffset> _clock;

        public FranchiseWalletWithdrawalService(
            IRepository<FranchiseWalletWithdrawal> withdrawalRepo, IRepository<FranchiseWallet> walletRepo,
            IRepository<FranchiseWalletEntry> entryRepo, IRepository<Agency> agencyRepo,
            IFranchiseWalletService wallets, IFranchiseLedgerStore store, IFranchiseLedgerService ledger,
            IFranchiseNotifier notifier, Microsoft.Extensions.Logging.ILogger<FranchiseWalletWithdrawalService> logger,
            Func<DateTimeOffset>? clock = null)
        {
            _withdrawalRepo = withdrawalRepo;
            _walletRepo = walletRepo;
            _entryRepo = entryRepo;
            _agencyRepo = agencyRepo;
            _wallets = wallets;
            _store = store;
            _ledger = ledger;
            _notifier = notifier;
            _logger = logger;
            // When no clock is injected, DateTimeHelper.CurrentTime is used. Each public method
            // reads the clock once into `now`, so every timestamp written in one call matches.
            _clock = clock ?? DateTimeHelper.CurrentTime;
        }

        /// <summary>
        /// Checks run in order: permission, then payload, then note length, then an enabled wallet
        /// with a bank account. After that, everything that decides the amount happens under the
        /// wallet lock.
        /// </summary>
        public async Task<InternalPriceResult<FranchiseWithdrawalItem>> CreateAsync(FranchiseWithdrawalCreateModel model, InternalPriceActor actor)
        {
            // Permission is checked before the null-model check, so an unauthorized caller gets
            // Forbidden even when sending no body.
            var access = await _wallets.GetAccessAsync(actor.UserId);
            if (!access.CanWithdrawOwn)
                return InternalPriceResult<FranchiseWithdrawalItem>.Forbidden("Chỉ chủ bưu cục nhượng quyền (quyền rút tiền ví) tạo được lệnh rút của bưu cục mình.");
            if (model is null)
                return InternalPriceResult<FranchiseWithdrawalItem>.Fail("Thiếu dữ liệu.");
            // A null note becomes an empty string and is trimmed. An empty result is stored as
            // null on both the withdrawal and the entry.
            var note = (model.Note ?? string.Empty).Trim();
            if (note.Length > MaxNoteLength)
                return InternalPriceResult<FranchiseWithdrawalItem>.Fail($"Ghi chú tối đa {MaxNoteLength} ký tự.");

            var agencyId = access.OwnAgencyId;
            // This unlocked read is only an early exit with a clear message. The same condition is
            // enforced again by the lock at 82.
            var wallet = await _walletRepo.Query().AsNoTracking().FirstOrDefaultAsync(w => w.AgencyId == agencyId && w.Status == FranchiseWalletStatus.Enabled && w.EnabledAt != null);
            if (wallet is null)
                return InternalPriceResult<FranchiseWithdrawalItem>.Fail("Bưu cục chưa bật ví — chưa rút được.");
            // A wallet with no receiving bank account on file cannot be withdrawn from, because
            // the bank details are snapshotted onto the request.
            if (string.IsNullOrWhiteSpace(wallet.BankAccountNo))
                return InternalPriceResult<FranchiseWithdrawalItem>.Fail("CONTOSO chưa khai tài khoản nhận tiền rút của bưu cục — liên hệ kế toán CONTOSO.");
            var now = _clock();
            FranchiseWalletWithdrawal entity;

            try
            {
                await using var tx = _withdrawalRepo.BeginTransaction();
                await using (var scope = new FranchiseLedgerScope(tx))
                {
                    // LockWalletAsync gives the balance and hold used for the decision, and no
                    // other request on this wallet can change them until commit. A null result
                    // means no lockable enabled wallet.
                    var locked = await _store.LockWalletAsync(agencyId, scope);  // wallet lock inside the transaction — balance & count stable
                    if (locked is null)
                        return InternalPriceResult<FranchiseWithdrawalItem>.Fail("Bưu cục chưa bật ví — chưa rút được.");

                    // Limits and bank details are re-read after locking, so the decision and the
                    // bank snapshot reflect the state under the lock.
                    var fresh = await scope.Db.Set<FranchiseWallet>().AsNoTracking().FirstAsync(w => w.Id == locked.WalletId);
                    var startOfDay = StartOfDayVn(now);
                    // Counts today's requests since Vietnam midnight, skipping deleted, Cancelled
                    // and Rejected rows. Pending and Transferred requests both use up the
                    // WithdrawPerDay quota.
                    var countToday = await scope.Db.Set<FranchiseWalletWithdrawal>().AsNoTracking().CountAsync(
                        w => w.WalletId == locked.WalletId && !w.IsDeleted && w.RequestedAt >= startOfDay && w.Status != FranchiseWithdrawalStatus.Cancelled && w.Status != FranchiseWithdrawalStatus.Rejected);
                    // DecideWithdraw receives the locked balance and hold rather than the earlier
                    // unlocked read. On refusal, RefusalMessage adds the current maximum
                    // withdrawable amount.
                    var decision = FranchiseWalletRules.DecideWithdraw(locked.Balance, locked.HoldAmount, model.Amount, fresh.WithdrawMin, fresh.MinBalance, countToday, fresh.WithdrawPerDay);
                    if (!decision.Allowed)
                        return InternalPriceResult<FranchiseWithdrawalItem>.Fail(RefusalMessage(decision));

                    entity = new FranchiseWalletWithdrawal
                    {
                        WalletId = locked.WalletId,
                        AgencyId = agencyId,
                        Amount = model.Amount,
                        Status = FranchiseWithdrawalStatus.Pending,
                        RequestedBy = actor.UserId,
                        RequestedByUserName = actor.UserName,
                        RequestedAt = now,
                        Note = note.Length == 0 ? null : note,
                        // Snapshot TK bưu cục khai lúc tạo lệnh.
                        BankAccountNo = fresh.BankAccountNo,
                        BankName = fresh.BankName,
                        BankHolder = fresh.BankHolder
                    };
                    Stamp(entity, actor, now, isNew: true);
                    // The withdrawal is inserted before the entry because the entry's basis text
                    // quotes entity.Id.
                    await _withdrawalRepo.InsertAsync(entity);

                    int walletId = locked.WalletId, aid = agencyId;
                    // The entry carries the negative amount. Example: balance 5,000,000 and a
                    // request for 2,000,000 give an entry of -2,000,000 whose basis reports
                    // 5,000,000 before and 3,000,000 after. Event and posting time are both now.
                    var entry = NewEntry(walletId, aid, WalletEntryType.WithdrawalRequested, -model.Amount, now, now,
                        $"RUT · Lệnh rút #{entity.Id} {Money(model.Amount)} về {FranchiseNotifier.BankLabel(fresh.BankName, fresh.BankAccountNo, fresh.BankHolder)} " +
                        $"— trừ ngay khi tạo lệnh; số dư trước {Money(locked!.Balance)}, sau {Money(locked.Balance - model.Amount)} (tối thiểu {Money(fresh.MinBalance)})",
                        note.Length == 0 ? null : note, actor);
                    await _entryRepo.InsertAsync(entry);
                    // Links the withdrawal to its debit entry through a second update inside the
                    // same transaction.
                    entity.EntryId = entry.Id;
                    await _withdrawalRepo.UpdateAsync(entity);
                }
                // Commit happens only after the scope is disposed. The early returns inside the
                // block leave before this point.
                await tx.CommitAsync();
            }
            catch (TimeoutException e) { return InternalPriceResult<FranchiseWithdrawalItem>.Fail(e.Message); }
            catch (Exception e)
            {
                // Any other failure is logged with the agency. The caller is told the wallet was
                // not debited.
                _logger.LogError(e, "Ví bưu cục: tạo lệnh rút của chi nhánh {Agency} lỗi", agencyId);
                return new InternalPriceResult<FranchiseWithdrawalItem> { Result = Result.Fail, Message = "Lỗi hệ thống khi tạo lệnh rút — ví chưa bị trừ." };
            }

            // Everything from here runs after commit, so the notifier and low-balance warning see
            // the already-debited balance.
            _logger.LogInformation("Ví bưu cục: {User} tạo lệnh rút #{Id} {Amount} của chi nhánh {Agency}", actor.UserName, entity.Id, entity.Amount, agencyId);
            // Trừ ngay khi tạo lệnh → số dư đã ròng → cảnh báo nếu dưới ngưỡng.
            await _notifier.NotifyWithdrawalRequestedAsync(entity, access.OwnAgencyName ?? $"#{agencyId}");
            await _ledger.WarnLowBalanceAsync(new[] { agencyId });
            return InternalPriceResult<FranchiseWithdrawalItem>.Ok(await ToItemAsync(entity), $"Đã tạo lệnh rút {Money(entity.Amount)} — ví đã trừ, chờ CONTOSO chuyển tiền.");
        }

        /// <summary>
        /// Only the owning agency's withdrawal-permitted user may cancel. The status check and the
        /// reversal itself happen in ReverseAsync.
        /// </summary>
        public async Task<InternalPriceResult<FranchiseWithdrawalItem>> CancelAsync(int id, InternalPriceActor actor)
        {
            var access = await _wallets.GetAccessAsync(actor.UserId);
            if (!access.CanWithdrawOwn)
                return InternalPriceResult<FranchiseWithdrawalItem>.Forbidden("Chỉ chủ bưu cục huỷ được lệnh rút của bưu cục mình.");
            // Authorize against the withdrawal's own agency (AsNoTracking; LoadForUpdateAsync re-locks+re-reads in the tx).
            var meta = await _withdrawalRepo.Query().AsNoTracking().Where(w => w.Id == id).Select(w => new { w.AgencyId }).FirstOrDefaultAsync();
            if (meta is null)
                return InternalPriceResult<FranchiseWithdrawalItem>.NotFound("Không tìm thấy lệnh rút.");
            if (meta.AgencyId != access.OwnAgencyId)
                return InternalPriceResult<FranchiseWithdrawalItem>.Forbidden("Lệnh rút thuộc bưu cục khác.");

            // A cancel carries no reason and never waits for dual approval.
            return await ReverseAsync(id, actor, FranchiseWithdrawalStatus.Cancelled, reason: null, needsApproval: false);
        }

        /// <summary>
        /// Treasury only. The reference must be 1 to 128 characters after trimming. No ledger entry
        /// is posted because the wallet was already debited at creation.
        /// </summary>
        public async Task<InternalPriceResult<FranchiseWithdrawalItem>> TransferAsync(int id, FranchiseWithdrawalTransferModel model, InternalPriceActor actor)
        {
            var access = await _wallets.GetAccessAsync(actor.UserId);
            if (!access.IsTreasury)
                return InternalPriceResult<FranchiseWithdrawalItem>.Forbidden("Cần quyền kế toán quỹ (FranchiseWallet.Treasury).");
            var gd = (model?.TransferRef ?? string.Empty).Trim();
            if (gd.Length == 0)
                return InternalPriceResult<FranchiseWithdrawalItem>.Fail("Nhập mã giao dịch ngân hàng của lần chuyển.");
            if (gd.Length > 128)
                return InternalPriceResult<FranchiseWithdrawalItem>.Fail("Mã giao dịch tối đa 128 ký tự.");
            var now = _clock();
            FranchiseWalletWithdrawal? row;

            try
            {
                await using var tx = _withdrawalRepo.BeginTransaction();
                await using (var scope = new FranchiseLedgerScope(tx))
                {
                    // LoadForUpdateAsync locks the wallet before re-reading the row, so the status
                    // check below sees any cancel or reject that committed first.
                    row = await LoadForUpdateAsync(id, scope);
                    if (row is null)
                        return InternalPriceResult<FranchiseWithdrawalItem>.NotFound("Không tìm thấy lệnh rút.");
                    // Transferred, Rejected and Cancelled rows are all refused here, so a request
                    // can be confirmed at most once.
                    if (row.Status != FranchiseWithdrawalStatus.Pending)
                        return InternalPriceResult<FranchiseWithdrawalItem>.Fail($"Lệnh rút đang ở trạng thái \"{StatusName(row.Status)}\" — chỉ xác nhận được lệnh chờ chuyển.");

                    row.Status = FranchiseWithdrawalStatus.Transferred;
                    row.TransferredBy = actor.UserId;
                    row.TransferredByUserName = actor.UserName;
                    row.TransferredAt = now;
                    row.TransferRef = gd;
                    Stamp(row, actor, now, isNew: false);
                    await _withdrawalRepo.UpdateAsync(row);
                }
                await tx.CommitAsync();
            }
            catch (TimeoutException e) { return InternalPriceResult<FranchiseWithdrawalItem>.Fail(e.Message); }
            catch (Exception e)
            {
                _logger.LogError(e, "Ví bưu cục: xác nhận chuyển lệnh rút #{Id} lỗi", id);
                return new InternalPriceResult<FranchiseWithdrawalItem> { Result = Result.Fail, Message = "Lỗi hệ thống khi xác nhận chuyển tiền." };
            }

            _logger.LogInformation("Ví bưu cục: {User} xác nhận đã chuyển lệnh rút #{Id} ({Ref})", actor.UserName, id, gd);
            // `row` is non-null here because every path that leaves it null returned earlier.
            await _notifier.NotifyWithdrawalResultAsync(row!, $"CONTOSO đã chuyển {Money(row!.Amount)} về {FranchiseNotifier.BankLabel(row.BankName, row.BankAccountNo, row.BankHolder)} — mã giao dịch {gd}.");
            return InternalPriceResult<FranchiseWithdrawalItem>.Ok(await ToItemAsync(row));
        }

        /// <summary>
        /// Treasury only. The reason must be 5 to 500 characters after trimming.
        /// </summary>
        public async Task<InternalPriceResult<FranchiseWithdrawalItem>> RejectAsync(int id, FranchiseWithdrawalRejectModel model, InternalPriceActor actor)
        {
            var access = await _wallets.GetAccessAsync(actor.UserId);
            if (!access.IsTreasury)
                return InternalPriceResult<FranchiseWithdrawalItem>.Forbidden("Cần quyền kế toán quỹ (FranchiseWallet.Treasury).");
            var reason = (model?.Reason ?? string.Empty).Trim();
            if (reason.Length < 5)
                return InternalPriceResult<FranchiseWithdrawalItem>.Fail("Ghi lý do từ chối (ít nhất 5 ký tự).");
            if (reason.Length > MaxNoteLength)
                return InternalPriceResult<FranchiseWithdrawalItem>.Fail($"Lý do tối đa {MaxNoteLength} ký tự.");

            // The amount is cast to decimal? so a missing row (null) differs from a zero amount.
            // Only the amount is needed here, to compare against the dual-approval threshold.
            var amount = await _withdrawalRepo.Query().AsNoTracking().Where(w => w.Id == id).Select(w => (decimal?)w.Amount).FirstOrDefaultAsync();
            if (amount is null)
                return InternalPriceResult<FranchiseWithdrawalItem>.NotFound("Không tìm thấy lệnh rút.");
            var threshold = await _wallets.DualApprovalThresholdAsync();
            var needsApproval = FranchiseWalletRules.NeedsDualApproval(amount.Value, threshold);
            // Unlike a cancel, a reject can require a second approval, depending on amount and
            // threshold.
            return await ReverseAsync(id, actor, FranchiseWithdrawalStatus.Rejected, reason, needsApproval);
        }

        /// <summary>
        /// An agencyId that is null, zero or negative means no agency filter. That filter is only
        /// honoured for callers who can see all funds.
        /// </summary>
        public async Task<InternalPriceResult<FranchiseWithdrawalListItem>> ListAsync(int? agencyId, FranchiseWithdrawalStatus? status, InternalPriceActor actor)
        {
            var access = await _wallets.GetAccessAsync(actor.UserId);
            int? target = agencyId is > 0 ? agencyId : null;
            // Other callers are pinned to their own agency. Example: own agency 3 and a request
            // for 7 gives Forbidden, while a request for null is narrowed to 3.
            if (!access.CanSeeAllFunds)
            {
                // Bưu cục / nhân viên BC chỉ xem được lệnh rút của CHÍNH bưu cục mình.
                if (!access.CanSeeFunds(access.OwnAgencyId))
                    return InternalPriceResult<FranchiseWithdrawalListItem>.Forbidden("Tài khoản chưa gắn với bưu cục nhượng quyền nào.");
                if (target.HasValue && target != access.OwnAgencyId)
                    return InternalPriceResult<FranchiseWithdrawalListItem>.Forbidden("Bưu cục chỉ xem được lệnh rút của chính mình.");
                target = access.OwnAgencyId;
            }

            var query = _withdrawalRepo.Query().AsNoTracking();
            if (target.HasValue)
                query = query.Where(w => w.AgencyId == target.Value);
            if (status.HasValue)
                query = query.Where(w => w.Status == status.Value);
            // Newest requests come first, with ties on RequestedAt broken by descending Id, and at
            // most ListLimit rows are returned.
            var rows = await query.OrderByDescending(w => w.RequestedAt).ThenByDescending(w => w.Id).Take(ListLimit).ToListAsync();

            var result = new FranchiseWithdrawalListItem { Items = await ToItemsAsync(rows), AgencyId = target };
            // The balance summary is filled only for a single agency that has an enabled wallet
            // and a loadable balance. Otherwise those fields stay unset.
            if (target.HasValue)
            {
                var wallet = await _walletRepo.Query().AsNoTracking().FirstOrDefaultAsync(w => w.AgencyId == target.Value && w.Status == FranchiseWalletStatus.Enabled && w.EnabledAt != null);
                var balance = wallet is null ? null : await _store.LoadWalletBalanceAsync(target.Value);
                if (wallet is not null && balance is not null)
                {
                    result.Balance = balance.Balance;
                    // Balance minus hold minus minimum balance, floored at zero, with a negative
                    // hold treated as zero. Example: 10,000,000 − 2,000,000 − 1,000,000 =
                    // 7,000,000.
                    result.MaxWithdrawable = Math.Max(0M, balance.Balance - Math.Max(0M, wallet.HoldAmount) - wallet.MinBalance);
                    result.MinBalance = wallet.MinBalance;
                    result.WithdrawMin = wallet.WithdrawMin;
                    result.WithdrawPerDay = wallet.WithdrawPerDay;
                    result.BankLabel = string.IsNullOrWhiteSpace(wallet.BankAccountNo) ? null : FranchiseNotifier.BankLabel(wallet.BankName, wallet.BankAccountNo, wallet.BankHolder);
                }
            }
            return InternalPriceResult<FranchiseWithdrawalListItem>.Ok(result);
        }

        /// <summary>
        /// Reads the agency without tracking, locks that wallet inside the scope, then re-reads the
        /// row with tracking so the caller's later UpdateAsync applies its changes. Returns null
        /// when no row has this id.
        /// </summary>
        private async Task<FranchiseWalletWithdrawal?> LoadForUpdateAsync(int id, FranchiseLedgerScope scope)
        {
            var agencyId = await _withdrawalRepo.Query().AsNoTracking().Where(w => w.Id == id).Select(w => (int?)w.AgencyId).FirstOrDefaultAsync();
            if (agencyId is null)
                return null;
            await _store.LockWalletAsync(agencyId.Value, scope);            // wallet lock first, then row re-read
            return await _withdrawalRepo.Query().FirstOrDefaultAsync(w => w.Id == id);
        }

        private static FranchiseWalletEntry NewEntry(int walletId, int agencyId, WalletEntryType type, decimal amount, DateTimeOffset eventAt, DateTimeOffset? postedAt, string basis, string? reason, InternalPriceActor actor)
        {
            // Builds an already-posted official entry whose base is the absolute withdrawal
            // amount. A basis longer than 512 characters is cut to 511 plus an ellipsis, giving
            // exactly 512.
            var entry = new FranchiseWalletEntry
            {
                WalletId = walletId, AgencyId = agencyId,
                EntryType = type, EntryCode = FranchiseLedgerPlanner.EntryCode(type), Amount = amount,
                Status = WalletEntryStatus.Posted, EventType = WalletEventType.Official, MoneyComponent = WalletMoneyComponent.Unknown,
                EventAt = eventAt, PostedAt = postedAt,
                Basis = basis.Length > 512 ? basis[..511] + "…" : basis, Reason = reason,
                BaseAmount = Math.Abs(amount), BaseIsOfficial = true      // base = chính số tiền rút
            };
            Stamp(entry, actor, eventAt, isNew: true);
            return entry;
        }

        /// <summary>Human message for a refused withdrawal decision.</summary>
        public static string RefusalMessage(FranchiseWithdrawDecision decision)
        {
            // A null reason gets a generic default. The maximum withdrawable amount is appended
            // unless the reason already contains that phrase, so it never appears twice.
            var reason = decision.Reason ?? "Không đủ điều kiện rút.";
            return reason.Contains("Số tối đa được rút", StringComparison.Ordinal)
                ? reason
                : $"{reason} Số tối đa được rút hiện tại: {Money(decision.MaxWithdrawable)}.";
        }

        /// <summary>Start of the business day = 00:00 Vietnam time, as an offset.</summary>
        public static DateTimeOffset StartOfDayVn(DateTimeOffset now) => new DateTimeOffset(now.ToOffset(FranchiseSettlementRules.VietnamOffset).Date, FranchiseSettlementRules.VietnamOffset);

        /// <summary>
        /// Any status without a label falls back to the enum's name.
        /// </summary>
        public static string StatusName(FranchiseWithdrawalStatus s) => s switch
        {
            FranchiseWithdrawalStatus.Pending => "Chờ CONTOSO chuyển",
            FranchiseWithdrawalStatus.Transferred => "Đã chuyển",
            FranchiseWithdrawalStatus.Rejected => "Bị từ chối",
            FranchiseWithdrawalStatus.Cancelled => "Đã huỷ",
            _ => s.ToString()
        };

        /// <summary>
        /// Reuses the batch mapper for a single row, which also refreshes the agency name and the
        /// pending-reversal flag.
        /// </summary>
        private async Task<FranchiseWithdrawalItem> ToItemAsync(FranchiseWalletWithdrawal w)
            => (await ToItemsAsync(new List<FranchiseWalletWithdrawal> { w })).Single();

        private async Task<List<FranchiseWithdrawalItem>> ToItemsAsync(List<FranchiseWalletWithdrawal> rows)
        {
            // Agency codes and names are loaded once for the distinct ids, and the query is
            // skipped when there are no rows. Agencies that are not found leave the code and name
            // null.
            var agencyIds = rows.Select(r => r.AgencyId).Distinct().ToList();
            var agencies = agencyIds.Count == 0 ? new Dictionary<int, (string Code, string Name)>() : (await _agencyRepo.QueryAll().AsNoTracking()
                .Where(a => agencyIds.Contains(a.Id)).Select(a => new { a.Id, a.Code, a.Name }).ToListAsync()).ToDictionary(a => a.Id, a => (a.Code, a.Name));

            // Bút toán đảo đang chờ duyệt kép → FE hiển thị trạng thái chờ duyệt.
            var reversalIds = rows.Where(r => r.ReversalEntryId.HasValue).Select(r => r.ReversalEntryId!.Value).ToList();
            // Collects the reversal entries still awaiting approval, so each item can report
            // ReversalPendingApproval.
            var pending = reversalIds.Count == 0 ? new HashSet<long>() : (await _entryRepo.Query().AsNoTracking()
                .Where(e => reversalIds.Contains(e.Id) && e.Status == WalletEntryStatus.PendingApproval).Select(e => e.Id).ToListAsync()).ToHashSet();

            return rows.Select(w => new FranchiseWithdrawalItem
            {
                Id = w.Id, WalletId = w.WalletId, AgencyId = w.AgencyId,
                AgencyCode = agencies.TryGetValue(w.AgencyId, out var a) ? a.Code : null,
                AgencyName = agencies.TryGetValue(w.AgencyId, out var a2) ? a2.Name : null,
                Amount = w.Amount, Status = w.Status, StatusName = StatusName(w.Status),
                RequestedByUserName = w.RequestedByUserName, RequestedAt = w.RequestedAt, Note = w.Note,
                BankAccountNo = w.BankAccountNo, BankName = w.BankName, BankHolder = w.BankHolder,
                EntryId = w.EntryId, TransferredByUserName = w.TransferredByUserName, TransferredAt = w.TransferredAt,
                TransferRef = w.TransferRef, RejectedReason = w.RejectedReason, ReversalEntryId = w.ReversalEntryId,
                ReversalPendingApproval = w.ReversalEntryId.HasValue && pending.Contains(w.ReversalEntryId.Value)
            }).ToList();
        }

        /// <summary>
        /// Every amount in messages and entry text goes through the notifier's money label, so the
        /// formatting is consistent.
        /// </summary>
        private static string Money(decimal v) => FranchiseNotifier.MoneyLabel(v);

        /// <summary>
        /// Created fields are set only for new entities, while updated fields are set every time. A
        /// null user name is stored as an empty string.
        /// </summary>
        private static void Stamp(BaseEntity entity, InternalPriceActor actor, DateTimeOffset now, bool isNew)
        {
            if (isNew)
            {
                entity.CreatedTime = now;
                entity.CreatedBy = actor.UserId;
                entity.CreatedByUserName = actor.UserName ?? string.Empty;
            }
            entity.UpdatedTime = now;
            entity.UpdatedBy = actor.UserId;
            entity.UpdatedByUserName = actor.UserName ?? string.Empty;
        }
    }
}
