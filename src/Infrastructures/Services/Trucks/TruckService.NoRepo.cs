/*
 * Builds two paged truck maintenance listings. The attribute page adds optional keyword and
 * creation-date filters to the database query, then pages it there. The maintenance page loads six
 * sources at once: trucks, first-stage maintenance records, truck types, active users, agencies
 * and the caller's agency level. It joins them into one row per truck in memory. It then filters
 * the rows by quick-search keyword, by the overdue scope and by agency level, and pages the final
 * list.
 */
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Soldevel.BackEnd.Infrastructures.Services.Categories;
using Soldevel.BackEnd.Infrastructures.Services.Commons;
using Soldevel.BackEnd.Infrastructures.Services.Users;
using Soldevel.BackEnd.Infrastructures.Services.Users.Interfaces;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks;

public partial class TruckService : ITruckService
{
    public async Task<SmartTableResult<TruckMaintAttributeItem>> GetPageMaintAttributeAsync(SmartTableParam param)
    {
        var result = new SmartTableResult<TruckMaintAttributeItem>();
        var queryable = _truckMaintAttributeRepository.Query();

        // The predicate object is read through dynamic, so Keyword, CreateDateStart and
        // CreateDateEnd are looked up at run time. A keyword that is only whitespace adds no
        // filter.
        if (param?.Search?.PredicateObject is { } o)
        {
            dynamic d = o;
            if (d.Keyword != null)
            {
                string keyword = d.Keyword;
                keyword = keyword.Trim();
                if (!string.IsNullOrWhiteSpace(keyword))
                {
                    queryable = queryable.Where(x => x.Name.Contains(keyword));
                }
            }

            if (d.CreateDateStart != null)
            {
                // Each bound is turned into text and then parsed. The start bound is inclusive
                // from the start of its day. The end bound uses a strict less-than against the
                // value EndOfDay returns.
                DateTime date = DateTime.Parse(d.CreateDateStart.ToString());
                var startOfDay = DateTimeHelper.StartOfDay(date);
                queryable = queryable.Where(x => x.CreatedTime >= startOfDay);
            }

            if (d.CreateDateEnd != null)
            {
                DateTime date = DateTime.Parse(d.CreateDateEnd.ToString());
                var endOfDay = DateTimeHelper.EndOfDay(date);
                queryable = queryable.Where(x => x.CreatedTime < endOfDay);
            }
        }

        // A null param skips all filters through the null-conditional access above. It is replaced
        // here so the paging extension gets an object.
        if (param == null)
        {
            param = new SmartTableParam();
        }

        return await queryable.ToSmartTableResultAsync(param, x => x.ToItem());
    }

    public async Task<SmartTableResult<TruckMaintenanceItem>> GetPageMaintenanceAsync(SmartTableParam param, MaintenanceAgencyScope scope)
    {
        const int agencyCategoryId = (int)CategoryCustom.Agency;
        var result = new SmartTableResult<TruckMaintenanceItem>();

        var truckQueryable = _truckRepository.Query();

        // GetData is synchronous, so it runs on the thread pool alongside the other loads. Its
        // level is read only after the keyword and scope filters.
        var levelQuery = Task.Run(() => _smartTableService.GetQuery(param, [AGENCY_LEVEL]).GetData());
        var trucksTask = truckQueryable.ToListAsync();
        var maint1Task = _truckMaint1Repository.GetAll();
        var typesTask = _serviceGetter.GetCategoryService().GetCategoriesByTypeAsync(CategoryCustom.TruckType);
        var usersTask = _serviceGetter.GetUserService().GetAllActiveUserByParentIdAsync(_session.SuperAdminId);
        var agenciesTask = _agencyRepository.GetAllByCategoryIdAsync(agencyCategoryId);

        await Task.WhenAll(maint1Task, typesTask, usersTask, trucksTask, agenciesTask, levelQuery);

        var trucks = await trucksTask;
        var agencies = await agenciesTask;

        var maint1s = await maint1Task;
        var types = await typesTask;
        var users = await usersTask;

        // The keyword is trimmed and upper-cased, then matched with ordinal comparison. The search
        // "ab12" becomes "AB12" and matches only fields that contain that uppercase text.
        string keyword = param?.Filter?.QuickSearchValue;
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            keyword = keyword.Trim().ToUpper();
        }

        var items = new List<TruckMaintenanceItem>();
        for (int i = 0; i < trucks.Count; i++)
        {
            var truck = trucks[i];

            // Each lookup is a linear search by id. A truck with no first-stage record gets
            // AgencyId 0, StateId 0 and default times.
            var maint1 = maint1s.FirstOrDefault(x => x.TruckId == truck.TruckId);
            var user = users.FirstOrDefault(x => x.Id == truck.UserId);

            string driverNumber = user?.UserNumber;
            string driverName = user?.Name;
            // Driver columns are kept only when the linked user has the Driver role. When no user
            // matches, they are already null.
            if (user != null && user.RoleType != RoleType.Driver)
            {
                driverNumber = null;
                driverName = null;
            }

            string truckType = types.FirstOrDefault(x => x.Id == truck.CategoryId)?.Name;
            string agencyName = agencies.FirstOrDefault(x => x.Id == maint1?.AgencyId)?.Name;

            var item = new TruckMaintenanceItem()
            {
                Id = truck.Id,
                TruckNumber = truck.TruckNumber,
                LicensePlate = truck.LicensePlate,
                TruckType = truckType,
                DriverNumber = driverNumber,
                DriverName = driverName,
                Mileage = truck.Mileage,
                MileageTop = truck.MileageTop,
                AgencyId = maint1?.AgencyId ?? 0,
                AgencyName = agencyName,
                StateId = maint1?.StateId ?? 0,
                State = maint1?.State,
                Remark = maint1?.Remark,
                Remark1 = maint1?.Remark1,
                Remark2 = maint1?.Remark2,
                CreatedTime = maint1?.CreatedTime ?? default,
                UpdatedTime = maint1?.UpdatedTime ?? default
            };

            item.Calculate();

            items.Add(item);
        }

        if (!string.IsNullOrWhiteSpace(keyword))
        {
            items = items.Where(x =>
                    x.TruckNumber?.Contains(keyword, StringComparison.Ordinal) == true
                    || x.LicensePlate?.Contains(keyword, StringComparison.Ordinal) == true
                    || x.TruckType?.Contains(keyword, StringComparison.Ordinal) == true
                    || x.DriverNumber?.Contains(keyword, StringComparison.Ordinal) == true
                    || x.DriverName?.Contains(keyword, StringComparison.Ordinal) == true
            ).ToList();
        }

        if (scope == MaintenanceAgencyScope.OnlyOverYearMaintenance)
        {
            // One year back, moved back one more day, so a record last touched exactly a year and a
            // day ago or earlier counts as overdue.
            var outOfYearThreshold = DateTime.Now.AddYears(-1).AddDays(-1);
            // Rows with Remark1 set to true are never overdue. A row with no agency counts by its
            // creation time. Any row counts when its UpdatedTime is at or before the threshold.
            // That includes rows whose UpdatedTime is the default value, such as trucks without a
            // record.
            items = items.Where(x => x.Remark1 != true
                                     && ((x.AgencyId == 0 && x.CreatedTime <= outOfYearThreshold)
                                         || x.UpdatedTime <= outOfYearThreshold)).ToList();
        }

        int level = await levelQuery;
        // A level of 1 or below leaves every row visible. Level 2 keeps agencies in regions whose
        // AgentId is the session's RelatedId. Any higher level keeps only the agency equal to
        // RelatedId.
        if (level > 1)
        {
            if (level == 2)
            {
                // This query stays deferred. agencyIds is lazy too, so both are evaluated while
                // the items filter runs.
                var responsibleRegions = _regionRepository.Query()
                                                          .Where(x => x.AgentId == _session.RelatedId)
                                                          .Select(x => x.Id);
                var agencyIds = agencies.Where(y => responsibleRegions.Contains(y.RegionId)).Select(z => z.Id);
                items = items.Where(x => agencyIds.Contains(x.AgencyId)).ToList();
            }
            else
            {
                items = items.Where(x => x.AgencyId == _session.RelatedId).ToList();
            }
        }

        // Paging runs over the in-memory list, after all filters have been applied.
        return items.ToPagedResultByTableParams(param);
    }

}
