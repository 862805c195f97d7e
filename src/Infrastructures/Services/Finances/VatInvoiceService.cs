/*
 * Searches VAT invoices for a smart-table view. The search starts from the repository's full query
 * and adds one Where clause for each filter field present on the request's dynamic predicate
 * object, so the filters combine as AND. It then falls back to newest-synced-first ordering and
 * passes the query to ToSmartTableResultAsync, which maps each row to VatInvoiceItem.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Soldevel.BackEnd.Infrastructures.DTO;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances;

public class VatInvoiceService : IVatInvoiceService
{
    private readonly IRepository<VatInvoice> _repository;

    public VatInvoiceService(IRepository<VatInvoice> repository)
    {
        _repository = repository;
    }

    public async Task<SmartTableResult<VatInvoiceItem>> Search(SmartTableParam param)
    {
        var query = _repository.Query();

        if (param.Search.PredicateObject != null)
        {
            dynamic predicate = param.Search.PredicateObject;

            // The keyword is trimmed and lowercased, and each searched column is lowercased too,
            // so " INV01 " matches "inv01" as a case-insensitive substring of any of the five
            // fields.
            if (predicate.Keyword != null)
            {
                string keyword = predicate.Keyword.ToString().Trim().ToLower();
                query = query.Where(x =>
                    x.InvoiceNumber.ToLower().Contains(keyword) ||
                    x.SellerName.ToLower().Contains(keyword) ||
                    x.BuyerName.ToLower().Contains(keyword) ||
                    x.SellerTaxCode.ToLower().Contains(keyword) ||
                    x.BuyerTaxCode.ToLower().Contains(keyword));
            }

            // The range applies only when both bounds are given and includes both ends; a lone
            // FromDate or ToDate is ignored.
            if (predicate.FromDate != null && predicate.ToDate != null)
            {
                var from = (DateTimeOffset)predicate.FromDate;
                var to = (DateTimeOffset)predicate.ToDate;
                query = query.Where(x => x.IssueDate >= from && x.IssueDate <= to);
            }

            if (predicate.SellerTaxCode != null)
            {
                // Tax codes are trimmed but compared by equality rather than as substrings, unlike
                // the keyword.
                string sellerTaxCode = predicate.SellerTaxCode.ToString().Trim();
                query = query.Where(x => x.SellerTaxCode == sellerTaxCode);
            }

            if (predicate.BuyerTaxCode != null)
            {
                string buyerTaxCode = predicate.BuyerTaxCode.ToString().Trim();
                query = query.Where(x => x.BuyerTaxCode == buyerTaxCode);
            }

            if (predicate.Status != null)
            {
                // Convert.ToInt32 accepts numeric or numeric-string predicate values, so "2"
                // becomes 2.
                int status = Convert.ToInt32(predicate.Status);
                query = query.Where(x => x.Status == status);
            }

            if (predicate.InvoiceDirection != null)
            {
                int direction = Convert.ToInt32(predicate.InvoiceDirection);
                query = query.Where(x => x.InvoiceDirection == direction);
            }

            if (predicate.InvoiceCheckResult != null)
            {
                int checkResult = Convert.ToInt32(predicate.InvoiceCheckResult);
                query = query.Where(x => x.InvoiceCheckResult == checkResult);
            }
        }

        // Default sort: most recently synced first
        if (param.Sort == null || string.IsNullOrEmpty(param.Sort.Predicate))
            param.Sort = new Sort { Predicate = "SyncTime", Reverse = true };

        // This runs after the default sort is set, so the call receives that ordering.
        var result = await query.ToSmartTableResultAsync(param, MappingExtensions.ToItem);
        return result;
    }
}
