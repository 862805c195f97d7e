/*
 * Builds one reconciliation summary row per customer NameCode from orders, optionally limited to
 * one Pashtibaan user, and returns a sorted, paged table. Orders are loaded with their
 * reconciliation, babats, documents, currency and business details. They are then grouped in
 * memory by the customer's NameCode, and each group's acceptance, check and document flags are
 * derived from all its orders. The row whose OfficeCode equals a fixed literal is taken out of the
 * sort and placed first before paging.
 */
using Lada.Framework.DTO.Pagination;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Extensions;
using Soldevel.BackEnd.Controllers.Models.Finances.Reconciliations;
using Soldevel.BackEnd.Infrastructures.Data;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Options.Finances.Reconciliation;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finances;
using Soldevel.BackEnd.Infrastructures.Services.Calculators.Finances;
using Soldevel.BackEnd.Infrastructures.Services.Finance;
using Soldevel.BackEnd.Infrastructures.Services.Orders;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Domains.Orders;
using Microsoft.EntityFrameworkCore;
using static Soldevel.BackEnd.Infrastructures.Extensions.DatabaseExtensions;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    public partial class ReconciliationService : IReconciliationService
    {
        /// <summary>
        /// A userId of 0 skips the Pashtibaan filter, so orders of every user are summarised.
        /// </summary>
        public async Task<SmartTableResult<CustomerReconciliationSummaryItem>> SummariesAsync(int userId, SmartTableParam param)
        {
            var query = dbContext.Orders.AsQueryable();
            // پشتیبان
            if (userId != 0)
            {
                query = query.Where(it => it.Pashtibaan.Id == userId);
            }

            var res = new List<CustomerReconciliationSummaryItem>();

            // Collects every distinct BusinessDetail from dbContext.Query; orders whose
            // BusinessDetail is absent from this list are dropped by the Where below.
            var businessDetails = await dbContext.Query
                .Select(it => it.BusinessDetail)
                .Distinct()
                .ToListAsync();

            var reconciliationVisibility = await _reconciliationVisibilityProvider();

            // An order is kept only when its reconciliation's BusinessDetails belong to the
            // order's own customer, matching UserId against Customer.Id.
            var orders = await query
                .Include(it => it.Reconciliation)
                .ThenInclude(it => it.Babats)
                .ThenInclude(it => it.ReconciliationDocument)
                .Include(it => it.Currency)
                .ThenInclude(it => it.Descriptions)
                .Include(it => it.Reconciliation)
                .ThenInclude(it => it.BusinessDetails)
                .Where(it => it.Reconciliation.BusinessDetails.UserId == it.Customer.Id && businessDetails.Contains(it.BusinessDetail))
                .Distinct()
                .ToListAllowedAsync(_lookups.GetName);

            // Groups by NameCode in memory: the first order seen for a NameCode creates the row,
            // and each later order of that NameCode rebuilds the row's fields from the same full
            // sibling list.
            foreach (var order in orders)
            {
                if (!res.Any(it => it.Customer.NameCode == order.Customer.NameCode))
                {
                    var siblings = orders.Where(item => item.Customer.NameCode == order.Customer.NameCode).ToList();

                    // IsChecked needs every sibling to have an AdjustmentAccountState that is not
                    // BusinessDetailsChanged, while Haveadjustmentaccount counts siblings with any
                    // state. Three siblings with states null, Checked and BusinessDetailsChanged
                    // give IsChecked false and a count of 2.
                    var summaryItem = new CustomerReconciliationSummaryItem
                    {
                        IsAccepted = siblings.All(it => it.Reconciliation.IsAccepted),
                        IsAllBabatExistsDoc = false,
                        OfficeCode = order.Customer.NameCode,
                        IsChecked = siblings.All(item => item.Reconciliation.AdjustmentAccountState is not null && item.Reconciliation.AdjustmentAccountState != AdjustmentAccountState.BusinessDetailsChanged),
                        IsNameCodeFound = order.Customer.IsNameCodeFound,
                        AggregatedHeaderColumns = new List<string>(),
                        Customer = order.Customer,
                        Haveadjustmentaccount = siblings.Count(it => it.Reconciliation.AdjustmentAccountState is not null),
                        ObjectUrl = "",
                        Orders = siblings,
                        Reconciliations = siblings.Select(it =>
                        {
                            // Points each reconciliation back to its loaded order before it is
                            // collected, so code working on Reconciliations can reach the owning
                            // order.
                            it.Reconciliation.Order = it;

                            return it.Reconciliation;

                        }).ToList(),
                    };

                    // IsAllBabatExistsDoc is set only after the header columns succeed; if
                    // GetAggregatedColumnHeaders throws, the row keeps the false set above and its
                    // earlier header list.
                    try
                    {
                        summaryItem.AggregatedHeaderColumns = ReconciliationCalculator.GetAggregatedColumnHeaders(
                            summaryItem.Reconciliations,
                            summaryItem.ObjectUrl!);

                        // True only when every babat of every sibling reconciliation has a
                        // ReconciliationDocument; a reconciliation with no babats counts as
                        // satisfied.
                        summaryItem.IsAllBabatExistsDoc = siblings.All(item =>
                            item.Reconciliation.Babats.All(babat =>
                                babat.ReconciliationDocument is not null));
                    }
                    catch (Exception ex)
                    {
                    }

                    res.Add(summaryItem);
                }
                else
                {
                    // Recomputes the sibling group over the whole loaded list, so the refreshed
                    // row holds the same set of orders as when it was created.
                    var siblings = orders.Where(item => item.Customer.NameCode == order.Customer.NameCode).ToList();

                    var summaryItem = res.FirstOrDefault(it => it.Customer.NameCode == order.Customer.NameCode);

                    if (summaryItem is not null)
                    {
                        // Resets IsAllBabatExistsDoc to false so it becomes true again only if the
                        // recomputation below finishes without throwing.
                        summaryItem.IsAccepted = siblings.All(it => it.Reconciliation.IsAccepted);
                        summaryItem.IsAllBabatExistsDoc = false;
                        summaryItem.IsChecked = siblings.All(item => item.Reconciliation.AdjustmentAccountState is not null && item.Reconciliation.AdjustmentAccountState != AdjustmentAccountState.BusinessDetailsChanged);
                        summaryItem.Haveadjustmentaccount = siblings.Count(it => it.Reconciliation.AdjustmentAccountState is not null);
                        summaryItem.Orders = siblings;
                        summaryItem.Reconciliations = siblings.Select(it =>
                        {
                            it.Reconciliation.Order = it;
                            return it.Reconciliation;

                        }).ToList();

                        try
                        {
                            summaryItem.AggregatedHeaderColumns = ReconciliationCalculator.GetAggregatedColumnHeaders(
                                summaryItem.Reconciliations,
                                summaryItem.ObjectUrl!);

                            summaryItem.IsAllBabatExistsDoc = siblings.All(item =>
                                item.Reconciliation.Babats.All(babat =>
                                    babat.ReconciliationDocument is not null));
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }
            }

            // Held aside before sorting so this row can bypass the ordering and be put back at the
            // front.
            var last = res.FirstOrDefault(item => item.OfficeCode is "00-5-1086-1-000-00");

            var comparerCaseInsensitive = StringComparer.InvariantCultureIgnoreCase;

            // A null SortOrder falls to the default ascending branch, and the lowercasing lets
            // "DESC" match as well as "desc".
            switch (param.SortOrder?.ToLower())
            {
                case "desc":
                    // Ranks rows: 3 when checked, NameCode found and at least one adjustment
                    // state; 2 for at least one adjustment state alone; 1 for checked and found;
                    // otherwise 0. For example, IsChecked false with Haveadjustmentaccount 1 ranks
                    // 2. Ties are broken by OfficeCode without regard to case.
                    res = res
                        .Where(it => it.OfficeCode != "00-5-1086-1-000-00")
                        .OrderByDescending(it =>
                            it.IsChecked &&
                            it.IsNameCodeFound &&
                            it.Haveadjustmentaccount > 0
                                ? 3
                                : it.Haveadjustmentaccount > 0
                                    ? 2
                                    : (it.IsChecked && it.IsNameCodeFound)
                                        ? 1
                                        : 0
                        )
                        .ThenByDescending(it => it.OfficeCode, comparerCaseInsensitive)
                        .ToList();

                    break;
                default:
                    // Same ranking in ascending order, so rows ranked 0 come first and ties are
                    // ordered by OfficeCode ascending, ignoring case.
                    res = res
                        .Where(it => it.OfficeCode != "00-5-1086-1-000-00")
                        .OrderBy(it =>
                            it.IsChecked &&
                            it.IsNameCodeFound &&
                            it.Haveadjustmentaccount > 0
                                ? 3
                                : it.Haveadjustmentaccount > 0
                                    ? 2
                                    : (it.IsChecked && it.IsNameCodeFound)
                                        ? 1
                                        : 0
                        )
                        .ThenBy(it => it.OfficeCode, comparerCaseInsensitive)
                        .ToList();
                    break;
            }

            // Prepending after the sort keeps the held-aside row at index 0 whatever the sort
            // direction.
            if (last is not null)
                res = res.Prepend(last).ToList();

            // The count includes the prepended row, so the totals and page count cover every row
            // returned across all pages.
            var total = res.Count();

            return new SmartTableResult<CustomerReconciliationSummaryItem>
            {
                totalAmount = total,
                TotalLength = total,
                TotalPageIndex = total.GetTotalPageCount(param.PageSize),
                Rows = res.Pagination(param.PageIndex, param.PageSize).ToList(),
            };
        }
    }
}
