/*
 * Narrows an order query by the optional fields of a smart-table search object, then runs it with
 * related data loaded and turns the matching orders into order items. Each field in the search
 * object is checked on its own: a null field adds no filter, and every filter that is applied is
 * combined with the others by AND. The caller's sort is always replaced with newest-created first
 * before the query runs. The finished items then go through a separate enrichment step before the
 * result is returned.
 */
using AutoMapper;
using Lada.Framework.Data;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Soldevel.BackEnd.Infrastructures.Services.Orders
{
    public partial class OrderService : IOrderService
    {
        /// <summary>
        /// A null param returns an empty result without running the query. Otherwise the caller's
        /// query is extended rather than replaced, so any filters it already carries still apply.
        /// </summary>
        public async Task<SmartTableResult<OrderItem>> GetOrdersBySmartableAsync(IQueryable<Order> query, SmartTableParam param, CancellationToken cancellationToken)
        {
            var result = new SmartTableResult<OrderItem>();
            if (param == null)
            {
                return result;
            }

            if (param.Search?.PredicateObject is not null)
            {
                // Fields are looked up by name when the code runs, so a wrongly typed field only
                // fails at that point.
                dynamic? po = param.Search.PredicateObject;

                if (po.Keyword != null)
                {
                    // The keyword is trimmed first, and a keyword that is only whitespace adds no
                    // filter.
                    string keyword = po.Keyword;
                    keyword = keyword.Trim();
                    
                    if (!string.IsNullOrWhiteSpace(keyword))
                    {
                        // The code and partner code match on a substring, but the phone number
                        // must match exactly: "123" matches code "AB1234", yet only phone "123".
                        query = query.Where(x => 
                            x.Code.Contains(keyword) || 
                            x.PartnerCode.Contains(keyword) || 
                            x.Addresses.Any(oa => oa.PhoneNumber1 == keyword));
                    }
                }

                if (po.CustomerId != null)
                {
                    int customerId;
                    // The value is parsed from its string form, so both 42 and "42" work, while
                    // zero, negative or non-numeric values add no filter.
                    if (int.TryParse(po.CustomerId.ToString(), out customerId) && customerId > 0)
                    {
                        query = query.Where(x => x.CustomerId == customerId);
                    }
                }

                if (po.OrderStatuses != null)
                {
                    // The cast throws if the field is not a JSON array. An empty array adds no
                    // filter, so all statuses are kept.
                    JArray array = (JArray)po.OrderStatuses;
                    if (array.Any())
                    {
                        var ids = array.ToObject<List<Lada.Framework.Data.Enums.OrderStatus>>();
                        query = query.Where(x => ids!.Contains(x.OrderOps!.Status));
                    }
                }

                if (po.OrderPhysicalStatuses != null)
                {
                    JArray array = (JArray)po.OrderPhysicalStatuses;
                    if (array.Any())
                    {
                        var ids = array.ToObject<List<Lada.Framework.Data.Enums.OrderPhysicalStatus>>();
                        query = query.Where(x => ids!.Contains(x.OrderOps!.PhysicalStatus));
                    }
                }

                if (po.CreatedStart != null)
                {
                    // The start date is moved to server local time, and the bound is set to the
                    // start of that local day.
                    var bound = new { startOfDay = ((DateTimeOffset)po.CreatedStart).ToLocalTime().DateTime.StartOfDay() };
                    query = query.Where(x => x.CreatedTime >= bound.startOfDay);
                }

                if (po.CreatedEnd != null)
                {
                    var bound = new { endOfDay = ((DateTimeOffset)po.CreatedEnd).ToLocalTime().DateTime.EndOfDay() };
                    // This creation end bound is exclusive, while the pickup, delivery and
                    // head-fee end bounds below include the end value.
                    query = query.Where(x => x.CreatedTime < bound.endOfDay);
                }

                if (po.PayFeeTypes != null)
                {
                    JArray array = (JArray)po.PayFeeTypes;
                    if (array.Any())
                    {
                        var ids = array.ToObject<List<Lada.Framework.Data.Enums.OrderFinEnum.PayFeeType>>();
                        query = query.Where(x => ids!.Contains(x.OrderFin!.PayFeeType));
                    }
                }

                if (po.PickupTimeStart != null)
                {
                    var bound = new { startOfDay = ((DateTimeOffset)po.PickupTimeStart).ToLocalTime().DateTime.StartOfDay() };
                    // Setting either pickup bound drops every order that has no time track.
                    query = query.Where(x => x.OrderTimeTrack != null && x.OrderTimeTrack.PickupTime >= bound.startOfDay);
                }

                if (po.PickupTimeEnd != null)
                {
                    var bound = new { endOfDay = ((DateTimeOffset)po.PickupTimeEnd).ToLocalTime().DateTime.EndOfDay() };
                    query = query.Where(x => x.OrderTimeTrack != null && x.OrderTimeTrack.PickupTime <= bound.endOfDay);
                }

                if (po.DeliveryTimeStart != null)
                {
                    var bound = new { startOfDay = ((DateTimeOffset)po.DeliveryTimeStart).ToLocalTime().DateTime.StartOfDay() };
                    query = query.Where(x => x.OrderTimeTrack != null && x.OrderTimeTrack.DeliveryDate >= bound.startOfDay);
                }

                if (po.DeliveryTimeEnd != null)
                {
                    var bound = new { endOfDay = ((DateTimeOffset)po.DeliveryTimeEnd).ToLocalTime().DateTime.EndOfDay() };
                    query = query.Where(x => x.OrderTimeTrack != null && x.OrderTimeTrack.DeliveryDate <= bound.endOfDay);
                }

                if (po.HeadFeeTimeStart != null)
                {
                    var bound = new { startOfDay = ((DateTimeOffset)po.HeadFeeTimeStart).ToLocalTime().DateTime.StartOfDay() };
                    // An order passes if any one of its four head-fee times is on or after the
                    // start.
                    query = query.Where(x => x.OrderTimeTrack != null && (
                            x.OrderTimeTrack.HeadSourceFeeTime >= bound.startOfDay || 
                            x.OrderTimeTrack.HeadDestFeeTime >= bound.startOfDay || 
                            x.OrderTimeTrack.HeadTransferFeeTime >= bound.startOfDay ||
                            x.OrderTimeTrack.HeadDeductCodFeeTime >= bound.startOfDay));
                }

                if (po.HeadFeeTimeEnd != null)
                {
                    var bound = new { endOfDay = ((DateTimeOffset)po.HeadFeeTimeEnd).ToLocalTime().DateTime.EndOfDay() };
                    // This end check is separate from the start check, so different fee times can
                    // satisfy each bound. For a range from day 1 to day 10, a source fee time on
                    // day 0 meets the end bound and a destination fee time on day 20 meets the
                    // start bound, so the order passes even though neither time falls within the
                    // range.
                    query = query.Where(x => x.OrderTimeTrack != null && (
                            x.OrderTimeTrack.HeadSourceFeeTime <= bound.endOfDay || 
                            x.OrderTimeTrack.HeadDestFeeTime <= bound.endOfDay || 
                            x.OrderTimeTrack.HeadTransferFeeTime <= bound.endOfDay ||
                            x.OrderTimeTrack.HeadDeductCodFeeTime <= bound.endOfDay));
                }

                if (po.SaleId != null)
                {
                    int saleId;
                    if (int.TryParse(po.SaleId.ToString(), out saleId) && saleId > 0)
                    {
                        query = query.Where(x => x.SaleId == saleId);
                    }
                }
            }
            // This overwrites the sort field on the caller's param object itself.
            param.Sort = new Sort { Predicate = nameof(Order.CreatedTime), Reverse = true };
            // With a split query, each included navigation is loaded by its own SQL statement.
            // This keeps the Addresses and Packages collections from multiplying each other's rows
            // in a single join.
            result = await query
                .Include(o => o.OrderFin)
                .Include(o => o.OrderOps)
                .Include(o => o.Addresses)
                .Include(o => o.Packages)
                .Include(o => o.OrderTimeTrack)
                .Include(o => o.Customer)
                .AsSplitQuery()
                .ToSmartTableResultAsync(param, o => _mapper.Map<OrderItem>(o));
            // Enrichment works on the mapped items after the query has run, and assumes Items has
            // been set.
            await EnrichOrderItemsAsync(result.Items!);

            return result;
        }

    }
}
