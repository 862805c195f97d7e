/*
 * Builds the internal-price wallet list for agencies of type 2 or 3 once the caller's access
 * allows listing. Agencies, every wallet and per-agency entry aggregates are loaded separately,
 * then joined in memory by agency id. Agencies with no wallet or no entries still appear, with
 * defaults filled in.
 */
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Data.Repositories.Account;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    public partial class FranchiseWalletService : IFranchiseWalletService
    {
        public async Task<InternalPriceResult<List<FranchiseWalletListItem>>> GetWalletsAsync(InternalPriceActor actor)
        {
            var access = await GetAccessAsync(actor.UserId);
            // The check runs before any query, so a caller without list rights triggers no data
            // loading.
            if (!access.CanListWallets)
                return InternalPriceResult<List<FranchiseWalletListItem>>.Forbidden("Bạn không có quyền với bảng giá nội bộ này.");

            // Sorting by name here fixes the order of the returned rows.
            var agencies = await _agencyRepo.Query()
                .Where(a => (int)a.AgencyType == 2 || (int)a.AgencyType == 3)
                .OrderBy(a => a.Name)
                .ToListAsync();

            var wallets = await _walletRepo.Query().ToListAsync();
            // Grouping runs in the database, so one row per agency id comes back and the
            // dictionary keys are unique. Count includes informational entries; Pending counts
            // entries with status 6.
            var stats = (await _entryRepo.Query()
                .GroupBy(e => e.AgencyId)
                .Select(g => new
                {
                    AgencyId = g.Key,
                    Balance = g.Sum(e => !e.IsInformational && ((int)e.Status == 2 || (int)e.Status == 3
                            || (int)e.Status == 4 || (int)e.Status == 5) ? e.Amount : 0),
                    Provisional = g.Sum(e => !e.IsInformational && (int)e.Status == 1 ? e.Amount : 0),
                    Count = g.Count(),
                    Pending = g.Sum(e => (int)e.Status == 6 ? 1 : 0),
                    LastEventAt = g.Max(e => e.EventAt),
                })
                .ToListAsync())
                .ToDictionary(s => s.AgencyId);

            var items = agencies.Select(agency =>
            {
                // Linear scan per agency; if several wallets share an agency id, the first one
                // wins.
                var wallet = wallets.FirstOrDefault(w => w.AgencyId == agency.Id);
                var stat = stats.TryGetValue(agency.Id, out var found) ? found : null;
                // An agency without a wallet gets zero amounts and status 1; without entries it
                // gets count 0, pending 0 and a null last event. All rows carry the same
                // permission flags.
                return new FranchiseWalletListItem(agency.Id, agency.Name, GetAgencyTypeName((int)agency.AgencyType), wallet?.Balance ?? 0,
                    wallet?.ProvisionalBalance ?? 0, wallet?.CreditLimit ?? 0, wallet?.WalletLimit ?? 0, wallet?.Status ?? 1,
                    stat?.Count ?? 0, stat?.Pending ?? 0, stat?.LastEventAt, access.CanView, access.CanDeposit,
                    access.CanAdjust, access.CanApprovePayout, access.CanManage);
            }).ToList();

            return InternalPriceResult<List<FranchiseWalletListItem>>.Ok(items, "", null);
        }
    }
}
