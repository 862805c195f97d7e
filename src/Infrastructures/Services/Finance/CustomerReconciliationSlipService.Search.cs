/*
 * Returns one page of customer reconciliation slips that a given user may see, for a table view.
 * It first resolves the user's visibility and limits slips to those tied to visible staff. It then
 * applies whichever optional filters the caller's predicate object supplies. When no sort is
 * given, it sorts newest first. Each slip is then projected into a list item by
 * ToSmartTableResultAsync.
 */
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Finance;

public partial class CustomerReconciliationSlipService : ICustomerReconciliationSlipService
{
    public async System.Threading.Tasks.Task<Lada.Framework.DTO.SmartTable.SmartTableResult<Soldevel.BackEnd.Infrastructures.DTO.Items.Finance.CustomerReconciliationSlipItem>> GetSlipsAsync(Lada.Framework.DTO.SmartTable.SmartTableParam param, int userId)
    {
        // Visibility is resolved before the query is built, and it has three outcomes:
        // unrestricted adds no filter, empty returns at once, and otherwise slips are limited to
        // visible staff.
        ReconciliationVisibility visibility = await _visibilityResolver.ResolveAsync(userId);
        IQueryable<CustomerReconciliationSlip> queryable = _slipRepository.Query().Include(x => x.Customer).Include(x => x.TaxInvoice);
        if (!visibility.Unrestricted)
        {
            if (visibility.IsEmpty)
            {
                // No database query runs here; a user who can see no staff gets an empty page with
                // zero records and zero pages.
                return new SmartTableResult<CustomerReconciliationSlipItem>
                {
                    Items = new List<CustomerReconciliationSlipItem>(),
                    TotalRecord = 0,
                    NumberOfPages = 0
                };
            }

            // A slip is kept if any visible staff member created it, manages its customer, or is a
            // co-manager of that customer through a link not marked deleted.
            var visibleIds = visibility.VisibleStaffIds.ToList();
            queryable = queryable.Where(x =>
                visibleIds.Contains(x.CreatedBy)
                || visibleIds.Contains(x.Customer.ManagerId)
                || x.Customer.CoManagers.Any(cm => visibleIds.Contains(cm.UserId) && !cm.IsDeleted));
        }
        if (param.Search?.PredicateObject != null)
        {
            // The predicate object is read dynamically, so each cast below happens at runtime.
            // Each filter whose property is null is skipped, and the filters that are supplied all
            // apply together.
            dynamic predicateObj = param.Search.PredicateObject;

            // Filter by search keyword (code, customer name, or phone)
            var keyword = (string)predicateObj.Keyword;
            // An empty or null keyword adds no filter; otherwise a substring match on the code,
            // customer name or phone keeps the slip.
            if (!string.IsNullOrEmpty(keyword))
                queryable = queryable.Where(x => x.Code.Contains(keyword) || x.Customer.FullName.Contains(keyword) || x.Customer.PhoneNumber.Contains(keyword));

            // Filter by status
            if (predicateObj.Status != null)
            {
                CustomerReconciliationSlipStatus status = (CustomerReconciliationSlipStatus)predicateObj.Status;
                queryable = queryable.Where(x => x.Status == status);
            }

            // Filter by type
            if (predicateObj.Type != null)
            {
                CustomerReconciliationSlipType type = (CustomerReconciliationSlipType)predicateObj.Type;
                queryable = queryable.Where(x => x.Type == type);
            }

            // Filter by tax invoice existence
            if (predicateObj.HasTaxInvoice != null)
            {
                bool hasTaxInvoice = (bool)predicateObj.HasTaxInvoice;
                // True keeps only slips linked to a tax invoice; false keeps only slips without
                // one.
                if (hasTaxInvoice)
                    queryable = queryable.Where(x => x.TaxInvoiceId != null);
                else
                    queryable = queryable.Where(x => x.TaxInvoiceId == null);
            }

            // Filter by tax invoice status
            if (predicateObj.TaxInvoiceStatus != null)
            {
                TaxInvoiceStatus taxInvoiceStatus = (TaxInvoiceStatus)predicateObj.TaxInvoiceStatus;
                // Slips with no tax invoice never match, so setting this filter also drops every
                // slip that has no invoice.
                queryable = queryable.Where(x => x.TaxInvoice != null && x.TaxInvoice.Status == taxInvoiceStatus);
            }

            // Filter by date range
            if (predicateObj.CreatedStart != null && predicateObj.CreatedEnd != null)
            {
                // Both bounds must be present; if only one is given, no date filter is applied.
                DateTimeOffset createdStart = (DateTimeOffset)predicateObj.CreatedStart;
                DateTimeOffset createdEnd = (DateTimeOffset)predicateObj.CreatedEnd;
                DateTimeOffset startParam = DateTimeHelper.StartOfDay(createdStart.ToLocalTime());
                // The end bound passes through EndOfDay both before and after the local-time
                // conversion, while the start bound is converted first and then truncated.
                DateTimeOffset endParam = DateTimeHelper.EndOfDay(DateTimeHelper.EndOfDay(createdEnd).ToLocalTime());
                queryable = queryable.Where(x => x.CreatedTime >= startParam && x.CreatedTime <= endParam);
            }
        }
        // Default sort by CreatedTime descending
        if (string.IsNullOrEmpty(param.Sort?.Predicate))
        {
            // This assigns to the caller's param object, so the caller sees the default sort after
            // the call returns.
            param.Sort = new Sort { Predicate = "CreatedTime", Reverse = true };
        }

        // A null CreatedTime becomes the default DateTimeOffset. HasTaxInvoice comes from the
        // foreign key, and TaxInvoiceStatus stays null when no invoice is linked.
        return await queryable.ToSmartTableResultAsync(param, x => new CustomerReconciliationSlipItem
        {
            Id = x.Id,
            Code = x.Code,
            CustomerId = x.CustomerId,
            CustomerName = x.Customer.FullName,
            CustomerPhone = x.Customer.PhoneNumber,
            Type = x.Type,
            Status = x.Status,
            TotalCodAmount = x.TotalCodAmount,
            TotalFeeAmount = x.TotalFeeAmount,
            FinalAmount = x.FinalAmount,
            OrderCount = x.OrderCount,
            CreatedByUserName = x.CreatedByUserName,
            CreatedTime = x.CreatedTime ?? default,
            ApprovedByUsername = x.ApprovedByUsername,
            ApprovedTime = x.ApprovedTime,
            CompletedByUsername = x.CompletedByUsername,
            CompletedTime = x.CompletedTime,
            InternalNote = x.InternalNote,
            PaymentMethod = x.PaymentMethod,
            TransactionCode = x.TransactionCode,
            ProofImageUrl = x.ProofImageUrl,
            HasTaxInvoice = x.TaxInvoiceId != null,
            TaxInvoiceStatus = x.TaxInvoice?.Status
        });
    }

}
