/*
 * Searches truck specifications for a table view: it starts from the repository query, narrows it
 * with optional filters read from the request's predicate object (note keyword, creation-date
 * range, truck IDs), then turns the filtered query into a table result of items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks;

public partial class TruckService: ITruckService
{
    public async Task<SmartTableResult<TruckSpecificationItem>> SearchTruckSpecificationsAsync(SmartTableParam param)
    {
        var query = _truckSpecificationRepository.Query();
        // Filter by any keyword in Note field
        if (param?.Search?.PredicateObject != null)
        {
            // Members are resolved at runtime; each filter applies only when its value is
            // non-null, and each Where narrows the same query.
            dynamic search = param.Search.PredicateObject;
            if (search.Keyword != null)
            {
                var keyword = ((string)search.Keyword).Trim();
                // A whitespace-only keyword becomes empty after Trim and adds no filter.
                if (!string.IsNullOrWhiteSpace(keyword))
                {
                    query = query.Where(x => x.Note.Contains(keyword));
                }
            }
            if (search.CreateDateStart != null)
            {
                // DateTime.Parse throws on text it cannot read.
                DateTime startOfDay = DateTimeHelper.StartOfDay(DateTime.Parse(search.CreateDateStart.ToString()));
                query = query.Where(x => x.CreatedTime >= startOfDay);
            }
            if (search.CreateDateEnd != null)
            {
                DateTime endOfDay = DateTimeHelper.EndOfDay(DateTime.Parse(search.CreateDateEnd.ToString()));
                query = query.Where(x => x.CreatedTime < endOfDay);
            }
            if (search.TruckIds != null)
            {
                // An empty list matches no truck, so it returns no rows.
                var truckIds = (List<int>)search.TruckIds;
                query = query.Where(x => truckIds.Contains(x.TruckId));
            }
        }
        // The extension receives the param with the filtered query and maps each entity through
        // ToItem.
        return await query.ToSmartTableResultAsync(param, x => x.ToItem());
    }
}
