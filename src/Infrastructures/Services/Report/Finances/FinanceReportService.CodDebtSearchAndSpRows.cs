/*
 * Runs the customer COD-debt search for a smart table through Dapper and a stored procedure, and
 * declares row shapes that Dapper fills by matching column names. SearchCodDebtByCustomerAsync
 * turns the table's search, paging and sort settings into procedure parameters. It runs
 * sp_SearchCodDebtByCustomer and maps each row to a CodDebtByCustomerItem. The total count and
 * page count come from the TotalRecord value returned with the rows.
 */
using Dapper;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Results;
using DataEnums = Lada.Framework.Data.Enums;
using System.Data;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.Finances;

public partial class FinanceReportService : IFinanceReportService
{
    /// <summary>
    /// Properties must keep the procedure's column names, since Dapper binds by name and leaves
    /// unmatched properties at their defaults.
    /// </summary>
    private class CodDebtSpRow
    {
        public int RowNum { get; set; }
        public int CustomerId { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        public int OrderCount { get; set; }
        public decimal TotalCollectAmount { get; set; }
        public decimal TotalFeeAmount { get; set; }
        public decimal NetDebt { get; set; }
        public int TotalRecord { get; set; }
    }
    
    /// <summary>
    /// Per-customer debt split into pending, in-progress and delivered amounts and counts, each
    /// filled by column name.
    /// </summary>
    private class CustomerDebtSpRow
    {
        public int RowNum { get; set; }
        public int CustomerId { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        public int SaleId { get; set; }
        public string SaleName { get; set; } = string.Empty;
        public decimal TotalDebt { get; set; }
        public int OrderCount { get; set; }
        public DateTimeOffset? OldestOrderDate { get; set; }
        public decimal PendingDebt { get; set; }
        public int PendingCount { get; set; }
        public decimal InProgressDebt { get; set; }
        public int InProgressCount { get; set; }
        public decimal DeliveredDebt { get; set; }
        public int DeliveredCount { get; set; }
        public int TotalRecord { get; set; }
    }

    public async Task<SmartTableResult<CodDebtByCustomerItem>> SearchCodDebtByCustomerAsync(SmartTableParam? param)
    {
        // A null argument is treated as an empty request, so every parameter below takes its
        // default.
        param ??= new SmartTableParam();
        
        var parameters = new DynamicParameters();
        string? keyword = null;
        if (param.Search?.PredicateObject is not null)
        {
            dynamic searchObj = param.Search.PredicateObject;
            if (searchObj.Keyword != null)
                keyword = searchObj.Keyword.ToString().Trim();
        }

        // A keyword that is blank or only whitespace trims to empty and is sent as null rather
        // than as an empty string.
        parameters.Add("Keyword", string.IsNullOrEmpty(keyword) ? null : keyword);
        parameters.Add("PageIndex", param.Pagination?.PageIndex ?? 1);
        parameters.Add("PageSize", param.Pagination?.PageSize ?? 15);
        parameters.Add("SortPredicate", param.Sort?.Predicate ?? "NetDebt");
        // With no sort given, rows are ordered by NetDebt with SortReverse set to true.
        parameters.Add("SortReverse", param.Sort?.Reverse ?? true);

        var rows = (await _dbConnection.QueryAsync<CodDebtSpRow>(
            "sp_SearchCodDebtByCustomer",
            parameters,
            commandType: CommandType.StoredProcedure)).ToList();

        // The total is read from the first row only; an empty result gives 0, and so 0 pages.
        var totalRecord = rows.FirstOrDefault()?.TotalRecord ?? 0;

        var items = rows.Select(r => new CodDebtByCustomerItem
        {
            CustomerId = r.CustomerId,
            CustomerName = r.CustomerName,
            OrderCount = r.OrderCount,
            TotalCollectAmount = r.TotalCollectAmount,
            TotalFeeAmount = r.TotalFeeAmount,
            NetDebt = r.NetDebt
        }).ToList();

        return new SmartTableResult<CodDebtByCustomerItem>
        {
            Items = items,
            TotalRecord = totalRecord,
            NumberOfPages = (int)Math.Ceiling((double)totalRecord / (param.Pagination?.PageSize ?? 15))
        };
    }

    /// <summary>
    /// Fee total and order count for one period, keyed by a period string.
    /// </summary>
    private class FeeInflowSpRow
    {
        public string PeriodKey { get; set; } = string.Empty;
        public decimal TotalFee { get; set; }
        public int OrderCount { get; set; }
    }

    private class CodInflowSpRow
    {
        public string PeriodKey { get; set; } = string.Empty;
        public decimal TotalAmount { get; set; }
        public int OrderCount { get; set; }
    }
}
