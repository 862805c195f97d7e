/*
 * Produces one page of reconciliation records for a smart table, limited to what the calling user
 * may see. The user's roles are read first and turned into confirm and transfer flags. A
 * visibility rule then narrows the query to records tied to visible staff. Optional filters from
 * the request's dynamic predicate object and the requested ordering come next.
 * ToSmartTableResultAsync projects each row with ToItem, and the two permission flags are copied
 * onto every returned item.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.Services.Finance;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using AutoMapper;
using Lada.Framework.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Soldevel.BackEnd.Infrastructures.Services.Crm;
using Hangfire;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    public partial class ReconciliationService:IReconciliationService
    {

        public async Task<SmartTableResult<ReconciliationItem>> Search(SmartTableParam param, int userId)
        {
            // Roles are matched by name without regard to case; a Founder role grants both confirm
            // and transfer, even without the specific Reconciliation roles.
            var roles = await _userService.GetRolesAsync(userId);
            var isFounder = roles.Any(r => r.Equals("Founder", StringComparison.OrdinalIgnoreCase));
            var canConfirm = isFounder || roles.Any(r => r.Equals("Reconciliation.Confirm", StringComparison.OrdinalIgnoreCase));
            var canTransfer = isFounder || roles.Any(r => r.Equals("Reconciliation.Transfer", StringComparison.OrdinalIgnoreCase));

            // Customer is included because the visibility rule, the keyword filter and the
            // customer-name sort all reach through it.
            IQueryable<Reconciliation> query = _reconciliationRepository.Query().Include(r => r.Customer);

            var visibility = await _visibilityResolver.ResolveAsync(userId);
            if (!visibility.Unrestricted)
            {
                // A restricted user with no visible staff gets an empty page at once, and the
                // database is never queried.
                if (visibility.IsEmpty)
                    return new SmartTableResult<ReconciliationItem> { Items = new List<ReconciliationItem>(), TotalRecord = 0, NumberOfPages = 0 };
                // The visible ids are copied into a list once, and every Contains check below uses
                // that same list. A record passes if any visible id is its creator, its customer's
                // manager, or a customer co-manager whose link is not deleted.
                var visibleIds = visibility.VisibleStaffIds.ToList();
                query = query.Where(r =>
                    visibleIds.Contains(r.CreatedBy) ||
                    visibleIds.Contains(r.Customer.ManagerId) ||
                    r.Customer.CoManagers.Any(cm => visibleIds.Contains(cm.UserId) && !cm.IsDeleted));
            }

            if (param.Search.PredicateObject != null)
            {
                dynamic obj = param.Search.PredicateObject;

                if (obj.Keyword != null)
                {
                    // Both the keyword and the compared columns are lower-cased, so the match
                    // ignores case. For example, "  ABC " becomes "abc" and matches a code
                    // "RC-ABC-01". A keyword that is only whitespace adds no filter.
                    string keyword = ((string)obj.Keyword).Trim().ToLower();
                    if (!string.IsNullOrEmpty(keyword))
                    {

                        query = query.Where(r => r.Code.ToLower().Contains(keyword) || (r.Customer != null && r.Customer.FullName.ToLower().Contains(keyword)));
                    }
                }

                if (obj.CustomerId != null)
                {
                    int customerId = (int)obj.CustomerId;
                    // A customer id of zero or less is treated as no filter.
                    if (customerId > 0)
                    {
                        query = query.Where(r => r.CustomerId == customerId);
                    }
                }

                if (obj.Status != null)
                {
                    ReconciliationStatus status = (ReconciliationStatus)obj.Status;
                    query = query.Where(r => r.Status == status);
                }

                // The date filter applies only when both bounds are given; a single bound is
                // ignored.
                if (obj.CreatedStart != null && obj.CreatedEnd != null)
                {
                    DateTimeOffset startDate = obj.CreatedStart;
                    DateTimeOffset endDate = obj.CreatedEnd;
                    // The bounds pass through StartOfDay and EndOfDay, and both comparisons are
                    // inclusive.
                    DateTimeOffset startParam = startDate.StartOfDay();
                    DateTimeOffset endParam = endDate.EndOfDay();
                    query = query.Where(r => r.CreatedTime >= startParam && r.CreatedTime <= endParam);
                }
            }

            IOrderedQueryable<Reconciliation> orderedQuery;

            // Sort names are matched in lower case. An unknown name falls back to CreatedTime,
            // still in the requested direction.
            if (!string.IsNullOrEmpty(param.Sort.Predicate))
            {
                if (param.Sort.Reverse)
                {
                    switch (param.Sort.Predicate.ToLower())
                    {
                        case "code": orderedQuery = query.OrderByDescending(r => r.Code); break;
                        case "customername": orderedQuery = query.OrderByDescending(r => r.Customer.FullName); break;
                        case "netamount": orderedQuery = query.OrderByDescending(r => r.NetAmount); break;
                        case "status": orderedQuery = query.OrderByDescending(r => r.Status); break;
                        case "createdtime": orderedQuery = query.OrderByDescending(r => r.CreatedTime); break;
                        default: orderedQuery = query.OrderByDescending(r => r.CreatedTime); break;
                    }
                    query = orderedQuery;
                }
                else
                {
                    switch (param.Sort.Predicate.ToLower())
                    {
                        case "code": orderedQuery = query.OrderBy(r => r.Code); break;
                        case "customername": orderedQuery = query.OrderBy(r => r.Customer.FullName); break;
                        case "netamount": orderedQuery = query.OrderBy(r => r.NetAmount); break;
                        case "status": orderedQuery = query.OrderBy(r => r.Status); break;
                        case "createdtime": orderedQuery = query.OrderBy(r => r.CreatedTime); break;
                        default: orderedQuery = query.OrderBy(r => r.CreatedTime); break;
                    }
                    query = orderedQuery;
                }
            }
            else
            {
                //Sắp xếp mặc định nếu không có gì thì trả về theo thời gian gần nhất
                query = query.OrderByDescending(r => r.CreatedTime);
            }

            // The sort on param is replaced after the query has been ordered.
            // ToSmartTableResultAsync therefore always receives CreatedTime with Reverse set.
            param.Sort = new Lada.Framework.DTO.SmartTable.Sort { Predicate = "CreatedTime", Reverse = true };

            var result = await query.ToSmartTableResultAsync(param, r => r.ToItem());

            if (result.Items != null)
            {
                // Every row gets the same flags, because they depend only on the caller's roles
                // and not on the record.
                foreach (var item in result.Items)
                {
                    item.HasConfirmPermission = canConfirm;
                    item.HasTransferPermission = canTransfer;
                }
            }

            return result;
        }
    }
}
