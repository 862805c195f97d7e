/*
 * Manages start/end location pairs ("EndPoints") with a distance, using one repository for the
 * pairs and one for the location hierarchy that their StartId and EndId point into. Search filters
 * pairs by level type, distance range and source or destination city/district, always sorts by Id,
 * and then fills in display names through AdditionInfo. AdditionInfo and GetEndPoints both walk
 * each endpoint location up to its parent and grandparent to build the ward, district and city
 * names. CreateOrUpdate sends a model to Create or Update depending on its Id. Delete only flags
 * the row as deleted. AutoGenerate adds missing location pairs in batches of at most 1000 per
 * call.
 */
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Categories;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


namespace Soldevel.BackEnd.Infrastructures.Services.Categories
{
    /// <summary>
    /// Holds no state of its own beyond the two repositories, so every call reads current data from
    /// them.
    /// </summary>
    public class EndPointsService : IEndPointsService
    {
        /// <summary>
        /// Source of the stored pairs; Delete and Update change rows found here in place.
        /// </summary>
        private readonly IRepository<EndPoints> _endPointsRepository;
        /// <summary>
        /// Location rows form a hierarchy through ParentId, and the code here reads Level 2 rows as
        /// districts and Level 3 rows as wards.
        /// </summary>
        private readonly IRepository<Location> _locationRepository;

        public EndPointsService(IRepository<EndPoints> endPointsRepository, IRepository<Location> locationRepository)
        {
            _endPointsRepository = endPointsRepository;
            _locationRepository = locationRepository;
        }

        /// <summary>
        /// Builds the query in steps: each optional predicate adds a Where, location filters are
        /// turned into lists of ward ids first, and the sorted query is then turned into a result
        /// whose items are enriched with names.
        /// </summary>
        public async Task<SmartTableResult<EndPointsItem>> Search(SmartTableParam param)
        {
            var query = _endPointsRepository.Query();

            // With no predicate object, all pairs are returned, subject only to the fixed sort.
            if (param.Search.PredicateObject != null)
            {
                if (param.Search.PredicateObject.LevelType != null)
                {
                    // Both sides are compared as int, so the filter matches on the enum's numeric
                    // value.
                    var levelType = (int)param.Search.PredicateObject.LevelType;
                    query = query.Where(x => (int)x.LevelType == levelType);
                }

                // DistanceFrom and DistanceTo are inclusive and independent, so either one alone
                // gives an open-ended range.
                if (param.Search.PredicateObject.DistanceFrom != null)
                {
                    var distanceFrom = (int)param.Search.PredicateObject.DistanceFrom;
                    query = query.Where(x => x.Distance >= distanceFrom);
                }

                if (param.Search.PredicateObject.DistanceTo != null)
                {
                    var distanceTo = (int)param.Search.PredicateObject.DistanceTo;
                    query = query.Where(x => x.Distance <= distanceTo);
                }

                // SourceDistrictId is read only inside this block, so a district filter has no
                // effect unless SourceCityId is also set.
                if (param.Search.PredicateObject.SourceCityId != null)
                {
                    int sourceCityId = 0, sourceDistrictId = 0;
                    if (param.Search.PredicateObject.SourceCityId != null)
                    {
                        sourceCityId = (int)param.Search.PredicateObject.SourceCityId;
                    }
                    if (param.Search.PredicateObject.SourceDistrictId != null)
                    {
                        sourceDistrictId = (int)param.Search.PredicateObject.SourceDistrictId;
                    }

                    // The district wins over the city when both are positive; ids of 0 or below
                    // add no filter at all, even though the block was entered.
                    if (sourceDistrictId > 0)
                    {
                        var wardIds = _locationRepository.Query()
                            .Where(l => l.Level == 3 && l.ParentId == sourceDistrictId)
                            .Select(l => l.Id)
                            .ToList();

                        // The ward ids are loaded into memory first and then passed to Contains,
                        // so the pair query filters against that fixed id list.
                        query = query.Where(x => wardIds.Contains(x.StartId));
                    }
                    else if (sourceCityId > 0)
                    {
                        // A city filter goes down two levels. For example, city 1 with districts
                        // 10 and 11 gives the wards whose ParentId is 10 or 11, and pairs whose
                        // StartId is one of those wards are kept.
                        var districtIds = _locationRepository.Query()
                            .Where(l => l.Level == 2 && l.ParentId == sourceCityId)
                            .Select(l => l.Id)
                            .ToList();

                        var wardIds = _locationRepository.Query()
                            .Where(l => l.Level == 3 && districtIds.Contains(l.ParentId))
                            .Select(l => l.Id)
                            .ToList();

                        query = query.Where(x => wardIds.Contains(x.StartId));
                    }
                }

                // Same rules as the source filter, but applied to EndId: a destination district
                // counts only when DestCityId is given, and it takes precedence over the city.
                if (param.Search.PredicateObject.DestCityId != null)
                {

                    int destCityId = 0, destDistrictId = 0;
                    if (param.Search.PredicateObject.DestCityId != null)
                    {
                        destCityId = (int)param.Search.PredicateObject.DestCityId;
                    }
                    if (param.Search.PredicateObject.DestDistrictId != null)
                    {
                        destDistrictId = (int)param.Search.PredicateObject.DestDistrictId;
                    }

                    if (destDistrictId > 0)
                    {
                        var wardIds = _locationRepository.Query()
                            .Where(l => l.Level == 3 && l.ParentId == destDistrictId)
                            .Select(l => l.Id)
                            .ToList();
                        query = query.Where(x => wardIds.Contains(x.EndId));
                    }
                    else if (destCityId > 0)
                    {
                        var districtIds = _locationRepository.Query()
                            .Where(l => l.Level == 2 && l.ParentId == destCityId)
                            .Select(l => l.Id)
                            .ToList();

                        var wardIds = _locationRepository.Query()
                            .Where(l => l.Level == 3 && districtIds.Contains(l.ParentId))
                            .Select(l => l.Id)
                            .ToList();

                        query = query.Where(x => wardIds.Contains(x.EndId));
                    }
                }
            }

            // Any sort the caller sent is replaced, so results are always in ascending Id order.
            param.Sort = new Sort { Predicate = "Id", Reverse = false };
            var gridData = await query.ToSmartTableResultAsync(param, x => x.ToItem());
            // Enrichment runs on the items already returned, so the name lookups cover only those
            // rows and not the whole filtered set.
            gridData.Items = await AdditionInfo(gridData.Items);
            return gridData;

        }

        /// <summary>
        /// Fills the Start/End name fields with at most three location queries for the whole batch
        /// (wards, their parents, then grandparents), rather than separate queries for each item.
        /// Null or empty input is returned unchanged.
        /// </summary>
        private async Task<IEnumerable<EndPointsItem>> AdditionInfo(IEnumerable<EndPointsItem> items)
        {
            if (items != null && items.Any())
            {
                var startIds = items.Select(w => w.StartId).ToList();
                var endIds = items.Select(w => w.EndId).ToList();
                var wardIds = new List<int>();
                wardIds.AddRange(startIds);
                wardIds.AddRange(endIds);
                // Start and end ids are merged and made distinct, so a location used by several
                // pairs is loaded once.
                wardIds = wardIds.Distinct().ToList();
                if (wardIds.Any())
                {
                    var wards = _locationRepository.Query().Where(l => wardIds.Contains(l.Id)).ToList();

                    var parentIds = wards.Select(w => w.ParentId).Distinct().ToList();
                    var districts = _locationRepository.Query().Where(l => parentIds.Contains(l.Id)).ToList();

                    // Only parents at Level 2 have their own parent loaded as a city; a parent at
                    // another level gets no grandparent lookup.
                    var grandParentIds = districts.Where(p => p.Level == 2).Select(p => p.ParentId).Distinct().ToList();
                    var cities = grandParentIds.Any() ? _locationRepository.Query().Where(l => grandParentIds.Contains(l.Id)).ToList() : new List<Location>();

                    foreach (var item in items)
                    {
                        var startWard = wards.FirstOrDefault(w => w.Id == item.StartId);
                        if (startWard != null && startWard.Id > 0)
                        {
                            // Names are formatted as Prefix, a space, then Name; a location id
                            // with no matching row leaves the item's fields unset.
                            item.Start = startWard.Prefix + ' ' + startWard.Name;
                            var startParent = districts.FirstOrDefault(d => d.Id == startWard.ParentId);
                            if (startParent != null && startParent.Id > 0)
                            {
                                // When the endpoint location itself has LevelType City, its parent
                                // is written as the city and no district is set; otherwise the
                                // parent is the district and the grandparent, if it was loaded, is
                                // the city.
                                if (startWard.LevelType == LocationLevelType.City)
                                {
                                    item.StartCity = startParent.Prefix + ' ' + startParent.Name;
                                }
                                else
                                {
                                    item.StartDistrict = startParent.Prefix + ' ' + startParent.Name;
                                    var startGrandParent = cities.FirstOrDefault(d => d.Id == startParent.ParentId);
                                    if (startGrandParent != null && startGrandParent.Id > 0)
                                    {
                                        item.StartCity = startGrandParent.Prefix + ' ' + startGrandParent.Name;
                                    }
                                }
                            }
                        }

                        // Mirrors the start side for the end location, using the same preloaded
                        // lists.
                        var endWard = wards.FirstOrDefault(w => w.Id == item.EndId);
                        if (endWard != null && endWard.Id > 0)
                        {
                            item.End = endWard.Prefix + ' ' + endWard.Name;
                            var endParent = districts.FirstOrDefault(d => d.Id == endWard.ParentId);
                            if (endParent != null && endParent.Id > 0)
                            {
                                if (endWard.LevelType == LocationLevelType.City)
                                {
                                    item.EndCity = endParent.Prefix + ' ' + endParent.Name;
                                }
                                else
                                {
                                    item.EndDistrict = endParent.Prefix + ' ' + endParent.Name;
                                    var endGrandParent = cities.FirstOrDefault(d => d.Id == endParent.ParentId);
                                    if (endGrandParent != null && endGrandParent.Id > 0)
                                    {
                                        item.EndCity = endGrandParent.Prefix + ' ' + endGrandParent.Name;
                                    }
                                }
                            }
                        }
                    }

                }
            }
            // The same item objects are returned, with their name fields set in place.
            return items;
        }

        /// <summary>
        /// An Id above 0 means update and anything else means insert. The update audit fields are
        /// stamped on the entity before either path.
        /// </summary>
        public async Task<EndpointsResult> CreateOrUpdate(EndPointsModel model)
        {
            var endPoints = model.ToEntity();
            endPoints = endPoints.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);
            if (endPoints.Id > 0)
            {
                return await Update(endPoints);
            }
            else
            {
                return await Create(endPoints);
            }
        }
        /// <summary>
        /// Inserts the entity and reports the Id that is on it after the insert. Any exception is
        /// caught and returned as an Error result, never thrown.
        /// </summary>
        private async Task<EndpointsResult> Create(EndPoints endPoints)
        {
            EndpointsResult result = new EndpointsResult();
            try
            {
                await _endPointsRepository.InsertAsync(endPoints);
                result.Id = endPoints.Id;
            }
            catch (Exception ex)
            {
                // The message holds the full exception text, including the stack trace, and Id is
                // reset to 0 so callers do not use a partial value.
                result.Result = Result.Error;
                result.Message = ex.ToString();
                result.Id = 0;
            }
            return result;
        }
        /// <summary>
        /// Loads the stored row and copies selected fields onto it, so the tracked row is what gets
        /// saved and not the detached entity built from the model.
        /// </summary>
        private async Task<EndpointsResult> Update(EndPoints endPoints)
        {
            EndpointsResult result = new EndpointsResult
            {
                Result = Result.Success
            };
            var endPointsForUpdate = await _endPointsRepository.Query().FirstOrDefaultAsync(c => c.Id == endPoints.Id);
            // A missing row returns NotFound with a fixed message before any field is touched.
            if (endPointsForUpdate == null || endPoints.Id <= 0)
            {
                result.Result = Result.NotFound;
                result.Message = "Không tìm thấy điểm đầu cuối yêu cầu!";
                return result;
            }
            try
            {
                // Only the start, end, distance and update audit fields are copied onto the stored
                // row; other fields of the model, such as LevelType, are not changed by an update.
                // The model has no DistanceText, so a new distance clears the stored text, which
                // described the old one.
                endPointsForUpdate.StartId = endPoints.StartId;
                endPointsForUpdate.EndId = endPoints.EndId;
                // Comparing before assigning is what makes the text clear only when the distance
                // actually changes; with the assignment first, the values would always be equal.
                if (endPointsForUpdate.Distance != endPoints.Distance)
                    endPointsForUpdate.DistanceText = null;
                endPointsForUpdate.Distance = endPoints.Distance;
                endPointsForUpdate.UpdatedBy = endPoints.UpdatedBy;
                endPointsForUpdate.UpdatedByUserName = endPoints.UpdatedByUserName;
                endPointsForUpdate.UpdatedTime = endPoints.UpdatedTime;
                await _endPointsRepository.UpdateAsync(endPointsForUpdate);
                result.Id = endPointsForUpdate.Id;
            }
            catch (Exception ex)
            {
                // Unlike the not-found case, the result carries no Id on failure.
                result.Result = Result.Error;
                result.Message = ex.ToString();
            }
            return result;
        }

        /// <summary>
        /// Returns a new, empty model when the id is 0 or below, or when no row matches, so callers
        /// must check the returned Id to tell a miss from a hit.
        /// </summary>
        public async Task<EndPointsModel> GetById(int id)
        {
            var result = new EndPointsModel();
            if (id <= 0)
            {
                return result;
            }
            var clientPortalUser = await _endPointsRepository.Query().FirstOrDefaultAsync(c => c.Id == id);
            if (clientPortalUser == null || clientPortalUser.Id <= 0)
            {
                return result;
            }
            else
            {
                result = clientPortalUser.ToModel();
                return result;
            }
        }

        /// <summary>
        /// Soft delete: the row is kept with IsDeleted set and the update audit fields set to the
        /// current user. A missing id gives NotFound.
        /// </summary>
        public async Task<BaseResult> Delete(int id, CurrentUser currentUser)
        {
            var result = new BaseResult
            {
                Result = Result.Success
            };
            var endpoints = await _endPointsRepository.Query().FirstOrDefaultAsync(c => c.Id == id);
            if (endpoints == null)
            {
                result.Result = Result.NotFound;
                result.Message = "Không tìm thấy bản ghi yêu cầu";
                return result;
            }
            else
            {
                try
                {
                    endpoints.IsDeleted = true;
                    endpoints = endpoints.UpdateCommonInt(currentUser.UserId, currentUser.UserName);
                    await _endPointsRepository.UpdateAsync(endpoints);
                }
                catch (Exception ex)
                {
                    result.Result = Result.Error;
                    // Only the exception message is returned here, while Create and Update return
                    // the full exception text.
                    result.Message = ex.Message;
                }
            }
            return result;
        }

        /// <summary>
        /// Creates a pair for each unordered pair of eligible locations that share a LevelType and
        /// are not yet stored, up to maxPairs per call. Each inserted pair then counts as existing
        /// on the next call, so repeated calls work through the rest.
        /// </summary>
        public async Task<BaseResult> AutoGenerate(CurrentUser currentUser)
        {
            var result = new BaseResult();
            // The cap applies to new pairs per call; with n locations in one group there are
            // n*(n-1)/2 possible pairs, for example 4950 for 100 locations.
            int maxPairs = 1000;

            // 1) Load only level 3, type 1/2
            var locations = _locationRepository.Query()
                .Where(w => w.Level == 3 && ((int)w.Type == 1 || (int)w.Type == 2))
                .ToList();

            // One timestamp is shared by every entity in the batch, for both the created and
            // updated times.
            DateTimeOffset now = DateTimeOffset.Now;
            string createDistanCeText = "";
            int distanceRunCount = 0;

            if (locations.Any())
            {
                // 2) Build unique pair list (avoid A-B and B-A, skip X-X)
                var allPairs = new List<(int StartId, int EndId)>();

                // 3) Load existing pairs (both directions) deterministically
                var existingPairs = _endPointsRepository.Query()
                    .Select(ep => new { ep.StartId, ep.EndId })
                    .ToList()
                    .Select(ep => ep.StartId < ep.EndId
                        ? (ep.StartId, ep.EndId)
                        : (ep.EndId, ep.StartId))
                    .ToHashSet();

                // 4) Pre-group to avoid repeated linear scans
                // Key: LevelType; Value: list of locations
                var groups = locations.GroupBy(w => w.LevelType);
                // Pairs are built only within one LevelType group, so locations of different level
                // types are never paired.
                foreach (var group in groups)
                {
                    var locs = group.ToList();

                    foreach (var w1 in locs)
                    {
                        foreach (var w2 in locs)
                        {
                            // Both orders (w1,w2) and (w2,w1) are visited; normalising to (smaller
                            // id, larger id) collapses them into one key.
                            if (w1.Id != w2.Id)
                            {
                                var pair = w1.Id < w2.Id ? (w1.Id, w2.Id) : (w2.Id, w1.Id);
                                // HashSet.Add returns false for a pair already stored or already
                                // produced in this call. For example, ids 5, 9 and 12 with a
                                // stored (9,5) give only (5,12) and (9,12).
                                if (existingPairs.Add(pair))
                                {
                                    allPairs.Add((pair.Item1, pair.Item2));
                                }
                            }
                        }
                    }
                }

                // 5) Take top N pairs per run
                var pairsToProcess = allPairs.Take(maxPairs).ToList();

                // 6) Prepare new EndPoints entities
                var newEndpointsList = new List<EndPoints>();
                // The first maxPairs pairs are taken in the order the groups and locations were
                // enumerated, which decides which pairs a capped call creates.
                foreach (var pair in pairsToProcess)
                {
                    // The new pair takes its LevelType from the start location, falling back to
                    // Ward only if that location is not found in the loaded list.
                    var loc = locations.FirstOrDefault(w => w.Id == pair.StartId);
                    var endpoint = new EndPoints
                    {
                        StartId = pair.StartId,
                        EndId = pair.EndId,
                        Distance = 0,
                        DistanceText = "",
                        LevelType = loc?.LevelType ?? LocationLevelType.Ward,
                        CreatedBy = currentUser.UserId,
                        CreatedByUserName = currentUser.UserName,
                        UpdatedBy = currentUser.UserId,
                        UpdatedByUserName = currentUser.UserName,
                        CreatedTime = now,
                        UpdatedTime = now
                    };
                    newEndpointsList.Add(endpoint);
                }

                // 7) Insert serially and count
                try
                {
                    // Inserts one at a time and stops at the first exception; the count then holds
                    // only the inserts that finished before the failure.
                    foreach (var ep in newEndpointsList)
                    {
                        await _endPointsRepository.InsertAsync(ep);
                        distanceRunCount++;
                    }
                }
                catch (Exception ex)
                {
                    result.Result = Result.Error;
                    createDistanCeText = ex.ToString();
                }
            }

            // Both messages report the number of pairs created; the error form adds the full
            // exception text. With no eligible locations, the count is 0.
            if (result.Result == Result.Error)
            {
                result.Message = $"Đã tạo được {distanceRunCount} EndPoints nhưng gặp lỗi: {createDistanCeText}";
            }
            else
            {
                result.Message = $"Đã tạo được {distanceRunCount} EndPoints trong lần chạy này. Nếu còn cặp chưa tạo, hãy chạy lại để tiếp tục.";
            }

            return result;
        }

        /// <summary>
        /// Get endPoints with ward, district and city names
        /// </summary>
        public async Task<EndPointsItem> GetEndPoints(int id)
        {
            // An id of 0 or below, or one with no matching row, gives a new, empty item, the same
            // convention GetById uses.
            var result = new EndPointsItem();
            if (id <= 0)
            {
                return result;
            }
            var endPoints = await _endPointsRepository.Query().FirstOrDefaultAsync(c => c.Id == id);
            if (endPoints == null || endPoints.Id <= 0)
            {
                return result;
            }
            else
            {
                result = endPoints.ToItem();
                // Each level is a separate query, so one call can run up to six location lookups.
                var startWard = await _locationRepository.Query().FirstOrDefaultAsync(w => w.Id == endPoints.StartId);
                if (startWard != null && startWard.Id > 0)
                {
                    result.Start = startWard.Prefix + ' ' + startWard.Name;
                    // Unlike AdditionInfo, the parent is always written as the district and the
                    // grandparent as the city, whatever the endpoint's LevelType.
                    var startDistrict = await _locationRepository.Query().FirstOrDefaultAsync(d => d.Id == startWard.ParentId);
                    if (startDistrict != null && startDistrict.Id > 0)
                    {
                        result.StartDistrict = startDistrict.Prefix + ' ' + startDistrict.Name;
                        var startCity = await _locationRepository.Query().FirstOrDefaultAsync(d => d.Id == startDistrict.ParentId);
                        if (startCity != null && startCity.Id > 0)
                        {
                            result.StartCity = startCity.Prefix + ' ' + startCity.Name;
                        }
                    }
                }
                // The end side follows the same three-step walk from EndId, each step running only
                // if the one before found a row.
                var endWard = await _locationRepository.Query().FirstOrDefaultAsync(w => w.Id == endPoints.EndId);
                if (endWard != null && endWard.Id > 0)
                {
                    result.End = endWard.Prefix + ' ' + endWard.Name;
                    var endDistrict = await _locationRepository.Query().FirstOrDefaultAsync(d => d.Id == endWard.ParentId);
                    if (endDistrict != null && endDistrict.Id > 0)
                    {
                        result.EndDistrict = endDistrict.Prefix + ' ' + endDistrict.Name;
                        var endCity = await _locationRepository.Query().FirstOrDefaultAsync(d => d.Id == endDistrict.ParentId);
                        if (endCity != null && endCity.Id > 0)
                        {
                            result.EndCity = endCity.Prefix + ' ' + endCity.Name;
                        }
                    }
                }
            }
            return result;
        }
    }
}
