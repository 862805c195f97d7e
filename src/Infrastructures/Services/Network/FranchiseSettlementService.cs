/*
 * Runs the monthly reconciliation cycle between franchise post offices and the network. It builds
 * one settlement per agency and period from that agency's wallet entries, moves it through draft,
 * published, confirmed, locked and invoiced, and serves list, detail and Excel views of it. Every
 * method that takes an InternalPriceActor first resolves the caller's access from roles and the
 * user's agency, then loads the settlement and checks the requested status change with
 * FranchiseSettlementRules.CanTransition. Read, lock and export paths get period entries from
 * PeriodEntriesAsync, and generation applies the same FranchiseSettlementRules.BelongsTo test.
 * Publishing re-runs generation just before it changes the status, and locking refuses to proceed
 * if the live figures no longer match the published ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services.Fees;
using Lada.Framework.Infrastructures.Services.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    /// <summary>
    /// Keeps no mutable state beyond its injected dependencies, and each method reloads settlements
    /// from the repositories. Publish and Lock detect a concurrent refresh through IsStale, which
    /// compares the stored UpdatedTime with the value the client last saw.
    /// </summary>
    public class FranchiseSettlementService : IFranchiseSettlementService
    {
        /// <summary>
        /// Application-config key that ConfirmWorkingDaysAsync reads to get how many working days a
        /// post office has to confirm a published settlement.
        /// </summary>
        public const string ConfirmWorkingDaysKey = "FranchiseSettlement.ConfirmWorkingDays";

        private readonly IRepository<FranchiseSettlement> _settlementRepo;
        private readonly IRepository<FranchiseSettlementTotal> _totalRepo;
        private readonly IRepository<FranchiseWallet> _walletRepo;
        private readonly IRepository<FranchiseWalletEntry> _entryRepo;
        private readonly IRepository<Agency> _agencyRepo;
        private readonly IRepository<Holiday> _holidayRepo;
        private readonly IUserRepository<User> _userRepo;
        private readonly IUserRoleResolver _roleResolver;
        private readonly IFeeConfigProvider _feeConfig;
        private readonly IAppConfigService _appConfig;
        private readonly ILogger<FranchiseSettlementService> _logger;
        /// <summary>
        /// Time source for every timestamp, period-end check and confirm deadline in this class.
        /// Any Func&lt;DateTimeOffset&gt; can be passed, so period and deadline logic depends only
        /// on what that function returns.
        /// </summary>
        private readonly Func<DateTimeOffset> _clock;
        /// <summary>
        /// Optional. When it is null, PublishAsync skips the notification step.
        /// </summary>
        private readonly IFranchiseNotifier _notifier;
        /// <summary>
        /// Optional order-finance repository. When it is null, SaleToCustomerAsync has no per-order
        /// fee lookup and IntraRegionAsync returns an empty list.
        /// </summary>
        private readonly IRepository<OrderFin> _finRepo;

        public FranchiseSettlementService(
            IRepository<FranchiseSettlement> settlementRepo,
            IRepository<FranchiseSettlementTotal> totalRepo,
            IRepository<FranchiseWallet> walletRepo,
            IRepository<FranchiseWalletEntry> entryRepo,
            IRepository<Agency> agencyRepo,
            IRepository<Holiday> holidayRepo,
            IUserRepository<User> userRepo,
            IUserRoleResolver roleResolver,
            IFeeConfigProvider feeConfig,
            IAppConfigService appConfig,
            ILogger<FranchiseSettlementService> logger,
            Func<DateTimeOffset> clock = null,
            IFranchiseNotifier notifier = null,
            IRepository<OrderFin> finRepo = null)
        {
            _notifier = notifier;
            _finRepo = finRepo;
            _settlementRepo = settlementRepo;
            _totalRepo = totalRepo;
            _walletRepo = walletRepo;
            _entryRepo = entryRepo;
            _agencyRepo = agencyRepo;
            _holidayRepo = holidayRepo;
            _userRepo = userRepo;
            _roleResolver = roleResolver;
            _feeConfig = feeConfig;
            _appConfig = appConfig;
            _logger = logger;
            // Falls back to DateTimeHelper.CurrentTime when no clock is injected, so _clock is
            // never null after construction.
            _clock = clock ?? DateTimeHelper.CurrentTime;
        }

        /// <summary>
        /// Gives the calendar date at FranchiseSettlementRules.VietnamOffset rather than at the
        /// clock's own offset. Near midnight this can differ from the UTC date, so deadlines and
        /// auto-confirmation count days in that local calendar.
        /// </summary>
        private DateTime TodayVn()
        {
            var now = _clock().ToOffset(FranchiseSettlementRules.VietnamOffset);
            return now.Date;
        }

        #region Truy cập

        public async Task<FranchiseSettlementAccess> GetAccessAsync(int userId)
        {
            // A non-positive user id gets permissions resolved from no roles and no agency,
            // without any database query.
            if (userId <= 0)
                return new FranchiseSettlementAccess(
                    FranchiseSettlementNavPermissions.Resolve(null), 0, null, false);
            var permissions = FranchiseSettlementNavPermissions.Resolve(
                await _roleResolver.GetRolesAsync(userId));

            // A user without an AgencyId becomes agency 0, which means no own agency.
            var agencyId = await _userRepo.Query().Where(u => u.Id == userId)
                .Select(u => u.AgencyId).FirstOrDefaultAsync() ?? 0;
            if (agencyId <= 0)
                return new FranchiseSettlementAccess(permissions, 0, null, false);

            // Only the agency's name and type are projected; a missing row makes agency null
            // below.
            var agency = await _agencyRepo.Query().Where(a => a.Id == agencyId)
                .Select(a => new {a.Name, a.AgencyType}).FirstOrDefaultAsync();
            // If the user's agency row is not found, the own-agency id is reported as 0 and the
            // name as null. The last flag is true only for agencies of type FranchisePostOffice.
            return new FranchiseSettlementAccess(permissions, agency == null ? 0 : agencyId, agency?.Name,
                agency != null && agency.AgencyType == AgencyType.FranchisePostOffice);
        }

        #endregion

        #region Tìm kiếm & đọc phiếu

        public async Task<SmartTableResult<FranchiseSettlementItem>> SearchAsync(SmartTableParam param,
            InternalPriceActor actor)
        {
            var access = await GetAccessAsync(actor.UserId);
            // A positive requested page size is capped at 200, and a missing, zero or negative one
            // falls back to 25. For example, 500 becomes 200 and 0 becomes 25.
            var pageSize = param?.Pagination?.PageSize is > 0 and var ps ? Math.Min(ps, 200) : 25;
            // Page numbers are 1-based; 0 or a negative value is treated as page 1.
            var pageIndex = Math.Max(1, param?.Pagination?.PageIndex ?? 1);

            // Bưu cục chỉ thấy phiếu của mình; Ladar thấy tất cả — và thấy cả phiếu nháp.
            if (!access.Flags.CanManage && !access.CanViewOwn)
                return new SmartTableResult<FranchiseSettlementItem> {Items = new List<FranchiseSettlementItem>()};

            // Optional filters come from the smart-table predicate object and are parsed by
            // ReadInt. Keys are case-insensitive, and a non-numeric value is ignored.
            JObject predicate = param?.Search?.PredicateObject;
            var query = _settlementRepo.Query();
            var agencyId = ReadInt(predicate, "agencyId");
            // For non-managers, any client-supplied agencyId is replaced by their own agency, and
            // drafts are removed from the query.
            if (!access.Flags.CanManage)
            {
                agencyId = access.OwnAgencyId;
                query = query.Where(s => s.Status != FranchiseSettlementStatus.Draft);
            }
            // Reached with any agency filter: a manager's value from the predicate, or a
            // non-manager's own agency. An agency id of 0 or none adds no agency condition.
            if (agencyId is > 0)
                query = query.Where(s => s.AgencyId == agencyId);
            // Period and status filters apply only to positive values. Status is compared as the
            // integer value of the enum.
            if (ReadInt(predicate, "period") is { } period && period > 0)
                query = query.Where(s => s.Period == period);
            if (ReadInt(predicate, "status") is { } status && status > 0)
                query = query.Where(s => (int) s.Status == status);

            // The total is counted on the filtered query before paging, so it reflects all
            // matching settlements and not only the current page.
            var total = await query.CountAsync();
            var start = (pageIndex - 1) * pageSize;
            // Sorts newest period first, then by agency id, which keeps page contents stable
            // between requests.
            var list = await query.OrderByDescending(s => s.Period).ThenBy(s => s.AgencyId)
                .Skip(start).Take(pageSize).ToListAsync();
            var items = await ToItemsAsync(list);

            // For example, 51 matches with page size 25 give 3 pages. Page 3 then starts at offset
            // 50 and reports From = 51 and To = 51. With 0 matches, From is 0 and To is 0.
            var pageCount = (int) Math.Ceiling(total / (double) pageSize);
            return new SmartTableResult<FranchiseSettlementItem>
            {
                Items = items,
                TotalRecord = total,
                NumberOfPages = pageCount,
                From = total == 0 ? 0 : start + 1,
                To = Math.Min(start + pageSize, total),
                LastPage = pageCount,
            };
        }

        public async Task<InternalPriceResult<FranchiseSettlementDetail>> GetAsync(int id, InternalPriceActor actor)
        {
            var access = await GetAccessAsync(actor.UserId);
            // Access has to be checked after loading, because the settlement's agency decides
            // whether the caller may see it.
            var s = await _settlementRepo.Query().FirstOrDefaultAsync(x => x.Id == id);
            if (s == null)
                return InternalPriceResult<FranchiseSettlementDetail>.NotFound("Không tìm thấy phiếu đối soát.");
            // The check order matters: a missing settlement gives NotFound, another agency's
            // settlement gives Forbidden, and a draft seen by a non-manager also gives NotFound,
            // so a post office cannot tell unpublished drafts exist.
            if (!access.CanAccessAgency(s.AgencyId))
                return InternalPriceResult<FranchiseSettlementDetail>.Forbidden(
                    "Bưu cục chỉ xem được phiếu của chính mình.");
            if (!access.Flags.CanManage && s.Status == FranchiseSettlementStatus.Draft)
                return InternalPriceResult<FranchiseSettlementDetail>.NotFound("Phiếu đối soát chưa phát hành.");

            // All sections of the detail are derived from the same entry list, so the minutes,
            // statements, totals and customer and intra-region sections agree with each other.
            var entries = await PeriodEntriesAsync(s);
            var vatRate = await VatRateAsync(s);
            var statements = FranchiseSettlementRules.Statements(entries, vatRate);
            var minutes = FranchiseSettlementRules.Minutes(entries, s.OpeningBalance);
            var saleToCustomer = await SaleToCustomerAsync(s, entries);
            var intraRegion = await IntraRegionAsync(s, entries);

            // The Actions flags mirror the status checks in PublishAsync, ConfirmAsync, LockAsync
            // and MarkInvoicedAsync for display. Each of those methods still checks permission and
            // status itself.
            var detail = new FranchiseSettlementDetail
            {
                Minutes = ToMinutesItem(minutes),
                SaleToCustomer = saleToCustomer.Select(l => new FranchiseSaleToCustomerItem
                {
                    OrderId = l.OrderId, OrderCode = l.OrderCode, Kind = l.Kind,
                    Amount = l.Amount, EventAt = l.EventAt,
                }).ToList(),
                SaleToCustomerTotal = saleToCustomer.Sum(l => l.Amount),
                IntraRegionOrders = intraRegion.Select(l => new FranchiseIntraRegionOrderItem
                {
                    OrderId = l.OrderId, OrderCode = l.OrderCode, LockedAt = l.LockedAt,
                    DeclaredWeightGram = l.DeclaredWeightGram, Fee = l.Fee,
                    PayFeeTypeName = l.PayFeeTypeName,
                }).ToList(),
                IntraRegionTotal = intraRegion.Sum(l => l.Fee),
                Settlement = (await ToItemsAsync(new List<FranchiseSettlement> {s})).Single(),
                Totals = FranchiseSettlementRules.Totals(entries).Select(t => new FranchiseWalletTypeTotal
                {
                    EntryType = t.EntryType, EntryCode = t.EntryCode,
                    EntryName = FranchiseLedgerPlanner.EntryName(t.EntryType),
                    Posted = t.Amount, Count = t.EntryCount,
                }).ToList(),
                VatRate = vatRate,
                FenlelixToAgency = statements.FenlelixToAgency.Select(ToLine).ToList(),
                AgencyToFenlelix = statements.AgencyToFenlelix.Select(ToLine).ToList(),
                FenlelixToAgencyTotal = statements.FenlelixToAgencyTotal,
                AgencyToFenlelixTotal = statements.AgencyToFenlelixTotal,
                K1Appendix = await K1AppendixAsync(s),
                Actions = new FranchiseSettlementActions
                {
                    CanRefresh = access.Flags.CanManage && s.Status == FranchiseSettlementStatus.Draft,
                    CanPublish = access.Flags.CanManage && s.Status == FranchiseSettlementStatus.Draft,
                    CanConfirm = access.CanConfirmOwn && access.OwnAgencyId == s.AgencyId
                                 && s.Status == FranchiseSettlementStatus.Published,
                    CanLock = access.Flags.CanManage && s.Status == FranchiseSettlementStatus.Confirmed,
                    CanMarkInvoiced = access.Flags.CanManage && s.Status == FranchiseSettlementStatus.Locked,
                    CanExport = access.CanAccessAgency(s.AgencyId),
                    CanAddAdjustment = access.Flags.CanManage && access.Flags.CanAdjustWallet
                                       && s.Status == FranchiseSettlementStatus.Draft,
                },
            };
            return InternalPriceResult<FranchiseSettlementDetail>.Ok(detail);
        }

        #endregion

        #region Lập phiếu

        public async Task<InternalPriceResult<FranchiseSettlementGenerateItem>> GenerateAsync(
            FranchiseSettlementGenerateModel model, InternalPriceActor actor)
        {
            var access = await GetAccessAsync(actor.UserId);
            // Only managers may generate settlements.
            if (!access.Flags.CanManage)
                return InternalPriceResult<FranchiseSettlementGenerateItem>.Forbidden(
                    "Cần quyền quản lý đối soát bưu cục.");

            // Without a requested period, it defaults to the month before the current clock time
            // via FranchiseSettlementRules.PreviousPeriodOf.
            var period = model?.Period ?? FranchiseSettlementRules.PreviousPeriodOf(_clock());
            if (!FranchiseSettlementRules.IsValidPeriod(period))
                return InternalPriceResult<FranchiseSettlementGenerateItem>.Fail("Kỳ phải dạng yyyyMM.");
            // Only the period end is needed here. A period whose end is still in the future is
            // refused, so settlements are built only for finished months.
            var (_, to) = FranchiseSettlementRules.PeriodRange(period);
            if (to > _clock())
                return InternalPriceResult<FranchiseSettlementGenerateItem>.Fail(
                    "Kỳ chưa kết thúc — chỉ lập phiếu cho tháng đã qua.");

            // A null AgencyId in the model means every wallet is processed. The summary message
            // prints the period as MM/yyyy, for example 202403 as 03/2024.
            var item = await GenerateForPeriodAsync(period, model?.AgencyId, actor.UserName);
            return InternalPriceResult<FranchiseSettlementGenerateItem>.Ok(item,
                $"Kỳ {period % 100:00}/{period / 100}: tạo {item.Created}, làm mới {item.Refreshed}, bỏ qua {item.Skipped}.");
        }

        /// <summary>Lập/làm mới phiếu mọi bưu cục cho một kỳ.</summary>
        public async Task<FranchiseSettlementGenerateItem> GenerateForPeriodAsync(int period, int? agencyId,
            string actorUserName)
        {
            // Counts are accumulated per wallet. Each wallet ends up in exactly one of Created,
            // Refreshed or Skipped, and Messages explain only some of the skips.
            var item = new FranchiseSettlementGenerateItem {Period = period};
            // The same period bounds are stored on new settlements and used as the cutoff for
            // BelongsTo.
            var (from, to) = FranchiseSettlementRules.PeriodRange(period);

            // Settlements are built per wallet, not per agency row, so an agency without a wallet
            // gets no settlement.
            var wallets = await _walletRepo.Query()
                .Where(w => agencyId == null || w.AgencyId == agencyId).ToListAsync();
            foreach (var wallet in wallets)
            {
                // The agency is looked up with QueryAll, and only its code and name are needed for
                // messages and the settlement code. A missing agency leaves agency null, and the
                // wallet's agency id is used instead.
                var agency = await _agencyRepo.QueryAll().Where(a => a.Id == wallet.AgencyId)
                    .Select(a => new {a.Code, a.Name}).FirstOrDefaultAsync();

                var existing = await _settlementRepo.Query()
                    .FirstOrDefaultAsync(o => o.AgencyId == wallet.AgencyId && o.Period == period);
                // Only a draft can be refreshed. Published, confirmed, locked and invoiced
                // settlements are left untouched, and the skip message names their status.
                if (existing != null && existing.Status != FranchiseSettlementStatus.Draft)
                {
                    item.Skipped++;
                    item.Messages.Add(
                        $"{agency?.Code}: phiếu {FranchiseSettlementRules.StatusName(existing.Status).ToLowerInvariant()} — không làm mới.");
                    continue;
                }

                // Loads every other-period settlement of this agency once, and both ordering
                // checks below run on that list in memory.
                var sibling = await _settlementRepo.Query()
                    .Where(o => o.AgencyId == wallet.AgencyId && o.Period != period)
                    .Select(o => new {o.Period, o.Status}).ToListAsync();
                // Any earlier settlement not yet Locked or Invoiced blocks this period, and the
                // oldest one is reported. For example, generating 202405 while 202403 is still
                // Confirmed is skipped with a message naming 03/2024.
                var unfinished = sibling.Where(o => o.Period < period
                                                    && o.Status is not (FranchiseSettlementStatus.Locked
                                                        or FranchiseSettlementStatus.Invoiced))
                    .OrderBy(o => o.Period).FirstOrDefault();
                if (unfinished != null)
                {
                    item.Skipped++;
                    item.Messages.Add(
                        $"{agency?.Code}: phiếu kỳ {unfinished.Period % 100:00}/{unfinished.Period / 100} chưa khoá — khoá kỳ trước rồi mới lập kỳ này.");
                    continue;
                }

                // Đã lập phiếu cho kỳ mới hơn (kỳ cũ bị bỏ qua lâu ngày rồi mới chạy lại):
                // đừng lập ngược lại, chồng lên OpeningBalance của kỳ sau.
                var later = sibling.Where(o => o.Period > period).OrderBy(o => o.Period).FirstOrDefault();
                if (later != null)
                {
                    item.Skipped++;
                    item.Messages.Add(
                        $"{agency?.Code}: đã có phiếu kỳ {later.Period % 100:00}/{later.Period / 100} — không lập phiếu cho kỳ cũ hơn.");
                    continue;
                }

                // Reuses the existing draft so its id and history stay, otherwise builds a new
                // draft. The settlement code is built from the agency code, or the agency id when
                // the agency is missing, together with the period.
                var settlement = existing ?? new FranchiseSettlement
                {
                    AgencyId = wallet.AgencyId,
                    WalletId = wallet.Id,
                    Period = period,
                    Code = FranchiseSettlementRules.Code(
                        agency?.Code ?? wallet.AgencyId.ToString(CultureInfo.InvariantCulture), period),
                    Status = FranchiseSettlementStatus.Draft,
                    PeriodFrom = from,
                    PeriodTo = to,
                };

                // All entries of the agency are loaded, not only this period's, because the
                // closing balance needs entries already attached to other settlements.
                var all = await _entryRepo.Query()
                    .Where(e => e.AgencyId == wallet.AgencyId)
                    .ToListAsync();
                // Picks the entries that belong to this settlement up to the period end, using the
                // same rule PeriodEntriesAsync uses for unlocked settlements.
                var mine = all
                    .Where(e => FranchiseSettlementRules.BelongsTo(e, settlement.Id, to))
                    .ToList();
                // A new settlement is created only when the period has at least one entry. An
                // existing draft is still refreshed even if it has none, so its figures drop to
                // zero instead of going stale.
                if (existing == null && mine.Count == 0)
                {
                    item.Skipped++;
                    continue;
                }

                // The closing balance sums the entries that count in the balance and are either
                // this period's or already attached to another settlement. For example, 1,000,000
                // on earlier locked settlements plus 300,000 this period gives a closing balance
                // of 1,300,000.
                var closing = all.Where(e => FranchiseLedgerPlanner.CountsInBalance(e)
                                             && (mine.Contains(e)
                                                 || e.SettlementId is { } sid && sid != settlement.Id))
                    .Sum(e => e.Amount);
                // The net amount sums all of this period's entries, and the opening balance is
                // derived as closing minus net. In the example above, the opening balance is
                // 1,300,000 − 300,000 = 1,000,000.
                settlement.NetAmount = mine.Sum(e => e.Amount);
                settlement.ClosingBalance = closing;
                settlement.OpeningBalance = closing - settlement.NetAmount;
                settlement.EntryCount = mine.Count;

                var now = _clock();
                // Creation fields are set only for a new settlement. A refreshed draft keeps its
                // original creation stamp.
                Stamp(settlement, actorUserName, now, existing == null);

                // The settlement is saved before its totals are replaced, because
                // ReplaceTotalsAsync tags each total with settlement.Id.
                if (existing == null)
                {
                    await _settlementRepo.InsertAsync(settlement);
                    item.Created++;
                }
                else
                {
                    await _settlementRepo.UpdateAsync(settlement);
                    item.Refreshed++;
                }
                // Type totals are rebuilt from the same entry list used for NetAmount and
                // EntryCount.
                await ReplaceTotalsAsync(settlement, mine, actorUserName, now);
            }
            return item;
        }

        #endregion

        #region Chuyển phiếu

        public async Task<InternalPriceResult<FranchiseSettlementItem>> PublishAsync(int id,
            FranchiseSettlementNoteModel model, InternalPriceActor actor)
        {
            var access = await GetAccessAsync(actor.UserId);
            if (!access.Flags.CanManage)
                return InternalPriceResult<FranchiseSettlementItem>.Forbidden(
                    "Cần quyền quản lý đối soát bưu cục.");
            var s = await _settlementRepo.Query().FirstOrDefaultAsync(x => x.Id == id);
            if (s == null)
                return InternalPriceResult<FranchiseSettlementItem>.NotFound("Không tìm thấy phiếu đối soát.");
            // Only a transition allowed by the rules, in practice from draft, can be published.
            if (!FranchiseSettlementRules.CanTransition(s.Status, FranchiseSettlementStatus.Published))
                return InternalPriceResult<FranchiseSettlementItem>.Fail("Chỉ phát hành được phiếu nháp.");
            // Refuses to publish when the draft changed after the client loaded it. A missing
            // expected time skips this check.
            if (IsStale(s, model?.ExpectedUpdatedTime))
                return InternalPriceResult<FranchiseSettlementItem>.Fail(
                    "Phiếu vừa được làm mới — tải lại rồi phát hành.");

            // Tính lại ngay trước khi chốt để số liệu gửi bưu cục khớp sổ.
            await GenerateForPeriodAsync(s.Period, s.AgencyId, actor.UserName);
            // Reloads the settlement, because the regeneration may have written new amounts and a
            // new UpdatedTime that the earlier instance does not show.
            s = await _settlementRepo.Query().FirstAsync(x => x.Id == id);

            var now = _clock();
            // The deadline counts working days from today in local time. Holidays are loaded for a
            // 60-day window from today, so only holidays inside that window can push the deadline
            // back.
            var days = await ConfirmWorkingDaysAsync();
            var today = TodayVn();
            var holidays = await HolidaysAsync(today, today.AddDays(60));
            s.Status = FranchiseSettlementStatus.Published;
            s.PublishedAt = now;
            s.PublishedByUserName = actor.UserName;
            s.ConfirmDeadline = FranchiseSettlementRules.ConfirmDeadline(today, days, holidays);
            if (!string.IsNullOrWhiteSpace(model?.Note))
                s.Note = model.Note.Trim().Length > 1000 ? model.Note.Trim()[..1000] : model.Note.Trim();
            Stamp(s, actor.UserName, now, false);
            // The published status is saved before the notification is attempted.
            await _settlementRepo.UpdateAsync(s);

            _logger.LogInformation("Đối soát bưu cục: {User} phát hành {Code}, hạn xác nhận {Deadline:dd/MM/yyyy}",
                actor.UserName, s.Code, s.ConfirmDeadline);
            // A notification failure is logged and swallowed, so the settlement stays published
            // and the call still succeeds.
            if (_notifier != null)
                try
                {
                    await _notifier.NotifySettlementPublishedAsync(s);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Đối soát bưu cục: lỗi khi báo bưu cục phiếu {Code}", s.Code);
                }
            var items = await ToItemsAsync(new List<FranchiseSettlement> {s});
            return InternalPriceResult<FranchiseSettlementItem>.Ok(items.Single(),
                $"Đã phát hành {s.Code}. Bưu cục xác nhận trước hết ngày {s.ConfirmDeadline:dd/MM/yyyy}, quá hạn hệ thống tự xác nhận.");
        }

        public async Task<InternalPriceResult<FranchiseSettlementItem>> ConfirmAsync(int id,
            InternalPriceActor actor)
        {
            var access = await GetAccessAsync(actor.UserId);
            var s = await _settlementRepo.Query().FirstOrDefaultAsync(x => x.Id == id);
            if (s == null)
                return InternalPriceResult<FranchiseSettlementItem>.NotFound("Không tìm thấy phiếu đối soát.");
            // Only a user allowed to confirm their own agency's settlement, and belonging to this
            // settlement's agency, may confirm; managers get Forbidden here unless that also
            // holds.
            if (!access.CanConfirmOwn || access.OwnAgencyId != s.AgencyId)
                return InternalPriceResult<FranchiseSettlementItem>.Forbidden(
                    "Chỉ bưu cục của phiếu xác nhận được phiếu.");
            // Confirmation is allowed only from the status the rules permit, which the error
            // message calls awaiting confirmation.
            if (!FranchiseSettlementRules.CanTransition(s.Status, FranchiseSettlementStatus.Confirmed))
                return InternalPriceResult<FranchiseSettlementItem>.Fail("Phiếu không ở trạng thái chờ xác nhận.");

            var now = _clock();
            // Manual confirmation records the user id and name and clears IsAutoConfirmed. Unlike
            // Publish and Lock, no staleness check is made.
            s.Status = FranchiseSettlementStatus.Confirmed;
            s.ConfirmedBy = actor.UserId;
            s.ConfirmedByUserName = actor.UserName;
            s.ConfirmedAt = now;
            s.IsAutoConfirmed = false;
            Stamp(s, actor.UserName, now, false);
            await _settlementRepo.UpdateAsync(s);
            var items = await ToItemsAsync(new List<FranchiseSettlement> {s});
            return InternalPriceResult<FranchiseSettlementItem>.Ok(items.Single(), $"Đã xác nhận {s.Code}.");
        }

        /// <summary>Phiếu quá hạn xác nhận được hệ thống tự xác nhận thay bưu cục.</summary>
        public async Task<int> AutoConfirmDueAsync()
        {
            var today = TodayVn();
            // The database query only narrows to published settlements that have a deadline.
            // Whether the deadline has passed is decided in memory by
            // FranchiseSettlementRules.IsAutoConfirmDue against today's local date.
            var due = await _settlementRepo.Query()
                .Where(s => s.Status == FranchiseSettlementStatus.Published && s.ConfirmDeadline != null)
                .ToListAsync();
            var count = 0;
            foreach (var s in due.Where(s => FranchiseSettlementRules.IsAutoConfirmDue(s.ConfirmDeadline, today)))
            {
                // Each settlement is stamped with the clock time at its own update and saved one
                // at a time, so a failure part way leaves the earlier ones already confirmed.
                var now = _clock();
                s.Status = FranchiseSettlementStatus.Confirmed;
                s.IsAutoConfirmed = true;
                s.ConfirmedAt = now;
                // Automatic confirmation leaves ConfirmedBy unset and records a fixed confirmer
                // label and a fixed system user name instead of a person.
                s.ConfirmedByUserName = "Tự xác nhận (quá hạn)";
                Stamp(s, "franchise-settlement", now, false);
                await _settlementRepo.UpdateAsync(s);
                count++;
            }
            if (count > 0)
                _logger.LogInformation("Đối soát bưu cục: tự xác nhận {Count} phiếu quá hạn", count);
            // Returns how many settlements were auto-confirmed; 0 means none were due and nothing
            // is logged.
            return count;
        }

        public async Task<InternalPriceResult<FranchiseSettlementItem>> LockAsync(int id,
            FranchiseSettlementNoteModel model, InternalPriceActor actor)
        {
            var access = await GetAccessAsync(actor.UserId);
            if (!access.Flags.CanManage)
                return InternalPriceResult<FranchiseSettlementItem>.Forbidden(
                    "Cần quyền quản lý đối soát bưu cục.");
            var s = await _settlementRepo.Query().FirstOrDefaultAsync(x => x.Id == id);
            if (s == null)
                return InternalPriceResult<FranchiseSettlementItem>.NotFound("Không tìm thấy phiếu đối soát.");
            // Only a settlement in a status the rules allow to lock, confirmed per the message,
            // can be locked.
            if (!FranchiseSettlementRules.CanTransition(s.Status, FranchiseSettlementStatus.Locked))
                return InternalPriceResult<FranchiseSettlementItem>.Fail("Chỉ khoá được phiếu bưu cục đã xác nhận.");
            if (IsStale(s, model?.ExpectedUpdatedTime))
                return InternalPriceResult<FranchiseSettlementItem>.Fail(
                    "Phiếu vừa được cập nhật — tải lại rồi khoá.");

            // For a not-yet-locked settlement this loads the live period entries, so the
            // comparison below sees entries that arrived after publishing.
            var entries = await PeriodEntriesAsync(s);
            // Số liệu phải trùng đúng lúc phát hành: nếu có bút toán lỡ rơi vào kỳ (backfill),
            // không khoá — để yên và báo kỹ thuật chỉnh tay có chứng từ.
            var liveNet = entries.Sum(e => e.Amount);
            // For example, if 5 entries totalling 1,200,000 were published but 6 entries totalling
            // 1,350,000 now belong to the period, the lock is refused. The message shows both
            // figures.
            if (liveNet != s.NetAmount || entries.Count != s.EntryCount)
                return InternalPriceResult<FranchiseSettlementItem>.Fail(
                    $"Số liệu kỳ đã đổi sau khi phát hành ({s.NetAmount:#,##0} → {liveNet:#,##0} đ, {s.EntryCount} → {entries.Count} dòng) — không khoá; báo kỹ thuật soát.");

            var now = _clock();
            // Entry updates and the status change are committed together, so entries are never
            // marked reconciled against a settlement that did not lock.
            using var tx = _settlementRepo.BeginTransaction();
            try
            {
                // Attaching each entry to this settlement is what later makes PeriodEntriesAsync
                // read a locked settlement by SettlementId instead of by period rule.
                foreach (var e in entries)
                {
                    e.SettlementId = s.Id;
                    e.Status = WalletEntryStatus.Reconciled;
                    Stamp(e, actor.UserName, now, false);
                }
                if (entries.Count > 0)
                    await _entryRepo.UpdateAsync(entries);

                s.Status = FranchiseSettlementStatus.Locked;
                s.LockedAt = now;
                s.LockedByUserName = actor.UserName;
                Stamp(s, actor.UserName, now, false);
                await _settlementRepo.UpdateAsync(s);
                await tx.CommitAsync();
            }
            catch (Exception ex)
            {
                // On any failure the transaction is rolled back and an Error result is returned
                // instead of rethrowing.
                await tx.RollbackAsync();
                _logger.LogError(ex, "Đối soát bưu cục: khoá {Code} lỗi", s.Code);
                return new InternalPriceResult<FranchiseSettlementItem>
                {
                    Result = Lada.Framework.DTO.Result.Error, Message = "Lỗi hệ thống khi khoá phiếu.",
                };
            }

            var items = await ToItemsAsync(new List<FranchiseSettlement> {s});
            return InternalPriceResult<FranchiseSettlementItem>.Ok(items.Single(),
                $"Đã khoá {s.Code}: {entries.Count} dòng chuyển sang đã đối soát. Điều chỉnh sau đây vào kỳ sau.");
        }

        public async Task<InternalPriceResult<FranchiseSettlementItem>> MarkInvoicedAsync(int id,
            FranchiseSettlementInvoiceModel model, InternalPriceActor actor)
        {
            var access = await GetAccessAsync(actor.UserId);
            if (!access.Flags.CanManage)
                return InternalPriceResult<FranchiseSettlementItem>.Forbidden(
                    "Cần quyền quản lý đối soát bưu cục.");
            var s = await _settlementRepo.Query().FirstOrDefaultAsync(x => x.Id == id);
            if (s == null)
                return InternalPriceResult<FranchiseSettlementItem>.NotFound("Không tìm thấy phiếu đối soát.");
            if (!FranchiseSettlementRules.CanTransition(s.Status, FranchiseSettlementStatus.Invoiced))
                return InternalPriceResult<FranchiseSettlementItem>.Fail("Chỉ đánh dấu hoá đơn cho phiếu đã khoá.");

            // Each invoice number is optional and trimmed. At least one must be present, and each
            // is limited to 64 characters.
            var noA = (model?.InvoiceNoFenlelixToAgency ?? string.Empty).Trim();
            var noB = (model?.InvoiceNoAgencyToFenlelix ?? string.Empty).Trim();
            if (noA.Length == 0 && noB.Length == 0)
                return InternalPriceResult<FranchiseSettlementItem>.Fail("Ghi ít nhất một số hoá đơn.");
            if (noA.Length > 64 || noB.Length > 64)
                return InternalPriceResult<FranchiseSettlementItem>.Fail("Số hoá đơn tối đa 64 ký tự.");

            var now = _clock();
            // Only entries already reconciled against this settlement are moved to Invoiced.
            var entries = await _entryRepo.Query()
                .Where(e => e.SettlementId == s.Id && e.Status == WalletEntryStatus.Reconciled).ToListAsync();
            // As in LockAsync, entry and settlement updates are committed together or rolled back
            // together.
            using var tx = _settlementRepo.BeginTransaction();
            try
            {
                foreach (var e in entries)
                {
                    e.Status = WalletEntryStatus.Invoiced;
                    Stamp(e, actor.UserName, now, false);
                }
                if (entries.Count > 0)
                    await _entryRepo.UpdateAsync(entries);

                s.Status = FranchiseSettlementStatus.Invoiced;
                // An empty invoice number is stored as null instead of an empty string.
                s.InvoiceNoFenlelixToAgency = noA.Length > 0 ? noA : null;
                s.InvoiceNoAgencyToFenlelix = noB.Length > 0 ? noB : null;
                s.InvoicedAt = now;
                s.InvoicedByUserName = actor.UserName;
                Stamp(s, actor.UserName, now, false);
                await _settlementRepo.UpdateAsync(s);
                await tx.CommitAsync();
            }
            catch (Exception ex)
            {
                await tx.RollbackAsync();
                _logger.LogError(ex, "Đối soát bưu cục: đánh dấu hoá đơn {Code} lỗi", s.Code);
                return new InternalPriceResult<FranchiseSettlementItem>
                {
                    Result = Lada.Framework.DTO.Result.Error, Message = "Lỗi hệ thống khi đánh dấu hoá đơn.",
                };
            }

            var items = await ToItemsAsync(new List<FranchiseSettlement> {s});
            return InternalPriceResult<FranchiseSettlementItem>.Ok(items.Single(), $"Đã đánh dấu lập hoá đơn {s.Code}.");
        }

        #endregion

        #region Xuất bảng kê

        /// <summary>Bảng kê Excel.
        /// type: 0 = tổng hợp (mặc định), 1 = Fenlelix→bưu cục, 2 = bưu cục→Fenlelix,
        /// 3 = bưu cục→khách, 4 = chi tiết, 5 = đơn nội vùng.</summary>
        public async Task<FranchiseSettlementFileResult> ExportAsync(int id, int type, InternalPriceActor actor)
        {
            var access = await GetAccessAsync(actor.UserId);
            var s = await _settlementRepo.Query().FirstOrDefaultAsync(x => x.Id == id);
            if (s == null)
                return new FranchiseSettlementFileResult {Result = Lada.Framework.DTO.Result.Fail,
                    Message = "Không tìm thấy phiếu đối soát.", IsNotFound = true};
            // Export uses the same access rules as GetAsync: another agency's settlement is
            // forbidden, and a draft seen by a non-manager is reported as not found.
            if (!access.CanAccessAgency(s.AgencyId))
                return new FranchiseSettlementFileResult {Result = Lada.Framework.DTO.Result.Fail,
                    Message = "Bưu cục chỉ tải được bảng kê của chính mình.", IsForbidden = true};
            if (!access.Flags.CanManage && s.Status == FranchiseSettlementStatus.Draft)
                return new FranchiseSettlementFileResult {Result = Lada.Framework.DTO.Result.Fail,
                    Message = "Phiếu đối soát chưa phát hành.", IsNotFound = true};
            // The type is validated only after the access checks, so an unauthorised caller learns
            // nothing from an invalid type.
            if (type is < 0 or > 5)
                return new FranchiseSettlementFileResult {Result = Lada.Framework.DTO.Result.Fail,
                    Message = "Loại bảng kê: 0 (tất cả), 1–5."};

            var entries = await PeriodEntriesAsync(s);
            var vatRate = await VatRateAsync(s);
            // Company name and tax code may be null and are passed through as they are. A missing
            // agency code or name becomes an empty string.
            var agency = await _agencyRepo.QueryAll().Where(a => a.Id == s.AgencyId)
                .Select(a => new {a.Code, a.Name, a.CompanyName, a.CompanyTaxCode})
                .FirstOrDefaultAsync();

            // The export context holds the same derived sections as GetAsync, plus the agency
            // details and the clock time at export.
            var ctx = new FranchiseSettlementExportContext(
                s,
                agency?.Code ?? string.Empty,
                agency?.Name ?? string.Empty,
                agency?.CompanyName,
                agency?.CompanyTaxCode,
                entries,
                FranchiseSettlementRules.Statements(entries, vatRate),
                await SaleToCustomerAsync(s, entries),
                FranchiseSettlementRules.Minutes(entries, s.OpeningBalance),
                _clock(),
                await IntraRegionAsync(s, entries));
            var bytes = FranchiseSettlementExcelBuilder.Build(ctx, type);
            // Every type from 1 to 5 has its own file-name suffix, and type 0 falls to the general
            // suffix. The file name is then the settlement code, that suffix and .xlsx.
            var suffix = type switch
            {
                1 => "fenlelix-ve-buu-cuc",
                2 => "buu-cuc-ve-fenlelix",
                3 => "buu-cuc-ve-khach",
                4 => "chi-tiet",
                5 => "don-noi-vung",
                _ => "bang-ke",
            };
            return new FranchiseSettlementFileResult
            {
                Result = Lada.Framework.DTO.Result.Success,
                Content = bytes,
                FileName = $"{s.Code}-{suffix}.xlsx",
            };
        }
        #endregion

        #region Danh sách bưu cục

        public async Task<InternalPriceResult<List<FranchiseSettlementAgencyItem>>> ListAgenciesAsync(
            InternalPriceActor actor)
        {
            var access = await GetAccessAsync(actor.UserId);
            if (!access.Flags.CanManage)
                return InternalPriceResult<List<FranchiseSettlementAgencyItem>>.Forbidden(
                    "Cần quyền quản lý đối soát bưu cục.");
            // Lists only agencies of type FranchisePostOffice, sorted by name. Null codes or names
            // become empty strings, and IsActive is true only for Active agencies.
            var items = await _agencyRepo.Query()
                .Where(a => a.AgencyType == AgencyType.FranchisePostOffice)
                .OrderBy(a => a.Name)
                .Select(a => new FranchiseSettlementAgencyItem
                {
                    AgencyId = a.Id, AgencyCode = a.Code ?? string.Empty,
                    AgencyName = a.Name ?? string.Empty, IsActive = a.Status == AgencyStatus.Active,
                })
                .ToListAsync();
            return InternalPriceResult<List<FranchiseSettlementAgencyItem>>.Ok(items);
        }

        #endregion

        #region Nạp dữ liệu kỳ

        /// <summary>Bút toán thuộc kỳ: phiếu đã khoá hoặc đã lập hoá đơn lấy đúng các bút toán đã gắn phiếu;
        /// phiếu chưa khoá lấy các bút toán chưa gắn phiếu khác mà thuộc kỳ.
        /// Mọi đường đọc/lập phiếu đều qua đây để số liệu luôn sống theo một luật.</summary>
        private async Task<List<FranchiseWalletEntry>> PeriodEntriesAsync(FranchiseSettlement s)
        {
            // Locked and invoiced settlements return exactly the entries attached to them, so
            // later entries or rule changes cannot alter their figures.
            if (s.Status is FranchiseSettlementStatus.Locked or FranchiseSettlementStatus.Invoiced)
                return await _entryRepo.Query()
                    .Where(e => e.SettlementId == s.Id)
                    .OrderBy(e => e.EventAt).ThenBy(e => e.Id).ToListAsync();
            // Unlocked settlements consider this agency's entries that are unattached or already
            // attached to this settlement, then filter them in memory with BelongsTo and the
            // period end.
            var all = await _entryRepo.Query()
                .Where(e => e.AgencyId == s.AgencyId && (e.SettlementId == null || e.SettlementId == s.Id))
                .ToListAsync();
            // Sorting by event time and then id gives a stable order even when several entries
            // share a timestamp.
            return all.Where(e => FranchiseSettlementRules.BelongsTo(e, s.Id, s.PeriodTo))
                .OrderBy(e => e.EventAt).ThenBy(e => e.Id).ToList();
        }

        /// <summary>Bán cho khách: bút toán của kỳ cộng bút toán bán cho khách ghi trong kỳ.
        /// Đơn có cước nhưng không có COD lấy phí thực từ đơn (trừ phí COD).</summary>
        private async Task<List<FranchiseSaleToCustomerLine>> SaleToCustomerAsync(FranchiseSettlement s,
            List<FranchiseWalletEntry> entries)
        {
            // Adds sale-to-customer entries posted within [PeriodFrom, PeriodTo), excluding
            // cancelled ones, read without tracking, to the period entries.
            var all = await _entryRepo.Query().AsNoTracking()
                .Where(e => e.AgencyId == s.AgencyId && e.EntryType == WalletEntryType.SaleToCustomer
                            && e.Status != WalletEntryStatus.Cancelled
                            && e.PostedAt != null && e.PostedAt >= s.PeriodFrom && e.PostedAt < s.PeriodTo)
                .ToListAsync();
            var all2 = entries.Concat(all).ToList();
            // Picks orders that have a shipping-fee entry but no COD-collection entry among the
            // combined entries. Only these orders get a fee looked up from order finance.
            var ckOrders = all2.Where(e => e.EntryType == WalletEntryType.ShippingFee && e.OrderId != null)
                .Select(e => e.OrderId!.Value)
                .Except(all2.Where(e => e.EntryType == WalletEntryType.CodCollection && e.OrderId != null)
                    .Select(e => e.OrderId!.Value))
                .Distinct().ToList();
            var fees = new Dictionary<int, decimal>();
            if (ckOrders.Count > 0 && _finRepo != null)
            {
                var fins = await _finRepo.QueryAll().AsNoTracking()
                    .Where(f => ckOrders.Contains(f.Id)).ToListAsync();
                // The fee is the official fee, or the total fee when there is no official fee,
                // minus the COD fee, floored at zero. For example, a total fee of 50,000 with a
                // COD fee of 5,000 gives 45,000.
                fees = fins.ToDictionary(f => f.Id, f => Math.Max(0m, (f.OfficialFee ?? f.TotalFee) - f.CodFee));
            }
            // The lookup returns null for an order without a finance row or when no finance
            // repository was injected.
            return FranchiseSettlementRules.SaleToCustomer(all2, id => fees.TryGetValue(id, out var v) ? v : (decimal?) null);
        }

        /// <summary>Đơn nội vùng do bưu cục khai cước: các đơn của kỳ có cước chính thức khai nội vùng,
        /// chốt trong khoảng thời gian của kỳ.</summary>
        private async Task<List<FranchiseIntraRegionLine>> IntraRegionAsync(FranchiseSettlement s,
            List<FranchiseWalletEntry> entries)
        {
            // Only orders referenced by this period's entries are candidates. With no such orders,
            // or no finance repository, the list is empty.
            var orderIds = entries.Where(e => e.OrderId != null).Select(e => e.OrderId!.Value).Distinct().ToList();
            if (orderIds.Count == 0 || _finRepo == null)
                return new List<FranchiseIntraRegionLine>();
            // Keeps only finance rows whose official fee was declared as intra-region, is set, and
            // was fixed within [PeriodFrom, PeriodTo), ordered by that time and then id.
            var rows = await _finRepo.QueryAll().AsNoTracking()
                .Where(f => orderIds.Contains(f.Id)
                            && f.OfficialFeeSource == OfficialFeeSource.IntraRegionDeclared
                            && f.OfficialFee != null
                            && f.OfficialFeeAt >= s.PeriodFrom && f.OfficialFeeAt < s.PeriodTo)
                .Select(f => new
                {
                    f.Id, f.Order.Code, f.OfficialFeeAt, f.OfficialChargeWeightGram, f.OfficialFee,
                    f.PayFeeType,
                })
                .OrderBy(f => f.OfficialFeeAt).ThenBy(f => f.Id)
                .ToListAsync();
            // OfficialFee.Value is safe to read here because the query already excluded null fees.
            // The pay-fee type is shown by its enum description.
            return rows.Select(r => new FranchiseIntraRegionLine(r.Id, r.Code, r.OfficialFeeAt,
                r.OfficialChargeWeightGram, r.OfficialFee.Value,
                Lada.Framework.Infrastructures.Helpers.EnumHelper.GetDescription(r.PayFeeType))).ToList();
        }

        /// <summary>
        /// Copies the computed minutes into the response item, naming each per-code movement with
        /// FranchiseLedgerPlanner.EntryName.
        /// </summary>
        private static FranchiseSettlementMinutesItem ToMinutesItem(FranchiseSettlementMinutes m)
        {
            return new FranchiseSettlementMinutesItem
            {
                OpeningBalance = m.Opening,
                MovementTotal = m.Movement,
                DepositTotal = m.Deposit,
                WithdrawalTotal = m.Withdrawal,
                ClosingBalance = m.Closing,
                MovementByCode = m.MovementByCode.Select(t => new FranchiseWalletTypeTotal
                {
                    EntryType = t.EntryType, EntryCode = t.EntryCode,
                    EntryName = FranchiseLedgerPlanner.EntryName(t.EntryType),
                    Posted = t.Amount, Count = t.EntryCount,
                }).ToList(),
            };
        }

        /// <summary>Phụ lục K1: bút toán tem chưa hủy ghi trong kỳ, kèm người thu hộ theo các bút toán
        /// công nợ chưa bị đảo của cùng đơn.</summary>
        private async Task<List<FranchiseK1AppendixItem>> K1AppendixAsync(FranchiseSettlement s)
        {
            // Reads non-cancelled stamp-info entries posted in [PeriodFrom, PeriodTo), ordered by
            // event time. Unlike the totals, this appendix is not taken from PeriodEntriesAsync.
            var infos = await _entryRepo.Query()
                .Where(e => e.AgencyId == s.AgencyId && e.EntryType == WalletEntryType.StampInfo
                            && e.Status != WalletEntryStatus.Cancelled
                            && e.PostedAt != null && e.PostedAt >= s.PeriodFrom && e.PostedAt < s.PeriodTo)
                .OrderBy(e => e.EventAt).ToListAsync();

            var orderIds = infos.Where(i => i.OrderId != null).Select(i => i.OrderId!.Value).Distinct().ToList();
            // For the same orders, collects receivable-build entries that are not on the Amount
            // money component and are not reversed, cancelled or superseded. With no orders, no
            // query is made.
            var receivables = orderIds.Count == 0 ? new List<FranchiseWalletEntry>() : await _entryRepo.Query()
                .Where(e => e.AgencyId == s.AgencyId && e.EntryType == WalletEntryType.ReceivableBuild
                            && e.OrderId != null && orderIds.Contains(e.OrderId.Value)
                            && e.MoneyComponent != MoneyComponent.Amount
                            && e.Status != WalletEntryStatus.Reversed && e.Status != WalletEntryStatus.Cancelled
                            && e.Status != WalletEntryStatus.Superseded)
                .ToListAsync();
            if (receivables.Count > 0)
            {
                var ids = receivables.Select(r => r.Id).ToList();
                // Also drops receivables that have a reversing entry pointing at them, even if
                // their own status was never changed.
                var reversed = await _entryRepo.Query().Where(e => e.ReversalOfEntryId != null && ids.Contains(e.ReversalOfEntryId.Value))
                    .Select(e => e.ReversalOfEntryId!.Value).ToListAsync();
                receivables = receivables.Where(r => !reversed.Contains(r.Id)).ToList();
            }

            // Each stamp line lists its order's remaining receivables as cashier name and amount,
            // joined by "; ", with "?" for an unknown cashier. An order with none gets a fixed
            // self-collected label.
            return infos.Select(i => new FranchiseK1AppendixItem
            {
                OrderId = i.OrderId,
                OrderCode = i.OrderCode,
                TotalFee = i.Amount,
                EventAt = i.EventAt,
                CollectedBy = receivables.Where(r => r.OrderId == i.OrderId).ToList().Count == 0
                    ? "Bưu cục tự thu"
                    : string.Join("; ", receivables.Where(r => r.OrderId == i.OrderId)
                        .Select(r => $"{r.CashierUserName ?? "?"} ({r.Amount:#,##0} đ)")),
            }).ToList();
        }

        #endregion

        #region Tổng hợp

        /// <summary>
        /// Replaces a settlement's type totals by soft-deleting every existing row and inserting
        /// freshly computed ones, so repeated refreshes never leave two live sets.
        /// </summary>
        private async Task ReplaceTotalsAsync(FranchiseSettlement s, List<FranchiseWalletEntry> entries,
            string actorUserName, DateTimeOffset now)
        {
            var old = await _totalRepo.Query().Where(t => t.SettlementId == s.Id).ToListAsync();
            foreach (var t in old)
            {
                t.IsDeleted = true;
                Stamp(t, actorUserName, now, false);
            }
            if (old.Count > 0)
                await _totalRepo.UpdateAsync(old);

            // Totals come from the same entries as the settlement's NetAmount. An empty list
            // inserts nothing, leaving the settlement with no live totals.
            var totals = FranchiseSettlementRules.Totals(entries);
            foreach (var t in totals)
            {
                t.SettlementId = s.Id;
                Stamp(t, actorUserName, now, true);
            }
            if (totals.Count > 0)
                await _totalRepo.InsertAsync(totals);
        }

        private async Task<decimal> VatRateAsync(FranchiseSettlement s)
        {
            try
            {
                // Reads the VAT rate effective one second before the period end, the last moment
                // inside the period, so a rate change at a month boundary applies to the following
                // month.
                return await _feeConfig.GetValueAsync("VatRate",
                    s.PeriodTo.AddSeconds(-1).DateTime);
            }
            catch (Exception ex)
            {
                // On any error reading the rate, 0.08 is used and a warning is logged, so detail
                // and export still render.
                _logger.LogWarning(ex, "Đối soát bưu cục: không đọc được VatRate — dùng 0,08");
                return 0.08m;
            }
        }

        private async Task<int> ConfirmWorkingDaysAsync()
        {
            var raw = await _appConfig.GetConfigValueAsync(ConfirmWorkingDaysKey);
            // A missing, blank, non-numeric, zero or negative config value falls back to 3 working
            // days. For example, " 5 " gives 5 and "0" gives 3.
            return int.TryParse((raw ?? string.Empty).Trim(), out var days) && days > 0 ? days : 3;
        }

        private async Task<HashSet<DateTime>> HolidaysAsync(DateTime from, DateTime to)
        {
            // Both ends of the range are inclusive, and stored dates are reduced to midnight so
            // they match the date-only values used for deadline counting.
            var dates = await _holidayRepo.Query().Where(h => h.Date >= from && h.Date <= to)
                .Select(h => h.Date).ToListAsync();
            return dates.Select(d => d.Date).ToHashSet();
        }

        #endregion

        #region Map & helper

        /// <summary>
        /// Agency codes and names for all settlements are fetched in one query keyed by agency id.
        /// </summary>
        private async Task<List<FranchiseSettlementItem>> ToItemsAsync(List<FranchiseSettlement> list)
        {
            var ids = list.Select(s => s.AgencyId).Distinct().ToList();
            // An empty list skips the query. A settlement whose agency is missing gets an empty
            // code and name.
            var agencies = ids.Count == 0
                ? new Dictionary<int, (string Code, string Name)>()
                : (await _agencyRepo.QueryAll().Where(a => ids.Contains(a.Id))
                    .Select(a => new {a.Id, a.Code, a.Name}).ToListAsync())
                .ToDictionary(a => a.Id, a => (Code: a.Code ?? string.Empty, Name: a.Name ?? string.Empty));

            // The period label is written as MM/yyyy, for example 202411 becomes 11/2024.
            // UpdatedTime is returned so clients can send it back as the expected time for Publish
            // and Lock.
            return list.Select(s => new FranchiseSettlementItem
            {
                Id = s.Id,
                AgencyId = s.AgencyId,
                AgencyCode = agencies.TryGetValue(s.AgencyId, out var ag) ? ag.Code : string.Empty,
                AgencyName = agencies.TryGetValue(s.AgencyId, out var ag2) ? ag2.Name : string.Empty,
                Period = s.Period,
                PeriodLabel = $"{s.Period % 100:00}/{s.Period / 100}",
                Code = s.Code,
                Status = s.Status,
                StatusName = FranchiseSettlementRules.StatusName(s.Status),
                PeriodFrom = s.PeriodFrom,
                PeriodTo = s.PeriodTo,
                OpeningBalance = s.OpeningBalance,
                NetAmount = s.NetAmount,
                ClosingBalance = s.ClosingBalance,
                EntryCount = s.EntryCount,
                PublishedAt = s.PublishedAt,
                PublishedByUserName = s.PublishedByUserName,
                ConfirmDeadline = s.ConfirmDeadline,
                ConfirmedByUserName = s.ConfirmedByUserName,
                ConfirmedAt = s.ConfirmedAt,
                IsAutoConfirmed = s.IsAutoConfirmed,
                LockedAt = s.LockedAt,
                LockedByUserName = s.LockedByUserName,
                InvoiceNoFenlelixToAgency = s.InvoiceNoFenlelixToAgency,
                InvoiceNoAgencyToFenlelix = s.InvoiceNoAgencyToFenlelix,
                InvoicedAt = s.InvoicedAt,
                InvoicedByUserName = s.InvoicedByUserName,
                Note = s.Note,
                UpdatedTime = s.UpdatedTime,
            }).ToList();
        }

        /// <summary>
        /// Copies one statement line, with VAT-inclusive, pre-VAT and VAT amounts, into its
        /// response item.
        /// </summary>
        private static FranchiseStatementLineItem ToLine(FranchiseStatementLine l) => new()
        {
            EntryType = l.EntryType,
            EntryCode = l.EntryCode,
            EntryName = l.EntryName,
            Count = l.Count,
            AmountIncludingVat = l.AmountIncludingVat,
            AmountBeforeVat = l.AmountBeforeVat,
            VatAmount = l.VatAmount,
        };

        /// <summary>
        /// With no expected time or no stored UpdatedTime, the settlement is never considered
        /// stale.
        /// </summary>
        private static bool IsStale(FranchiseSettlement s, DateTimeOffset? expected)
        {
            if (expected == null || s.UpdatedTime == null)
                return false;
            // A difference of at least 1 ms counts as a change, while sub-millisecond differences
            // from round-tripping the timestamp are tolerated.
            return Math.Abs((s.UpdatedTime.Value - expected.Value).TotalMilliseconds) >= 1;
        }

        /// <summary>
        /// Sets the audit fields on any base entity. Creation fields are written only when isNew is
        /// true, while update time and user are always written.
        /// </summary>
        private static void Stamp(Lada.Framework.Data.Domains.BaseEntities.BaseEntity entity, string userName,
            DateTimeOffset now, bool isNew)
        {
            if (isNew)
            {
                entity.CreatedTime = now;
                // CreatedBy is always 0, and a null user name is stored as an empty string.
                entity.CreatedBy = 0;
                entity.CreatedByUserName = userName ?? string.Empty;
            }
            entity.UpdatedTime = now;
            entity.UpdatedByUserName = userName ?? string.Empty;
        }

        /// <summary>
        /// Returns the predicate value as an int, matching the key case-insensitively. A null
        /// predicate, missing key or unparsable value gives null.
        /// </summary>
        private static int? ReadInt(JObject p, string key)
            => p != null && p.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var token)
               && int.TryParse(token?.ToString(), out var v)
                ? v
                : null;

        #endregion

    }
}
