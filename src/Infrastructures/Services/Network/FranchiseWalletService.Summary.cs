/*
 * Builds a wallet summary for one franchise agency: it resolves which agency the caller may view,
 * then reads that agency's ledger entries and wallet settings into a FranchiseWalletSummaryItem.
 * Per-type totals honour the optional from/to window, while Balance, ProvisionalTotal and
 * PendingAdjustmentTotal are summed over all of the agency's entries regardless of the window.
 * Withdrawal headroom and the warning flag are filled only for a franchise agency with an enabled
 * wallet.
 */
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Infrastructures.Services.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    /// <summary>
    /// Triển khai <see cref="IFranchiseWalletService"/>.
    /// </summary>
    public partial class FranchiseWalletService : IFranchiseWalletService
    {
        /// <inheritdoc />
        public async Task<InternalPriceResult<FranchiseWalletSummaryItem>> GetSummaryAsync(
            int? agencyId, DateTimeOffset? from, DateTimeOffset? to, InternalPriceActor actor)
        {
            var access = await GetAccessAsync(actor.UserId);
            // An explicit positive agencyId wins; otherwise the caller's own agency is used if
            // they may view it, else 0. For example, agencyId null with OwnAgencyId 12 gives 12,
            // and agencyId 5 gives 5.
            int target = agencyId.HasValue && agencyId.Value > 0 ? agencyId.Value
                : (access.CanViewOwn ? access.OwnAgencyId : 0);
            // With no target, callers who can see all agencies are asked to pick one, while others
            // are refused because no agency is linked to them.
            if (target <= 0)
                return access.CanSeeAll
                    ? InternalPriceResult<FranchiseWalletSummaryItem>.Fail("Chọn bưu cục cần xem.")
                    : InternalPriceResult<FranchiseWalletSummaryItem>.Forbidden("Tài khoản chưa gắn với bưu cục nhượng quyền nào.");
            if (!access.CanAccessAgency(target))
                return InternalPriceResult<FranchiseWalletSummaryItem>.Forbidden("Bưu cục chỉ xem được ví của chính mình.");

            var agencyInfo = await _agencyRepo.Query().Where(a => a.Id == target)
                .Select(a => new { a.Name, a.AgencyType })
                .FirstOrDefaultAsync();
            // Falls back to "#" plus the id, such as "#12", when the agency row is missing.
            var agencyName = agencyInfo?.Name ?? $"#{target}";

            var agencyEntries = _entryRepo.Query().Where(e => e.AgencyId == target);
            // A separate variable keeps the date filters off agencyEntries, which the all-time
            // sums below still need.
            var entries = agencyEntries;
            if (from.HasValue) entries = entries.Where(e => e.EventAt >= from.Value);
            // The window is half-open: from is inclusive and to is exclusive.
            if (to.HasValue) entries = entries.Where(e => e.EventAt < to.Value);

            // Posted counts Posted, Settled, Withdrawn and Adjusted entries, Provisional counts
            // Pending ones; informational entries are counted in Count but add nothing to either
            // sum.
            var byType = await entries.GroupBy(e => e.EntryType).Select(g => new
            {
                EntryType = g.Key,
                Posted = g.Sum(e => !e.IsInformational && (e.Status == WalletEntryStatus.Posted || e.Status == WalletEntryStatus.Settled ||
                    e.Status == WalletEntryStatus.Withdrawn || e.Status == WalletEntryStatus.Adjusted) ? e.Amount : 0),
                Provisional = g.Sum(e => !e.IsInformational && e.Status == WalletEntryStatus.Pending ? e.Amount : 0),
                Count = g.Count()
            }).ToListAsync();

            var item = new FranchiseWalletSummaryItem
            {
                AgencyId = target,
                AgencyName = agencyName,
                From = from,
                To = to
            };
            // The nullable cast lets an empty set sum to null, which becomes 0m, instead of
            // failing.
            item.Balance = await agencyEntries.Where(CountsPosted).SumAsync(e => (decimal?)e.Amount) ?? 0m;
            item.ProvisionalTotal = await agencyEntries.Where(CountsProvisional).SumAsync(e => (decimal?)e.Amount) ?? 0m;
            item.PendingAdjustmentTotal = await agencyEntries.Where(e => e.Status == WalletEntryStatus.PendingAdjustment).SumAsync(e => (decimal?)e.Amount) ?? 0m;
            // Rows are sorted by entry type so totals come out in a stable order.
            item.Totals = byType.OrderBy(t => t.EntryType).Select(t => new FranchiseWalletTypeTotal
            {
                EntryType = t.EntryType,
                EntryCode = FranchiseLedgerPlanner.EntryCode(t.EntryType),
                EntryName = FranchiseLedgerPlanner.EntryName(t.EntryType),
                Posted = t.Posted,
                Provisional = t.Provisional,
                Count = t.Count
            }).ToList();

            var wallet = await _walletRepo.Query().AsNoTracking().FirstOrDefaultAsync(w => w.AgencyId == target);
            item.IsFranchise = agencyInfo?.AgencyType == AgencyType.Franchise;
            // Counts as enabled only when the status is Enabled and EnabledAt is set.
            item.WalletEnabled = wallet != null && wallet.Status == FranchiseWalletStatus.Enabled && wallet.EnabledAt != null;
            // Without a wallet row, the limit and bank fields keep their defaults.
            if (wallet != null)
            {
                item.MinBalance = wallet.MinBalance;
                item.WarningThreshold = wallet.WarningThreshold;
                item.HoldAmount = wallet.HoldAmount;
                item.WithdrawMin = wallet.WithdrawMin;
                item.WithdrawPerDay = wallet.WithdrawPerDay;
                // The bank label is built only when an account number is present.
                item.BankLabel = string.IsNullOrWhiteSpace(wallet.BankAccountNo)
                    ? null : FranchiseNotifier.BankLabel(wallet.BankName, wallet.BankAccountNo, wallet.BankHolder);
                if (item.IsFranchise && item.WalletEnabled)
                {
                    // A negative hold counts as zero, and the result is floored at zero. With
                    // Balance 1,000,000, HoldAmount 200,000 and MinBalance 100,000 this gives
                    // 700,000, and with Balance 250,000 it gives 0.
                    item.MaxWithdrawable = Math.Max(0m, item.Balance - Math.Max(0m, wallet.HoldAmount) - wallet.MinBalance);
                    item.BelowWarning = item.Balance < wallet.WarningThreshold;
                }
            }
            return InternalPriceResult<FranchiseWalletSummaryItem>.Ok(item);
        }
    }
}
