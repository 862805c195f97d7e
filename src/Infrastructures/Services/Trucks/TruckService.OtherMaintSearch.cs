/*
 * Returns one page of truck maintenance records for a smart table, limited to the agencies the
 * caller's scope allows. A maintenance query is narrowed first by scope, then by optional keyword,
 * truck, agency and date-range fields read at runtime from the request's predicate object, all
 * combined with AND. The query is paged through ToSmartTableResultAsync, which fills blank garage
 * details from the included garage. Agency name, truck plate and user names for the page are then
 * added with one batched query per repository.
 */
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Identity;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.SmartTableDtos.Trucks;
using Soldevel.BackEnd.Infrastructures.Helpers.Authorisations;
using Soldevel.BackEnd.Infrastructures.Repositories;
using Soldevel.BackEnd.Infrastructures.Services.Base;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Lada.Framework.Data.Domains.Configures;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Domains.TruckTrips;
using Lada.Framework.Data.dtos.Configurations;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.OpenApi.Extensions;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    public partial class TruckService: ITruckService
    {
        public async Task<SmartTableResult<TruckMaintenanceItem>> GetTruckMaintenancesAsync(SmartTableParam? param, AgencyScope? scope)
        {

            var result = new SmartTableResult<TruckMaintenanceItem>();
            // A null scope, or one that sees nothing, returns the empty result before any query
            // runs, so the caller gets zero items rather than an exception.
            if (scope == null || scope.SeesNothing)
            {
                return result;
            }

            // The query is only composed here; nothing reaches the database until paging runs it
            // further down.
            var q = _truckMaintenanceRepository.Query();

            if (!scope.IsUnrestricted)
            {
                // scopedTruckIds stays an unexecuted query, so EF Core can translate the Contains
                // below into a subquery. Scope is judged by the truck's agency, not by the
                // maintenance row's own AgencyId.
                var scopedTruckIds = _truckRepository.Query()
                    .Where(t => scope.AgencyIds.Contains(t.AgencyId))
                    .Select(t => t.Id);
                q = q.Where(x => scopedTruckIds.Contains(x.TruckId));
            }

            // Access raw predicate and parse manually.
            if (param != null && param.Search != null && param.Search.PredicateObject != null)
            {
                // Being dynamic, the member names below are resolved at runtime, so the compiler
                // does not check them against the client's field names.
                dynamic so = param.Search.PredicateObject;
                if (so.Keyword != null)
                {
                    string keyword = so.Keyword;
                    // A keyword that is empty after trimming adds no filter at all.
                    keyword = keyword.Trim();
                    if (!string.IsNullOrWhiteSpace(keyword))
                    {
                        // A row matches when any one of the five text columns contains the
                        // keyword; this OR group is then ANDed with every other filter.
                        q = q.Where(x => 
                            x.Title.Contains(keyword) ||
                            x.Description.Contains(keyword) ||
                            x.GarageAddress.Contains(keyword) ||
                            x.GarageName.Contains(keyword) ||
                            x.GaragePhone.Contains(keyword));
                    }
                }

                if (so.TruckId != null)
                {
                    // Convert.ToInt32 accepts a number or a numeric string and throws
                    // FormatException on other text. A value of zero or below means no truck
                    // filter, so "0" is ignored.
                    int truckId = Convert.ToInt32(so.TruckId);
                    if (truckId > 0)
                    {
                        q = q.Where(x => x.TruckId == truckId);
                    }
                }

                if (so.AgencyId != null)
                {
                    int agencyId = Convert.ToInt32(so.AgencyId);
                    if (agencyId > 0)
                    {
                        // This filters the maintenance row's own AgencyId on top of the scope
                        // filter, so an agency outside the scope returns no rows.
                        q = q.Where(x => x.AgencyId == agencyId);
                    }
                }

                if (so.CreateDateStart != null)
                {
                    // The value is turned into a string, parsed as a DateTimeOffset and moved to
                    // server local time before StartOfDay is taken. The day boundary can therefore
                    // fall on a different calendar day than the client's when the two offsets
                    // differ. The NextTime, StartTime and EndTime pairs below parse their values
                    // the same way.
                    DateTime startOfDay = DateTimeHelper.StartOfDay(((DateTimeOffset)DateTimeOffset.Parse(so.CreateDateStart.ToString())).ToLocalTime().DateTime);
                    q = q.Where(x => x.CreatedTime >= startOfDay);
                }
                if (so.CreateDateEnd != null)
                {
                    DateTime endOfDay = DateTimeHelper.EndOfDay(((DateTimeOffset)DateTimeOffset.Parse(so.CreateDateEnd.ToString())).ToLocalTime().DateTime);
                    // The upper bound is exclusive, so it excludes the exact instant EndOfDay
                    // returns.
                    q = q.Where(x => x.CreatedTime < endOfDay);
                }

                if (so.NextTimeStart != null)
                {
                    DateTime startOfDay = DateTimeHelper.StartOfDay(((DateTimeOffset)DateTimeOffset.Parse(so.NextTimeStart.ToString())).ToLocalTime().DateTime);
                    q = q.Where(x => x.NextTime >= startOfDay);
                }
                if (so.NextTimeEnd != null)
                {
                    DateTime endOfDay = DateTimeHelper.EndOfDay(((DateTimeOffset)DateTimeOffset.Parse(so.NextTimeEnd.ToString())).ToLocalTime().DateTime);
                    q = q.Where(x => x.NextTime < endOfDay);
                }

                if (so.StartTimeBegin != null)
                {
                    DateTime startOfDay = DateTimeHelper.StartOfDay(((DateTimeOffset)DateTimeOffset.Parse(so.StartTimeBegin.ToString())).ToLocalTime().DateTime);
                    q = q.Where(x => x.StartTime >= startOfDay);
                }
                if (so.StartTimeFinish != null)
                {
                    DateTime endOfDay = DateTimeHelper.EndOfDay(((DateTimeOffset)DateTimeOffset.Parse(so.StartTimeFinish.ToString())).ToLocalTime().DateTime);
                    q = q.Where(x => x.StartTime < endOfDay);
                }

                if (so.EndTimeBegin != null)
                {
                    DateTime startOfDay = DateTimeHelper.StartOfDay(((DateTimeOffset)DateTimeOffset.Parse(so.EndTimeBegin.ToString())).ToLocalTime().DateTime);
                    q = q.Where(x => x.EndTime >= startOfDay);
                }
                if (so.EndTimeFinish != null)
                {
                    DateTime endOfDay = DateTimeHelper.EndOfDay(((DateTimeOffset)DateTimeOffset.Parse(so.EndTimeFinish.ToString())).ToLocalTime().DateTime);
                    q = q.Where(x => x.EndTime < endOfDay);
                }
            }

            if(param==null)
            {
                // A missing param becomes a default one so paging still runs. The predicate block
                // above was already skipped in that case.
                param = new SmartTableParam();
            }
            // Include loads Garage so the per-row projection can read it without another query.
            result = await q.Include(x=>x.Garage).ToSmartTableResultAsync(param, x =>
            {
                var item = x.ToItem();
                // Garage values are used only when the stored GarageName is blank, and address and
                // phone are then filled only if they are blank too. When GarageName is set, blank
                // address and phone stay blank.
                if (x.Garage != null && string.IsNullOrWhiteSpace(item.GarageName))
                {
                    item.GarageName = x.Garage.Name;
                    if (string.IsNullOrWhiteSpace(item.GarageAddress))
                    {
                        item.GarageAddress = x.Garage.Address;
                    }
                    if (string.IsNullOrWhiteSpace(item.GaragePhone))
                    {
                        item.GaragePhone = x.Garage.Phone;
                    }
                }
                return item;
            });

            // Enrichment covers only the current page and costs three queries whatever the page
            // size, instead of one query per row.
            if (result.Items.Any())
            {
                var truckIds = result.Items.Select(x => x.TruckId).Distinct().ToList();
                var trucks = await _truckRepository.Query().Where(x => truckIds.Contains(x.Id)).ToListAsync();

                var agencyIds = result.Items.Select(x => x.AgencyId).Distinct().ToList();
                var agencies = await _agencyRepository.Query().Where(x => agencyIds.Contains(x.Id)).ToListAsync();

                var userIds = result.Items.Select(x => x.UserId).Distinct().ToList();
                var users = await _userRepository.Query().Where(x => userIds.Contains(x.Id)).ToListAsync();

                foreach (var item in result.Items)
                {
                    // The lookups run in memory over the loaded lists. A missing agency, truck or
                    // user leaves its fields unset instead of failing.
                    var agency = agencies.FirstOrDefault(x => x.Id == item.AgencyId);
                    if (agency != null)
                    {
                        item.AgencyName = agency.Name;
                    }
                    var truck = trucks.FirstOrDefault(x => x.Id == item.TruckId);
                    if (truck != null)
                    {
                        item.TruckLicensePlate = truck.LicensePlate;
                    }
                    var user = users.FirstOrDefault(x => x.Id == item.UserId);
                    if (user != null)
                    {
                        item.FullName = user.FullName;
                        item.UserName = user.UserName;
                    }
                }
            }

            return result;
        }
    }
}
