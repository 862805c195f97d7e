/*
 * Records bank-statement deposits into a franchise agency's wallet and lists recorded deposits. A
 * treasury user's deposit is validated, then written inside one transaction under a wallet lock
 * that also guards against a repeated bank reference. The deposit row and its matching NAP credit
 * entry are inserted in that transaction, and the entry id is linked back onto the deposit. After
 * commit, the balance is reloaded for the notification and the returned item. Listing restricts
 * non-global users to their own agency and maps rows to items with agency code and name.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    /// <summary>
    /// Khoản nạp tiền vào tài khoản LADA của bưu cục nhượng quyền + bút toán cộng
    /// ví (NAP) — kế toán quỹ ghi nhận sau khi đối chiếu sao kê ngân hàng.
    ///
    /// Trùng lặp: (WalletId, BankRef) không được trùng khoản đã ghi nhận chưa bị
    /// từ chối — kiểm tra ngay trong khóa ví.
    /// </summary>
    public class FranchiseWalletDepositService : IFranchiseWalletDepositService
    {
        /// <summary>Giới hạn số dòng trả về trong danh sách (đủ cho một tháng của một
        /// bưu cục; tránh trả cả bảng ở quy mô lớn).</summary>
        private const int ListLimit = 500;

        private readonly IRepository<FranchiseWalletDeposit> _depositRepo;
        private readonly IRepository<FranchiseWalletEntry> _entryRepo;
        private readonly IRepository<Agency> _agencyRepo;
        private readonly IFranchiseWalletService _wallets;
        private readonly IFranchiseLedgerStore _store;
        private readonly IFranchiseNotifier _notifier;
        private readonly ILogger<FranchiseWalletDepositService> _logger;
        /// <summary>
        /// Time source for every timestamp and for the not-after-today check; defaults to
        /// DateTimeHelper.CurrentTime when no clock is passed.
        /// </summary>
        private readonly Func<DateTimeOffset> _clock;

        public FranchiseWalletDepositService(
            IRepository<FranchiseWalletDeposit> depositRepo,
            IRepository<FranchiseWalletEntry> entryRepo,
            IRepository<Agency> agencyRepo,
            IFranchiseWalletService wallets,
            IFranchiseLedgerStore store,
            IFranchiseNotifier notifier,
            ILogger<FranchiseWalletDepositService> logger,
            Func<DateTimeOffset>? clock = null)
        {
            _depositRepo = depositRepo;
            _entryRepo = entryRepo;
            _agencyRepo = agencyRepo;
            _wallets = wallets;
            _store = store;
            _notifier = notifier;
            _logger = logger;
            _clock = clock ?? DateTimeHelper.CurrentTime;
        }

        public async Task<InternalPriceResult<FranchiseDepositItem>> RecordAsync(
            FranchiseDepositCreateModel model, InternalPriceActor actor)
        {
            // The permission check runs before the null-model check, so a caller without treasury
            // access gets Forbidden even when the model is null.
            var access = await _wallets.GetAccessAsync(actor.UserId);
            if (!access.IsTreasury)
            {
                return InternalPriceResult<FranchiseDepositItem>.Forbidden(
                    "Cần quyền kế toán quỹ (FranchiseWallet.Treasury).");
            }
            if (model == null)
            {
                return InternalPriceResult<FranchiseDepositItem>.Fail("Thiếu dữ liệu.");
            }
            // The value date is normalised through FranchiseWalletRules.VietnamDay before
            // validation, so both the future-date check and the stored date use the normalised
            // value. A default date is left untouched so that Validate reports it as missing.
            if (model.ValueDate != default)
            {
                model.ValueDate = FranchiseWalletRules.VietnamDay(model.ValueDate);
            }

            var now = _clock();
            var errors = Validate(model, now);
            // The agency is looked up only for a positive id; zero or a negative id yields null
            // and adds the not-found error. All errors are collected before returning, with the
            // first one used as the headline message.
            var agency = model.AgencyId > 0
                ? await _agencyRepo.Query().AsNoTracking()
                    .Where(a => a.Id == model.AgencyId)
                    .Select(a => new { a.Id, a.Code, a.Name, a.AgencyType })
                    .FirstOrDefaultAsync()
                : null;
            if (agency == null)
            {
                errors.Add("Không tìm thấy bưu cục.");
            }
            else if (agency.AgencyType != AgencyType.KyGuiNhuongQuyen)
            {
                errors.Add("Chỉ ghi nhận nạp cho ví bưu cục nhượng quyền.");
            }
            if (errors.Count > 0)
            {
                return InternalPriceResult<FranchiseDepositItem>.Fail(errors[0], errors);
            }

            // Trim is safe here because Validate already rejected a null or blank BankRef. The
            // trimmed form is what the duplicate check compares and what gets stored.
            var bankRef = model.BankRef.Trim();
            var content = (model.Content ?? string.Empty).Trim();
            FranchiseWalletDeposit deposit;
            try
            {
                // The ledger scope is disposed before CommitAsync runs. An early return inside the
                // block leaves without reaching the commit, so nothing from this call is committed
                // on those paths.
                await using var tx = _depositRepo.BeginTransaction();
                await using (var scope = new FranchiseLedgerScope(tx))
                {
                    // Lock the wallet first — the duplicate check below runs under this lock.
                    var locked = await _store.LockWalletAsync(model.AgencyId, scope);
                    // A null lock result means the agency has no wallet. That case is reported as
                    // a plain failure, not an error.
                    if (locked == null)
                    {
                        return InternalPriceResult<FranchiseDepositItem>.Fail(
                            "Bưu cục chưa bật ví — chưa ghi nhận nạp được.");
                    }

                    // Duplicate guard inside the lock — a concurrent recorder of the same
                    // reference waits, then sees the first row.
                    var duplicate = await scope.Db.Set<FranchiseWalletDeposit>().AsNoTracking()
                        .AnyAsync(d => d.WalletId == locked.WalletId && !d.IsDeleted
                            && d.BankRef == bankRef
                            && d.Status != FranchiseDepositStatus.Rejected);
                    // Only live rows block a repeat: a deleted deposit, or one in Rejected status,
                    // with the same reference does not, so a rejected reference can be recorded
                    // again.
                    if (duplicate)
                    {
                        return InternalPriceResult<FranchiseDepositItem>.Fail(
                            $"Mã giao dịch {bankRef} đã được ghi nhận cho ví này.");
                    }

                    // The deposit is created directly as Credited, with confirmer and confirmation
                    // time set to the recording user and now. ValueDate keeps only the date part.
                    deposit = new FranchiseWalletDeposit
                    {
                        WalletId = locked.WalletId,
                        AgencyId = model.AgencyId,
                        Amount = model.Amount,
                        ValueDate = model.ValueDate.Date,
                        BankRef = bankRef,
                        Content = content.Length == 0 ? null : content,
                        MatchMethod = FranchiseDepositMatchMethod.HeThong,
                        Status = FranchiseDepositStatus.Credited,
                        ConfirmedBy = actor.UserId,
                        ConfirmedByUserName = actor.UserName,
                        ConfirmedAt = now
                    };
                    Stamp(deposit, actor, now, isNew: true);
                    await _depositRepo.InsertAsync(deposit);

                    // The basis text is built after the deposit insert because it quotes
                    // deposit.Id. The content segment is added only when content is non-empty.
                    var basis = $"NAP · Khoản nạp #{deposit.Id} {Money(model.Amount)} ngày "
                        + $"{model.ValueDate:dd/MM/yyyy} · mã GD {bankRef}"
                        + (content.Length == 0 ? string.Empty : $" · nội dung \"{content}\"")
                        + $" — kế toán {actor.UserName} ghi nhận";
                    // EventAt is midnight of the value date at the Vietnam offset, while PostedAt
                    // is the recording time. The two differ whenever money is recorded on a later
                    // day than it arrived.
                    var entry = new FranchiseWalletEntry
                    {
                        WalletId = locked.WalletId,
                        AgencyId = model.AgencyId,
                        EntryType = WalletEntryType.Nap,
                        EntryCode = FranchiseLedgerPlanner.EntryCode(WalletEntryType.Nap),
                        Amount = model.Amount,
                        Status = WalletEntryStatus.Applied,
                        EventType = WalletEventType.Credited,
                        MoneyComponent = WalletMoneyComponent.None,
                        EventAt = new DateTimeOffset(model.ValueDate.Date, FranchiseSettlementRules.VietnamOffset),
                        PostedAt = now,
                        Basis = basis.Length > 512 ? basis[..511] + "…" : basis,
                        BaseAmount = model.Amount,
                        BaseIsOfficial = true
                    };
                    Stamp(entry, actor, now, isNew: true);
                    await _entryRepo.InsertAsync(entry);

                    // Linking the entry back onto the deposit happens in the same transaction, so
                    // either both rows and the link are committed or none are.
                    deposit.EntryId = entry.Id;
                    await _depositRepo.UpdateAsync(deposit);
                }
                await tx.CommitAsync();
            }
            catch (TimeoutException toEx)
            {
                // A timeout's own message is returned to the caller without logging. Every other
                // exception is logged and replaced by a generic message saying the wallet was not
                // credited.
                return InternalPriceResult<FranchiseDepositItem>.Fail(toEx.Message);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ví bưu cục: ghi nhận nạp cho chi nhánh {Agency} lỗi", model.AgencyId);
                return new InternalPriceResult<FranchiseDepositItem>
                {
                    Result = Lada.Framework.DTO.Result.Error,
                    Message = "Lỗi hệ thống khi ghi nhận nạp — ví chưa cộng."
                };
            }

            // The balance is read after commit, outside the transaction. If it comes back null,
            // the notification is sent with 0 and BalanceAfter stays null.
            var balance = await _store.LoadWalletBalanceAsync(model.AgencyId);
            _logger.LogInformation(
                "Ví bưu cục: {User} ghi nhận nạp #{Id} {Amount} cho chi nhánh {Agency} ({Ref})",
                actor.UserName, deposit.Id, deposit.Amount, model.AgencyId, bankRef);
            await _notifier.NotifyDepositRecordedAsync(deposit, balance?.Balance ?? 0m);
            // The batch mapper is reused for a single row so the item carries the agency code and
            // name. Single is safe because exactly one row goes in.
            var item = (await ToItemsAsync(new List<FranchiseWalletDeposit> { deposit })).Single();
            item.BalanceAfter = balance?.Balance;
            return InternalPriceResult<FranchiseDepositItem>.Ok(item,
                $"Đã cộng {Money(deposit.Amount)} vào ví {agency.Code}.");
        }

        public async Task<InternalPriceResult<List<FranchiseDepositItem>>> ListAsync(
            int? agencyId, InternalPriceActor actor)
        {
            var access = await _wallets.GetAccessAsync(actor.UserId);
            // A null, zero or negative agencyId means no agency filter, which stays in effect only
            // for users who can see all funds.
            int? target = agencyId is > 0 ? agencyId : (int?)null;
            if (!access.CanSeeAllFunds)
            {
                // A restricted user is always pinned to their own agency. For example, a request
                // with agencyId 0 becomes target = OwnAgencyId, while a request for another agency
                // is refused.
                if (!access.CanSeeFunds(access.OwnAgencyId))
                {
                    return InternalPriceResult<List<FranchiseDepositItem>>.Forbidden(
                        "Tài khoản chưa gắn với bưu cục nhượng quyền nào.");
                }
                if (target != null && target != access.OwnAgencyId)
                {
                    return InternalPriceResult<List<FranchiseDepositItem>>.Forbidden(
                        "Bưu cục chỉ xem được khoản nạp của chính mình.");
                }
                target = access.OwnAgencyId;
            }

            var q = _depositRepo.Query().AsNoTracking();
            if (target != null)
            {
                q = q.Where(d => d.AgencyId == target.Value);
            }
            // Rows are ordered newest value date first, with the higher Id first on ties, then cut
            // to ListLimit, so older deposits past that limit are not returned.
            var rows = await q.OrderByDescending(d => d.ValueDate).ThenByDescending(d => d.Id)
                .Take(ListLimit).ToListAsync();
            return InternalPriceResult<List<FranchiseDepositItem>>.Ok(await ToItemsAsync(rows));
        }

        /// <summary>
        /// Checks every field and returns all messages at once, empty when the model is valid.
        /// Other code can call it because it is public and static.
        /// </summary>
        public static List<string> Validate(FranchiseDepositCreateModel model, DateTimeOffset now)
        {
            var errors = new List<string>();
            // Amounts must be whole dong and positive: 1500.5 fails the truncate comparison, and 0
            // fails the sign test. The upper bound is checked only once those pass.
            if (model.Amount <= 0 || Math.Truncate(model.Amount) != model.Amount)
            {
                errors.Add("Số tiền nạp phải là số nguyên đồng lớn hơn 0.");
            }
            else if (model.Amount > 10_000_000_000m)
            {
                // Quá 10 tỷ có nghĩa là nhập nhầm số.
                errors.Add("Số tiền vượt 10 tỷ đồng — kiểm lại số đã gõ.");
            }
            // "Today" is the calendar date of now at the Vietnam offset, so a value date equal to
            // that local date passes even if UTC is still on the previous day.
            var today = now.ToOffset(FranchiseSettlementRules.VietnamOffset).Date;
            if (model.ValueDate == default)
            {
                errors.Add("Chọn ngày tiền vào tài khoản LADA.");
            }
            else if (model.ValueDate.Date > today)
            {
                errors.Add("Ngày tiền vào không được sau hôm nay.");
            }
            // Null BankRef and Content are treated as empty, so missing values produce messages
            // here instead of exceptions. Both length limits are measured after trimming.
            var bankRef = (model.BankRef ?? string.Empty).Trim();
            if (bankRef.Length == 0)
            {
                errors.Add("Nhập mã giao dịch ngân hàng.");
            }
            else if (bankRef.Length > 128)
            {
                errors.Add("Mã giao dịch tối đa 128 ký tự.");
            }
            if ((model.Content ?? string.Empty).Trim().Length > 500)
            {
                errors.Add("Nội dung tối đa 500 ký tự.");
            }
            return errors;
        }

        /// <summary>
        /// Maps a deposit status to its display label. Any status not listed falls back to the enum
        /// member's name.
        /// </summary>
        public static string StatusName(FranchiseDepositStatus s) => s switch
        {
            FranchiseDepositStatus.Pending => "Chờ xác nhận",
            FranchiseDepositStatus.Credited => "Đã cộng ví",
            FranchiseDepositStatus.Rejected => "Từ chối",
            _ => s.ToString()
        };

        /// <summary>Batch-map rows → items with agency code and name.</summary>
        private async Task<List<FranchiseDepositItem>> ToItemsAsync(List<FranchiseWalletDeposit> rows)
        {
            // Agencies are fetched in one query for the distinct ids, and no query runs for an
            // empty list. A deposit whose agency is not found gets null code and name.
            var agencyIds = rows.Select(r => r.AgencyId).Distinct().ToList();
            var agencies = agencyIds.Count == 0
                ? new Dictionary<int, (string Code, string Name)>()
                : (await _agencyRepo.QueryAll().AsNoTracking()
                    .Where(a => agencyIds.Contains(a.Id))
                    .Select(a => new { a.Id, a.Code, a.Name })
                    .ToListAsync())
                  .ToDictionary(a => a.Id, a => (a.Code, a.Name));
            return rows.Select(d => new FranchiseDepositItem
            {
                Id = d.Id,
                WalletId = d.WalletId,
                AgencyId = d.AgencyId,
                AgencyCode = agencies.TryGetValue(d.AgencyId, out var ag) ? ag.Code : null,
                AgencyName = agencies.TryGetValue(d.AgencyId, out var ag2) ? ag2.Name : null,
                Amount = d.Amount,
                ValueDate = d.ValueDate,
                BankRef = d.BankRef,
                Content = d.Content,
                MatchMethod = d.MatchMethod,
                Status = d.Status,
                StatusName = StatusName(d.Status),
                ConfirmedByUserName = d.ConfirmedByUserName,
                ConfirmedAt = d.ConfirmedAt,
                EntryId = d.EntryId
            }).ToList();
        }

        private static string Money(decimal v) => FranchiseNotifier.MoneyLabel(v);

        /// <summary>
        /// Creation fields are set only for new entities, while update fields are set on every
        /// call. A null user name is stored as an empty string.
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
