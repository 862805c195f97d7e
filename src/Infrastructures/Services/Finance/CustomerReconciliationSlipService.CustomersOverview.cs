/*
 * Builds one page of customers with orders awaiting reconciliation, limited to the staff the
 * calling user may see. Visibility is resolved first, and an empty result returns an empty page
 * without querying the database. Otherwise, optional keyword and date filters come from the search
 * predicate. These are sent, with a comma-joined staff id list and paging values, to a stored
 * procedure. The total count is read from the returned rows, and each row is mapped to the summary
 * item the frontend expects.
 */
using System.Data;
using Dapper;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.StoredProcedureResults;

namespace Soldevel.BackEnd.Infrastructures.Services.Finance;

public partial class CustomerReconciliationSlipService : ICustomerReconciliationSlipService
{
    /// <summary>
    /// Lấy danh sách khách hàng có đơn hàng chờ đối soát (TransferConfirmed),
    /// trả ra bảng tổng hợp PHÂN LOẠI để Kế toán / Quản lý nhanh chóng tạo phiếu đối soát.
    /// </summary>
    public async Task<SmartTableResult<CustomerTransferPaymentSummaryItem>> GetCustomersOverviewAsync(SmartTableParam param, int userId)
    {
        // Quyền xem phiếu đối soát do Admin phân quyền (Reconciliation:View) — quyền dữ liệu được
        // quyết định bởi cấu hình đó (ReconciliationVisibilityResolver), không suy từ vai trò.
        var visibility = await _visibilityResolver.ResolveAsync(userId);
        // With nothing visible, the stored procedure is never called, so TotalRecord and
        // NumberOfPages are both 0.
        if (visibility.IsEmpty)
        {
            return new SmartTableResult<CustomerTransferPaymentSummaryItem>
            {
                Items = new List<CustomerTransferPaymentSummaryItem>(),
                TotalRecord = 0,
                NumberOfPages = 0
            };
        }

        // Null tells the procedure not to filter by manager; otherwise visible ids 3 and 7 become
        // "3,7".
        string? managerIdsStr = visibility.Unrestricted ? null : string.Join(",", visibility.VisibleStaffIds);

        string? searchKeyword = null;
        DateTimeOffset? fromDate = null;
        DateTimeOffset? toDate = null;

        if (param.Search?.PredicateObject is var search && search != null)
        {
            if (search.Keyword != null)
            {
                // The keyword is trimmed before use, and only a null keyword leaves the filter
                // null.
                searchKeyword = search.Keyword?.ToString()?.Trim();
            }

            if (search.FromDate != null)
            {
                fromDate = search.FromDate;
            }

            if (search.ToDate != null)
            {
                toDate = search.ToDate;
            }
        }

        // Missing pagination falls back to page 1 with 200 rows per page.
        int pageNumber = param.Pagination?.PageIndex ?? 1;
        int pageSize = param.Pagination?.PageSize ?? 200;

        var parameters = new DynamicParameters();
        parameters.Add("@SearchKeyword", searchKeyword);
        parameters.Add("@FromDate", fromDate);
        parameters.Add("@ToDate", toDate);
        parameters.Add("@ManagerIds", managerIdsStr);
        parameters.Add("@PageNumber", pageNumber);
        parameters.Add("@PageSize", pageSize);

        var rows = await _dbConnection.QueryAsync<CustomerReconciliationSpResult>(
            "sp_SearchCustomersForReconciliation",
            parameters,
            commandType: CommandType.StoredProcedure
        );

        var rawList = rows.ToList();
        // The procedure repeats the overall total on every row, so the first row is enough, and an
        // empty page yields 0.
        int totalRecords = rawList.FirstOrDefault()?.TotalRecords ?? 0;

        // Ánh xạ sang DTO cho Frontend cũ (CustomerTransferPaymentSummaryItem)
        var resultItems = rawList.Select(x => new CustomerTransferPaymentSummaryItem
        {
            CustomerId = x.CustomerId,
            CustomerName = x.FullName,
            CustomerPhone = x.PhoneNumber,
            CustomerCode = x.UserName,
            CustomerEmail = x.Email,

            PendingOrderCount = x.TotalOrderCount,
            CodOrderCount = x.CodOrderCount,
            BankTransferOrderCount = x.BankTransferOrderCount,

            TotalCodAmount = x.TotalCodAmount,
            TotalCodFee = x.TotalCodFee,
            TotalTransferFee = x.TotalTransferFee,
            EstimatedNetAmount = x.EstimatedNetAmount,

            OldestOrderDate = x.OldestOrderDate,
            LatestOrderDate = x.LatestOrderDate,

            CanCreateBill = true
        }).ToList();

        // The page count rounds up, so 450 records at 200 per page give Ceiling(2.25) = 3 pages.
        return new SmartTableResult<CustomerTransferPaymentSummaryItem>
        {
            Items = resultItems,
            TotalRecord = totalRecords,
            NumberOfPages = (int)Math.Ceiling((double)totalRecords / pageSize)
        };
    }
}
