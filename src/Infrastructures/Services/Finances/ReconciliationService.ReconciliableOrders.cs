/*
 * Builds one page of reconciliation orders: orders at the wait-for-payment COD stage, narrowed by
 * reconciliation type and by the search object's filters, then sorted and paged into a smart-table
 * result. The search object is required and must name a customer the user may access. When it is
 * missing or names no such customer, the method returns an empty result before any order query
 * runs. Each other filter is applied only when its value is present, and for numeric bounds only
 * when the value is positive.
 */
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;
using static Lada.Framework.Data.Enums.OrderFinEnum;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.Services.Orders;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances;

public partial class ReconciliationService : IReconciliationService
{
    /// <summary>
    /// Filters are chained onto one IQueryable, so nothing is read from the database until the
    /// customer lookup and the final paging call.
    /// </summary>
    public async Task<SmartTableResult<ReconciliableOrderItem>> GetReconciliableOrdersAsync(
        SmartTableParam param,
        ReconciliationType? reconciliationType,
        int userId)
    {
        // Base query: Only orders that are waiting for payment.
        var query = _orderRepository.Query()
            .Include(o => o.OrderFin)
            .Include(o => o.OrderOps)
            .Include(o => o.Customer)
            .Where(o => o.OrderFin.CodStage == OrderCodStage.OrderWaitForPayment);

        // Reconciliation type filter.
        if (reconciliationType.HasValue)
        {
            // Received keeps orders with a positive CollectAmount, and NotReceived keeps those
            // with exactly zero. Any other enum value adds no filter, and neither does a null
            // type.
            if (reconciliationType.Value == ReconciliationType.Received)
            {
                // Orders with payment system data available (CollectAmount > 0)
                query = query.Where(o => o.OrderFin.CollectAmount > 0);
            }
            else if (reconciliationType.Value == ReconciliationType.NotReceived)
            {
                // Orders without payment system data available (CollectAmount == 0)
                query = query.Where(o => o.OrderFin.CollectAmount == 0);
            }
        }

        // A request without a predicate object falls through to the empty result near the end. The
        // customer filter is therefore never skipped by omitting the search.
        if (param.Search?.PredicateObject is { } searchObj)
        {
            // Every member access and cast on this dynamic value is resolved at run time, so a
            // value that cannot convert to the cast type throws instead of being ignored.
            dynamic soObj = searchObj;

            // Customer filter: a customer the user may access is required
            if (soObj.CustomerId != null)
            {
                // A zero or negative CustomerId returns an empty result rather than meaning "all
                // customers".
                int customerIdParam = (int)soObj.CustomerId;
                if (customerIdParam > 0)
                {
                    // Only Id and ManagerId are projected, which is enough for the access check
                    // without loading the whole customer.
                    var cObj = await _customerRepository.Query()
                        .Where(c => c.Id == customerIdParam)
                        .Select(c => new
                        {
                            c.Id,
                            c.ManagerId
                        })
                        .FirstOrDefaultAsync();
                    // An id with no matching customer returns an empty result, the same as a
                    // denied one.
                    if (cObj is not null)
                    {
                        // Access is decided from the customer's manager, the customer id and the
                        // calling user. The order query is restricted to this customer only after
                        // the check passes.
                        var canView = await CoQuyenTruyCapKhachHangAsync(cObj.ManagerId, customerIdParam, userId);
                        if (!canView)
                        {
                            return new SmartTableResult<ReconciliableOrderItem>
                            {
                                Items = new List<ReconciliableOrderItem>(),
                                TotalRecord = 0,
                                NumberOfPages = 0
                            };
                        }

                        query = query.Where(o => o.CustomerId == customerIdParam);
                    }
                    else
                    {
                        return new SmartTableResult<ReconciliableOrderItem>
                        {
                            Items = new List<ReconciliableOrderItem>(),
                            TotalRecord = 0,
                            NumberOfPages = 0
                        };
                    }
                }
                else
                {
                    return new SmartTableResult<ReconciliableOrderItem>
                    {
                        Items = new List<ReconciliableOrderItem>(),
                        TotalRecord = 0,
                        NumberOfPages = 0
                    };
                }
            }
            else
            {
                // A search object without CustomerId also yields an empty result, so every
                // non-empty result is scoped to a single permitted customer.
                return new SmartTableResult<ReconciliableOrderItem>
                {
                    Items = new List<ReconciliableOrderItem>(),
                    TotalRecord = 0,
                    NumberOfPages = 0
                };
            }

            if (soObj.Keyword != null)
            {
                // The keyword is trimmed and lower-cased, so a whitespace-only keyword adds no
                // filter. It matches as a substring of the order code, a non-empty partner code,
                // or the customer's full name, all compared in lower case.
                string keyword = ((string)soObj.Keyword).Trim().ToLower();
                if (!string.IsNullOrEmpty(keyword))
                {
                    query = query.Where(o =>
                        o.Code.ToLower().Contains(keyword) ||
                        (!string.IsNullOrEmpty(o.PartnerCode) && o.PartnerCode.ToLower().Contains(keyword)) ||
                        (o.Customer != null && o.Customer.FullName.ToLower().Contains(keyword))
                    );
                }
            }

            // Both ends are needed: a start without an end, or an end without a start, leaves
            // creation time unfiltered.
            if (soObj.CreatedStart != null && soObj.CreatedEnd != null)
            {
                DateTimeOffset start = (DateTimeOffset)soObj.CreatedStart;
                DateTimeOffset end = (DateTimeOffset)soObj.CreatedEnd;
                // The bounds go through the helper's start-of-day and end-of-day, so the range
                // covers whole days and start and end may fall on the same date.
                var startParam = DateTimeHelper.StartOfDay(start);
                var endParam = DateTimeHelper.EndOfDay(end);
                query = query.Where(o => o.CreatedTime >= startParam && o.CreatedTime <= endParam);
            }

            // Coluna CodCollectedTime (Ngày đối soát): Between ngày
            if (soObj.CodCollectedStart != null && soObj.CodCollectedEnd != null)
            {
                // Same whole-day handling as the creation range, applied to the time the COD
                // amount was collected. Both ends are again required.
                DateTimeOffset start = (DateTimeOffset)soObj.CodCollectedStart;
                DateTimeOffset end = (DateTimeOffset)soObj.CodCollectedEnd;
                var startParam = DateTimeHelper.StartOfDay(start);
                var endParam = DateTimeHelper.EndOfDay(end);
                query = query.Where(o => o.OrderFin.CodCollectedTime >= startParam && o.OrderFin.CodCollectedTime <= endParam);
            }

            // Cod amount filter
            if (soObj.MinCodAmount != null)
            {
                // A minimum of 0 or less means no lower bound. A minimum above the maximum simply
                // returns no rows.
                decimal min = (decimal)soObj.MinCodAmount;
                if (min > 0)
                    query = query.Where(o => o.OrderFin.CollectAmount >= min);
            }
            if (soObj.MaxCodAmount != null)
            {
                // A maximum of 0 or less means no upper bound, so an upper limit of zero cannot be
                // expressed.
                decimal max = (decimal)soObj.MaxCodAmount;
                if (max > 0)
                    query = query.Where(o => o.OrderFin.CollectAmount <= max);
            }

            // OrderStatus Filter
            if (soObj.OrderStatus != null)
            {
                // The raw value is cast straight to the enum, so an unknown number filters on a
                // status that may match nothing.
                OrderStatus status = (OrderStatus)soObj.OrderStatus;
                query = query.Where(o => o.OrderOps.Status == status);
            }


            // Weight Filter
            if (soObj.MinChargeWeight != null)
            {
                // Weight bounds follow the COD amount rule: only positive values apply.
                decimal min = (decimal)soObj.MinChargeWeight;
                if (min > 0)
                    query = query.Where(o => o.OrderFin.ChargeWeight >= min);
            }
            if (soObj.MaxChargeWeight != null)
            {
                decimal max = (decimal)soObj.MaxChargeWeight;
                if (max > 0)
                    query = query.Where(o => o.OrderFin.ChargeWeight <= max);
            }
        }
        else
        {
            return new SmartTableResult<ReconciliableOrderItem>
            {
                Items = new List<ReconciliableOrderItem>(),
                TotalRecord = 0,
                NumberOfPages = 0
            };
        }

        // Default sort
        if (!string.IsNullOrEmpty(param.Sort?.Predicate))
        {
            // Reverse selects descending order for the same set of sort keys as the ascending
            // branch.
            if (param.Sort.Reverse)
            {
                // Keys are matched in lower case, so "CodAmount" and "codamount" behave alike, and
                // an unknown key sorts by creation time. The servicefee key sorts by the sum of
                // the fee parts minus the discount. For example, Fee 30, CodFee 5, VatFee 3,
                // Discount 8 and the other parts 0 give 30.
                query = param.Sort.Predicate.ToLower() switch
                {
                    "code" => query.OrderByDescending(o => o.Code),
                    "partnercode" => query.OrderByDescending(o => o.PartnerCode),
                    "customername" => query.OrderByDescending(o => o.Customer.FullName),
                    "codamount" => query.OrderByDescending(o => o.OrderFin.CollectAmount),
                    "servicefee" => query.OrderByDescending(o => o.OrderFin.Fee + o.OrderFin.PickupSubFee + o.OrderFin.DeliverySubFee + o.OrderFin.CodFee + o.OrderFin.VatFee + o.OrderFin.InsuranceFee + o.OrderFin.ReturnFee - o.OrderFin.Discount),
                    "chargeweight" => query.OrderByDescending(o => o.OrderFin.ChargeWeight),
                    "shippingfee" => query.OrderByDescending(o => o.OrderFin.Fee),
                    "orderstatus" => query.OrderByDescending(o => o.OrderOps.Status),
                    "codcollecteddate" => query.OrderByDescending(o => o.OrderFin.CodCollectedTime),
                    "createdtime" => query.OrderByDescending(o => o.CreatedTime),
                    "updatedtime" => query.OrderByDescending(o => o.UpdatedTime),
                    _ => query.OrderByDescending(o => o.CreatedTime)
                };
            }
            else
            {
                // Mirror of the descending switch; any new sort key must be added to both branches
                // to behave the same in either direction.
                query = param.Sort.Predicate.ToLower() switch
                {
                    "code" => query.OrderBy(o => o.Code),
                    "partnercode" => query.OrderBy(o => o.PartnerCode),
                    "customername" => query.OrderBy(o => o.Customer.FullName),
                    "codamount" => query.OrderBy(o => o.OrderFin.CollectAmount),
                    "servicefee" => query.OrderBy(o => o.OrderFin.Fee + o.OrderFin.PickupSubFee + o.OrderFin.DeliverySubFee + o.OrderFin.CodFee + o.OrderFin.VatFee + o.OrderFin.InsuranceFee + o.OrderFin.ReturnFee - o.OrderFin.Discount),
                    "chargeweight" => query.OrderBy(o => o.OrderFin.ChargeWeight),
                    "shippingfee" => query.OrderBy(o => o.OrderFin.Fee),
                    "orderstatus" => query.OrderBy(o => o.OrderOps.Status),
                    "codcollecteddate" => query.OrderBy(o => o.OrderFin.CodCollectedTime),
                    "createdtime" => query.OrderBy(o => o.CreatedTime),
                    "updatedtime" => query.OrderBy(o => o.UpdatedTime),
                    _ => query.OrderBy(o => o.CreatedTime)
                };
            }
        }
        else
        {
            // With no sort predicate the newest orders come first.
            query = query.OrderByDescending(o => o.CreatedTime);
        }

        // The helper applies paging from param to the ordered query and maps each Order to a
        // ReconciliableOrderItem. Any filter or sort must therefore be added to the query before
        // this call.
        return await query.ToSmartTableResultAsync(param, o => o.MapTo<Order, ReconciliableOrderItem>());
    }
}
