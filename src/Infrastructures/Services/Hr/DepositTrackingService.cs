/*
 * Lists and summarizes responsibility-deposit standing for driver employees by combining each
 * driver's UserPreference limit and paid amounts with pending Income records in the configured
 * deposit category. SearchAsync and GetSummaryAsync both start from BuildDriverQuery, so the paged
 * list and the totals share the same agency scoping. SearchAsync filters, sorts and pages in the
 * database, then adds pending sums and agency names to the returned page only. Both paths sort
 * drivers into the same three groups: fully paid against a positive limit, nothing paid and
 * nothing pending, or partial. This keeps list filters, row statuses and summary counts in
 * agreement.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO.SmartTable;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr;

public class DepositTrackingService : IDepositTrackingService
{
    /// <summary>
    /// Role name that marks an employee as a driver in BuildDriverQuery.
    /// </summary>
    private const string DriverRoleName = "Driver";

    private readonly IUserRepository<User> _userRepo;
    private readonly IRepository<UserPreference> _userPrefRepo;
    private readonly IRepository<Income> _incomeRepo;
    private readonly IRepository<Agency> _agencyRepo;
    private readonly IAppConfigService _appConfigService;

    public DepositTrackingService(
        IUserRepository<User> userRepo,
        IRepository<UserPreference> userPrefRepo,
        IRepository<Income> incomeRepo,
        IRepository<Agency> agencyRepo,
        IAppConfigService appConfigService)
    {
        _userRepo = userRepo;
        _userPrefRepo = userPrefRepo;
        _incomeRepo = incomeRepo;
        _agencyRepo = agencyRepo;
        _appConfigService = appConfigService;
    }

    /// <summary>
    /// Drivers are employees whose permission includes a role named DriverRoleName. A null
    /// agencyIds list applies no agency restriction at all; an empty one leaves no driver in scope.
    /// </summary>
    private IQueryable<User> BuildDriverQuery(List<int> agencyIds)
    {
        // Users with no Permission are excluded by the explicit null check before PermissionRoles
        // is examined.
        var query = _userRepo.Query()
            .Include(u => u.UserPreference)
            .Include(u => u.Permission)
            .Where(u => u.UserType == UserType.Employee &&
                        u.Permission != null &&
                        u.Permission.PermissionRoles.Any(pr => pr.Role.Name == DriverRoleName));

        // Once a list is given, drivers without an AgencyId drop out as well.
        if (agencyIds != null)
            query = query.Where(u => u.AgencyId.HasValue && agencyIds.Contains(u.AgencyId.Value));

        return query;
    }

    public async Task<SmartTableResult<DepositTrackingItem>> SearchAsync(SmartTableParam param, List<int> agencyIds)
    {
        var query = BuildDriverQuery(agencyIds);

        // Custom keyword search bridging context outside of SmartTableExtension Search
        if (param.Search?.PredicateObject != null)
        {
            // Keyword, AgencyId and Status are read by name from the predicate object, and each
            // one that is null adds no filter.
            dynamic searchObj = param.Search.PredicateObject;
            if (searchObj.Keyword != null)
            {
                // The keyword is trimmed and lowered once, and each field is lowered in the query,
                // so " 0912 " becomes "0912" and matches the phone "0912345678".
                var keyword = ((string)searchObj.Keyword).Trim().ToLower();
                query = query.Where(x =>
                    (!string.IsNullOrEmpty(x.UserName) && x.UserName.ToLower().Contains(keyword)) ||
                    (!string.IsNullOrEmpty(x.FullName) && x.FullName.ToLower().Contains(keyword)) ||
                    (!string.IsNullOrEmpty(x.PhoneNumber) && x.PhoneNumber.ToLower().Contains(keyword))
                );
            }

            // Agency filter from UI chip
            if (searchObj.AgencyId != null)
            {
                // The chip narrows within the agencies already allowed by BuildDriverQuery, so an
                // agency outside agencyIds yields no rows; zero or below adds nothing.
                var agencyId = (int)searchObj.AgencyId;
                if (agencyId > 0)
                    query = query.Where(x => x.AgencyId == agencyId);
            }

            // SummaryType filter: users that match specific status buckets
            string filterType = ((string)searchObj.Status)?.Trim();
            // The list filter, the row status and the summary agree: a driver with pending deposit
            // income but nothing paid is shown as "Thiếu", so "Thieu" returns them and "ChuaNop"
            // does not.
            int depositCatId = await GetDriverDepositCategoryIdAsync();
            // This query is deferred and never executed on its own; the Contains calls below embed
            // it in the driver query instead of loading the ids into memory.
            var pendingDepositUserIds = _incomeRepo.Query()
                .Where(e => e.Status == IncomeStatus.Pending &&
                            e.IncomeCategoryId == depositCatId &&
                            e.DepositUserId != null)
                .Select(e => e.DepositUserId!.Value);
            // Any other Status value, including null, applies no status filter. For example, limit
            // 1000 with paid 0 and a pending income lands in "Thieu", and so does limit 0 with
            // paid 500, because a non-positive limit can never reach "Du".
            if (filterType == "Du")
                query = query.Where(x => x.UserPreference != null &&
                                        x.UserPreference.ResponsibilityDepositLimit > 0 &&
                                        x.UserPreference.ResponsibilityDepositPaid >= x.UserPreference.ResponsibilityDepositLimit);
            else if (filterType == "ChuaNop")
                query = query.Where(x => (x.UserPreference == null ||
                                         x.UserPreference.ResponsibilityDepositPaid <= 0) &&
                                        !pendingDepositUserIds.Contains(x.Id));
            else if (filterType == "Thieu")
                query = query.Where(x => ((x.UserPreference != null &&
                                          x.UserPreference.ResponsibilityDepositPaid > 0) ||
                                         pendingDepositUserIds.Contains(x.Id)) &&
                                        (x.UserPreference == null ||
                                         x.UserPreference.ResponsibilityDepositLimit <= 0 ||
                                         x.UserPreference.ResponsibilityDepositPaid < x.UserPreference.ResponsibilityDepositLimit));
        }

        // If SmartTableParam does not provide sort (e.g. standard widget sort is empty initially), apply ID descending fallback by default
        var pm = param;
        // pm refers to the same object as param, so this default Id-descending sort is what
        // ToSmartTableResultAsync reads.
        if (pm.Sort == null)
            pm.Sort = new Sort { Predicate = nameof(User.Id), Reverse = true };

        var pageData = await query.ToSmartTableResultAsync(param, x =>
        {
            // A missing UserPreference maps to zero limit and zero paid, which gives the "Chưa
            // nộp" status unless pending income is found later.
            var limit = x.UserPreference?.ResponsibilityDepositLimit ?? 0;
            var paid = x.UserPreference?.ResponsibilityDepositPaid ?? 0;
            // Overpayment is clamped, so a limit of 1000 with 1200 paid gives -200, then 0.
            var remaining = limit - paid;
            if (remaining < 0) remaining = 0;
            // Status here ignores pending income; the loop below promotes "Chưa nộp" to "Thiếu"
            // once the pending sums are known.
            var item = new DepositTrackingItem
            {
                UserId = x.Id,
                UserName = x.UserName ?? string.Empty,
                FullName = x.FullName ?? string.Empty,
                PhoneNumber = x.PhoneNumber ?? string.Empty,
                AgencyId = x.AgencyId ?? 0,
                DepositLimit = limit,
                DepositPaid = paid,
                DepositMonthly = x.UserPreference?.ResponsibilityDepositMonthly ?? 0,
                Remaining = remaining,
                LastPaymentTime = x.UserPreference?.LastPaymentTime,
                Status = limit > 0 && paid >= limit ? "Đủ" :
                         paid <= 0 ? "Chưa nộp" : "Thiếu"
            };
            return item;
        });

        // The page is enriched with one grouped pending-sum query and one agency lookup rather
        // than a query per row.
        if (pageData.Items.Any())
        {
            // Step 1: Resolve DepositPending per driver — Income records posted via the deposit category
            // where DepositUserId is within the current page's driver set.
            int depositCatId = await GetDriverDepositCategoryIdAsync();
            var userIds = pageData.Items.Select(i => i.UserId).ToList();

            // This uses the same pending criteria as pendingDepositUserIds, limited to this page's
            // ids and summed per driver; two pending incomes of 300 and 200 give DepositPending
            // 500.
            var pendingSums = await _incomeRepo.Query()
                .Where(e => e.Status == IncomeStatus.Pending &&
                            e.IncomeCategoryId == depositCatId &&
                            e.DepositUserId != null &&
                            userIds.Contains(e.DepositUserId.Value))
                .GroupBy(e => e.DepositUserId!.Value)
                .Select(g => new { UserId = g.Key, Total = g.Sum(e => e.Amount) })
                .ToListAsync();

            foreach (var item in pageData.Items)
            {
                // A driver with no pending income has no group, so DepositPending becomes 0.
                var m = pendingSums.FirstOrDefault(x => x.UserId == item.UserId);
                item.DepositPending = m?.Total ?? 0;

                // Refine status: "Chưa nộp" driver with pending income is actually "Thiếu" (in-progress)
                if (item.Status == "Chưa nộp" && item.DepositPending > 0)
                    item.Status = "Thiếu";
            }

            // Step 2: Resolve AgencyName from AgencyIds
            var resolvedAgencyIds = pageData.Items
                .Where(u => u.AgencyId > 0)
                .Select(u => u.AgencyId)
                .Distinct()
                .ToList();

            // When no row on the page has an agency, this block is skipped and no AgencyName is
            // assigned to any row.
            if (resolvedAgencyIds.Any())
            {
                var agencies = await _agencyRepo.Query()
                    .Where(a => resolvedAgencyIds.Contains(a.Id))
                    .Select(a => new { a.Id, a.Name })
                    .ToListAsync();

                foreach (var item in pageData.Items)
                {
                    if (item.AgencyId > 0)
                    {
                        var agency = agencies.FirstOrDefault(a => a.Id == item.AgencyId);
                        // An AgencyId with no matching Agency row gets the not-found label, and
                        // rows without an agency get the other label.
                        item.AgencyName = agency?.Name ?? "Phòng ban không tồn tại";
                    }
                    else
                    {
                        item.AgencyName = "Tự do";
                    }
                }
            }
        }

        return pageData;
    }

    public async Task<object> GetSummaryAsync(List<int> agencyIds)
    {
        // Step 1: aggregate ResponsibilityDepositLimit/Paid per driver in a single DB query
        var baseQuery = BuildDriverQuery(agencyIds);
        // Only id, paid and limit are loaded per driver. A driver without UserPreference counts as
        // 0 paid and 0 limit and is never sufficient.
        var perDriver = await baseQuery
            .Select(u => new
            {
                u.Id,
                Paid = u.UserPreference != null ? u.UserPreference.ResponsibilityDepositPaid : 0m,
                Limit = u.UserPreference != null ? u.UserPreference.ResponsibilityDepositLimit : 0m
            })
            .ToListAsync();

        decimal totalBalance = perDriver.Sum(x => x.Paid);
        decimal totalLimit = perDriver.Sum(x => x.Limit);
        int totalCount = perDriver.Count;
        // This uses the same rule as the "Du" filter: a limit of 1000 with 1000 paid counts, while
        // a limit of 0 with 0 paid does not.
        int sufficientCount = perDriver.Count(x => x.Limit > 0 && x.Paid >= x.Limit);

        // Step 2: Pending amount — Income records awaiting deposit approval for this driver set
        int depositCatId = await GetDriverDepositCategoryIdAsync();
        var driverIds = perDriver.Select(u => u.Id).ToList();
        decimal pendingTotal = 0;
        var driversWithPendingIncome = new HashSet<int>();
        // With no drivers in scope the pending query is skipped, leaving pendingTotal at 0 and the
        // set empty.
        if (driverIds.Any())
        {
            var pendingSums = await _incomeRepo.Query()
                .Where(e => e.Status == IncomeStatus.Pending &&
                            e.IncomeCategoryId == depositCatId &&
                            e.DepositUserId != null &&
                            driverIds.Contains(e.DepositUserId.Value))
                .GroupBy(e => e.DepositUserId!.Value)
                .Select(g => new { UserId = g.Key, Total = g.Sum(e => e.Amount) })
                .ToListAsync();

            pendingTotal = pendingSums.Sum(x => x.Total);
            driversWithPendingIncome = pendingSums.Select(x => x.UserId).ToHashSet();
        }

        // Step 3: Client-side grouping to correctly identify structural partial vs unpaid insufficiency
        int unpaidCount = 0;
        int partialCount = 0;

        // Non-sufficient drivers split like the "ChuaNop" and "Thieu" filters, so SufficientCount,
        // PartialCount and UnpaidCount add up to TotalCount.
        foreach (var u in perDriver)
        {
            bool isSufficient = u.Limit > 0 && u.Paid >= u.Limit;
            if (isSufficient) continue; // already counted in sufficientCount

            // Unpaid needs nothing paid and no pending income; everything else is partial,
            // including a positive payment against a zero limit.
            if (u.Paid <= 0 && !driversWithPendingIncome.Contains(u.Id))
                unpaidCount++;
            else
                partialCount++;
        }

        // The result is an anonymous object, so callers see only these property names.
        return new
        {
            TotalBalance = totalBalance,
            TotalPending = pendingTotal,
            TotalLimit = totalLimit,
            SufficientCount = sufficientCount,
            PartialCount = partialCount,
            UnpaidCount = unpaidCount,
            TotalCount = totalCount
        };
    }

    private async Task<int> GetDriverDepositCategoryIdAsync()
    {
        // The config value is read on every call, and SearchAsync reads it up to twice per
        // request.
        var catIdStr = await _appConfigService.GetConfigValueAsync("Income.DriverDepositCategoryId");
        // A missing or non-numeric config value falls back to category id 2.
        return int.TryParse(catIdStr, out var catId) ? catId : 2;
    }
}
