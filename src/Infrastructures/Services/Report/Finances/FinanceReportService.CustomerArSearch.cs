/*
 * Searches customer accounts receivable for a paged table. Optional keyword, sale and status-group
 * filters are read from a dynamic predicate object and sent, with paging and sort settings, to a
 * stored procedure. The returned rows are mapped into result items. The total count is read from
 * the first row and used to compute the page count.
 */
using Dapper;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Results;
using System.Data;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.Finances
{
    public partial class FinanceReportService : IFinanceReportService
    {
        public async Task<SmartTableResult<CustomerDebtItem>> SearchCustomerArAsync(SmartTableParam param)
        {
            // A null parameter is treated as empty, so every filter stays null and the paging and
            // sort defaults below apply.
            param ??= new SmartTableParam();

            // ── 1. Parse filter — khớp với SmartTableParam.Search.PredicateObject (dynamic) ──
            string? keyword = null;
            int? saleId = null;
            int? statusGroup = null;

            if (param.Search?.PredicateObject is not null)
            {
                dynamic filter = param.Search.PredicateObject;
                // Values are read through ToString, so string or numeric inputs both parse.
                if (filter.Keyword != null)
                    keyword = filter.Keyword.ToString().Trim();
                if (filter.SaleId != null)
                {
                    // Unparseable, zero or negative values leave the filter null, so null is sent
                    // to the procedure.
                    if (int.TryParse(filter.SaleId.ToString(), out int sid) && sid > 0)
                        saleId = sid;
                }
                if (filter.StatusGroup != null)
                {
                    if (int.TryParse(filter.StatusGroup.ToString(), out int sg) && sg > 0)
                        statusGroup = sg;
                }
            }

            var parameters = new DynamicParameters();
            // A whitespace-only keyword trims to empty and is sent as null.
            parameters.Add("Keyword", string.IsNullOrEmpty(keyword) ? null : keyword);
            parameters.Add("SaleId", saleId);
            parameters.Add("StatusGroup", statusGroup);
            // With no pagination or sort given, this requests page 1 of 15 rows, sorted by
            // TotalDebt with reverse set.
            parameters.Add("PageIndex", param.Pagination?.PageIndex ?? 1);
            parameters.Add("PageSize", param.Pagination?.PageSize ?? 15);
            parameters.Add("SortPredicate", param.Sort?.Predicate ?? "TotalDebt");
            parameters.Add("SortReverse", param.Sort?.Reverse ?? true);

            var rows = (await _dbConnection.QueryAsync<CustomerDebtSpRow>(
                "sp_SearchCustomerAr",
                parameters,
                commandType: CommandType.StoredProcedure
            )).ToList();

            // The total is taken from the first row's TotalRecord; an empty result gives zero.
            var total = rows.FirstOrDefault()?.TotalRecord ?? 0;

            var items = rows.Select(r => new CustomerDebtItem
            {
                CustomerId = r.CustomerId,
                CustomerName = r.CustomerName,
                SaleId = r.SaleId,
                SaleName = r.SaleName,
                TotalDebt = r.TotalDebt,
                OrderCount = r.OrderCount,
                OldestOrderDate = r.OldestOrderDate,
                PendingDebt = r.PendingDebt,
                PendingCount = r.PendingCount,
                InProgressDebt = r.InProgressDebt,
                InProgressCount = r.InProgressCount,
                DeliveredDebt = r.DeliveredDebt,
                DeliveredCount = r.DeliveredCount,
            }).ToList();

            // Page count rounds up; for example 31 records at page size 15 gives ceil(2.07) = 3
            // pages.
            return new SmartTableResult<CustomerDebtItem>
            {
                Items = items,
                TotalRecord = total,
                NumberOfPages = (int)Math.Ceiling(total / (double)(param.Pagination?.PageSize ?? 15)),
            };
        }
    }
}
