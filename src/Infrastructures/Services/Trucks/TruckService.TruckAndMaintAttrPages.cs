/*
 * Builds paged, sorted table results for trucks and for truck maintenance attributes. The truck
 * query is narrowed by agency, a license-plate keyword and a creation-date range read from a
 * dynamic search object. It is then paged with its agency loaded and mapped to items, and the
 * page's driver name fields are filled afterwards from users fetched in one query. Maintenance
 * attributes are limited to enabled rows before paging.
 */
using System.Linq.Expressions;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks;

public partial class TruckService : ITruckService
{
    public async Task<SmartTableResult<TruckItem>> GetSmartTableAsync(SmartTableParam param, List<int>? agencyIds)
    {
        var result = new SmartTableResult<TruckItem>();
        var query = _truckRepository.Query();
        // A null or empty agency list applies no agency restriction, so trucks of every agency are
        // returned.
        if (agencyIds != null && agencyIds.Any())
        {
            query = query.Where(x => agencyIds.Contains(x.AgencyId));
        }

        //keyword
        if (param?.Search?.PredicateObject is not null)
        {
            dynamic predicateObject = param.Search.PredicateObject!;
            if (predicateObject != null && predicateObject.Keyword != null)
            {
                string keyword = predicateObject.Keyword;
                // A whitespace-only keyword trims to empty and adds no filter.
                keyword = keyword.Trim();
                if (!string.IsNullOrWhiteSpace(keyword))
                {
                    query = query.Where(x => x.LicensePlate.Contains(keyword));
                }
            }

            if (predicateObject != null && predicateObject.CreateDateStart != null)
            {
                DateTime startOfDay =
                    DateTimeHelper.StartOfDay((DateTime)predicateObject.CreateDateStart);
                query = query.Where(x => x.CreatedTime >= startOfDay);
            }

            if (predicateObject != null && predicateObject.CreateDateEnd != null)
            {
                DateTime endOfDay = DateTimeHelper.EndOfDay((DateTime)predicateObject.CreateDateEnd);
                // The end bound is compared with strict less-than, while the start bound above is
                // inclusive.
                query = query.Where(x => x.CreatedTime < endOfDay);
            }
        }

        result = await query.Include(t => t.Agency)
            .ToSmartTableResultAsync(param,
                x => x.ToItem());
        if (result.Items.Any())
        {
            //加载当前司机的用户信息
            var userIds = result.Items.Select(x => x.CurrentDriverId).Distinct().ToList();
            // Only the current page's distinct driver ids are looked up, in a single query, and
            // then matched in memory. A truck with no matching user keeps its name fields unset.
            var users = await _userRepository.Query().Where(x => userIds.Contains(x.Id))
                .ToListAsync();
            foreach (var item in result.Items)
            {
                if (users.Any())
                {
                    var user = users.FirstOrDefault(x => x.Id == item.CurrentDriverId);
                    if (user != null)
                    {
                        item.PicUserName = user.UserName;
                        item.PicFullName = user.FullName;
                    }
                }
            }
        }

        return result;
    }
    
    public async Task<SmartTableResult<TruckMaintAttributeItem>>
        GetMaintAttributeSmartTableAsync(SmartTableParam param)
    {
        // Disabled attributes are dropped before paging, so totals and pages cover enabled rows
        // only.
        return await _truckMaintAttributeRepository.Query()
            .Where(x => x.IsEnabled)
            .ToSmartTableResultAsync(param, x => x.ToItem());
    }
}
