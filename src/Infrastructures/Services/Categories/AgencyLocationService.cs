/*
 * Manages which wards belong to an agency. It can read an agency's coverage, assign or unassign
 * batches of wards, and list unassigned wards under their cities for a picker. Ownership is stored
 * only in Location.AgencyId, with 0 meaning unassigned. Assign and remove run the same checks in
 * the same order: the agency exists, the id list is non-empty and every id resolves to a row, then
 * the ownership state. Only after all checks pass are the audit fields stamped and the whole batch
 * saved in one UpdateAsync call. The tree is loaded in two steps: parentId 0 for cities, then a
 * city id for its wards.
 */
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Categories
{
    public class AgencyLocationService : IAgencyLocationService
    {
        private readonly IRepository<Agency> _agencyRepository;
        private readonly IRepository<Location> _locationRepository;

        public AgencyLocationService(
            IRepository<Agency> agencyRepository,
            IRepository<Location> locationRepository)
        {
            _agencyRepository = agencyRepository;
            _locationRepository = locationRepository;
        }

        /// <summary>
        /// Returns a model with default values in three cases: a non-positive id, an agency that is
        /// not found, or an agency with no wards. Otherwise it returns the agency's wards plus
        /// their parent rows, flattened into one ordered list.
        /// </summary>
        public async Task<AgencyCoverageModel> GetAgencyCoverage(int agencyId)
        {
            var result = new AgencyCoverageModel();

            // Non-positive ids return at once, without querying the database.
            if (agencyId <= 0)
            {
                return result;
            }

            Agency? agency = await _agencyRepository.Query()
                .FirstOrDefaultAsync(c => c.Id == agencyId);

            if (agency == null || agency.Id <= 0)
            {
                return result;
            }

            // AgencyId is set before the ward check, so an existing agency with no wards still
            // returns its id, with Locations left at the model's default.
            result.AgencyId = agency.Id;

            // Query wards (Level=3, LevelType=Ward) trực tiếp — service tự filter, không phụ thuộc include caller/repository
            var wards = await _locationRepository.Query()
                .Where(l => l.AgencyId == agencyId && l.Level == 3)
                .Where(l => l.LevelType == LocationLevelType.Ward)
                .ToListAsync();

            if (!wards.Any())
            {
                return result;
            }

            // Build tree manually: get cities for these wards
            var cityIds = wards.Select(w => w.ParentId).Distinct().ToList();
            // Parents are looked up only by the ids held in the wards' ParentId, with no level
            // filter, so each distinct parent is loaded once however many wards point to it.
            var cities = await _locationRepository.Query()
                .Where(l => cityIds.Contains(l.Id))
                .ToListAsync();

            // Build full list of locations (cities + wards)
            var allLocationsForAgency = new List<Location>();
            allLocationsForAgency.AddRange(cities);
            allLocationsForAgency.AddRange(wards);

            // Lower Level values sort first, so parents come before their wards; within a level,
            // DisplayOrder and then Name decide. For example, a Level 1 parent precedes Level 3
            // wards with DisplayOrder 1 and 2.
            result.Locations = allLocationsForAgency
                .OrderBy(l => l.Level)
                .ThenBy(l => l.DisplayOrder)
                .ThenBy(l => l.Name)
                .Select(l => l.ToItem())
                .ToList();

            return result;
        }

        /// <summary>
        /// Assigns every id in the batch to the agency, or none of them: any failed check returns
        /// before a row is changed.
        /// </summary>
        public async Task<BaseResult> AddLocationToAgency(AddLocationsToAgencyModel model)
        {
            var result = new BaseResult { Result = Result.Success };

            // Check if agency exists
            var agency = await _agencyRepository.Query()
                .FirstOrDefaultAsync(a => a.Id == model.AgencyId);

            if (agency == null)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy đại lý";
                return result;
            }

            if (!model.LocationIds.Any())
            {
                result.Result = Result.Fail;
                result.Message = "Danh sách location không được rỗng";
                return result;
            }

            try
            {
                // Get all locations
                var locations = await _locationRepository.Query()
                    .Where(l => model.LocationIds.Contains(l.Id))
                    .ToListAsync();

                // Every requested id must match a row. Duplicate ids also trip this check: [5, 5]
                // loads one row, and 1 != 2 reports missing locations.
                if (locations.Count != model.LocationIds.Count)
                {
                    result.Result = Result.Fail;
                    result.Message = "Một số location không tồn tại";
                    return result;
                }

                // Validate: Only Level 3 (Ward/Xã/Phường) can be assigned
                var invalidLocations = locations.Where(l => l.Level != 3).ToList();
                // Only Level 3 rows can be assigned. The message counts and names every rejected
                // row so the caller can correct the whole batch at once.
                if (invalidLocations.Any())
                {
                    result.Result = Result.Fail;
                    result.Message = $"Chỉ được phép gán phường/xã (Level 3). Phát hiện {invalidLocations.Count} location không hợp lệ: {string.Join(", ", invalidLocations.Select(l => l.Name))}";
                    return result;
                }

                // Check if any location is already assigned to another agency
                var alreadyAssigned = locations.Where(l => l.AgencyId > 0 && l.AgencyId != model.AgencyId).ToList();
                // An AgencyId above 0 counts as owned. Rows with 0 are free to take, and so are
                // rows with a negative value, since this check passes them.
                if (alreadyAssigned.Any())
                {
                    result.Result = Result.Fail;
                    result.Message = $"Một số location đã thuộc agency khác: " +
                        $"{string.Join(", ", alreadyAssigned.Select(l => $"{l.Name} (Agency {l.AgencyId})"))}";
                    return result;
                }

                // Check if already in same agency
                var alreadyInSameAgency = locations.Where(l => l.AgencyId == model.AgencyId).ToList();
                // Ids already owned by this agency also fail the whole batch, so sending the same
                // request twice returns Fail the second time.
                if (alreadyInSameAgency.Any())
                {
                    result.Result = Result.Fail;
                    result.Message = $"Một số location đã thuộc agency này: " +
                        $"{string.Join(", ", alreadyInSameAgency.Select(l => l.Name))}";
                    return result;
                }

                // Update AgencyId for all locations
                var now = DateTimeOffset.Now;
                foreach (var location in locations)
                {
                    location.AgencyId = model.AgencyId;
                    location.UpdatedBy = model.UpdatedBy;
                    location.UpdatedByUserName = model.UpdatedByUserName;
                    location.UpdatedTime = now;
                }

                // All rows are saved in a single call. If it throws, the catch turns the exception
                // message into an Error result instead of rethrowing.
                await _locationRepository.UpdateAsync(locations);

                result.Message = $"Đã thêm {locations.Count} location vào đại lý thành công";
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Uses the same model and the same first checks as AddLocationToAgency, but clears
        /// ownership instead of setting it.
        /// </summary>
        public async Task<BaseResult> RemoveLocationFromAgency(AddLocationsToAgencyModel model)
        {
            var result = new BaseResult { Result = Result.Success };

            // Check if agency exists
            var agency = await _agencyRepository.Query()
                .FirstOrDefaultAsync(a => a.Id == model.AgencyId);

            if (agency == null)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy đại lý";
                return result;
            }

            if (!model.LocationIds.Any())
            {
                result.Result = Result.Fail;
                result.Message = "Danh sách location không được rỗng";
                return result;
            }

            try
            {
                // Get all locations
                var locations = await _locationRepository.Query()
                    .Where(l => model.LocationIds.Contains(l.Id))
                    .ToListAsync();

                if (locations.Count != model.LocationIds.Count)
                {
                    result.Result = Result.Fail;
                    result.Message = "Một số location không tồn tại";
                    return result;
                }

                // Check if any location is not in this agency
                var notInAgency = locations.Where(l => l.AgencyId != model.AgencyId).ToList();
                if (notInAgency.Any())
                {
                    result.Result = Result.Fail;
                    result.Message = $"Một số location không thuộc agency này: " +
                        $"{string.Join(", ", notInAgency.Select(l => $"{l.Name} (AgencyId: {l.AgencyId})"))}";
                    return result;
                }

                // Update AgencyId to 0 (không thuộc agency nào)
                var now = DateTimeOffset.Now;
                foreach (var location in locations)
                {
                    // Resetting to 0 makes the ward match the AgencyId == 0 filters in
                    // GetAvailableLocationsTree, so it shows up as available again.
                    location.AgencyId = 0;
                    location.UpdatedBy = model.UpdatedBy;
                    location.UpdatedByUserName = model.UpdatedByUserName;
                    location.UpdatedTime = now;
                }

                await _locationRepository.UpdateAsync(locations);

                result.Message = $"Đã xóa {locations.Count} location khỏi đại lý thành công";
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Builds one level of the picker per call: parentId 0 returns cities, and any other value
        /// returns the free wards directly under that parent.
        /// </summary>
        public async Task<List<LocationTreeItem>> GetAvailableLocationsTree(int agencyId, int parentId = 0)
        {
            var result = new List<LocationTreeItem>();

            try
            {
                if (parentId == 0)
                {
                    // Return Cities (Level 1) that still have wards without agency
                    var cities = await _locationRepository.Query()
                        .Where(l => l.Level == 1)
                        .Where(l => l.Type == LocationType.City || l.Type == LocationType.Metropolis)
                        .ToListAsync();

                    // Runs one count query per city. The count needs the ward to have Level 3,
                    // Ward level type, AgencyId 0 and a City or Metropolis Type, the same filter
                    // the ward branch uses.
                    foreach (var city in cities)
                    {
                        // Count available wards in this city (Xã / Phường)
                        var availableWardsCount = await _locationRepository.Query()
                            .Where(l => l.ParentId == city.Id && l.Level == 3)
                            .Where(l => l.LevelType == LocationLevelType.Ward)
                            .Where(l => l.AgencyId == 0)
                            .Where(l => l.Type == LocationType.City || l.Type == LocationType.Metropolis)
                            .CountAsync();

                        // Cities with no free wards are left out, so every city shown can be
                        // expanded into at least one ward.
                        if (availableWardsCount > 0)
                        {
                            // Children stays empty, and the client loads a city's wards with a
                            // second call using the city's Id as parentId. For FullName, Prefix
                            // "P" and Name "X" give "P X", and an empty or null Prefix gives just
                            // "X" after Trim.
                            result.Add(new LocationTreeItem
                            {
                                Id = city.Id,
                                Name = city.Name,
                                FullName = (city.Prefix + " " + city.Name).Trim(),
                                Level = city.Level,
                                ParentId = city.ParentId,
                                Type = city.Type.ToString(),
                                Prefix = city.Prefix,
                                DisplayOrder = city.DisplayOrder,
                                Children = [], // Add empty list here
                                AvailableChildrenCount = availableWardsCount
                            });
                        }
                    }
                }
                else
                {
                    // Return Wards (Level 3) of the selected city that are not yet assigned to an agency
                    var locations = await _locationRepository.Query()
                        .Where(l => l.ParentId == parentId && l.Level == 3)
                        .Where(l => l.LevelType == LocationLevelType.Ward)
                        .Where(l => l.AgencyId == 0) // Only locations without agency
                        .Where(l => l.Type == LocationType.City || l.Type == LocationType.Metropolis)
                        .OrderBy(l => l.DisplayOrder)
                        .ThenBy(l => l.Name)
                        .ToListAsync();

                    // The ward rows keep the database order (DisplayOrder, then Name) and get
                    // AvailableChildrenCount 0, since the tree stops at wards.
                    foreach (var loc in locations)
                    {
                        result.Add(new LocationTreeItem
                        {
                            Id = loc.Id,
                            Name = loc.Name,
                            FullName = (loc.Prefix + " " + loc.Name).Trim(),
                            Level = loc.Level,
                            ParentId = loc.ParentId,
                            Type = loc.Type.ToString(),
                            Prefix = loc.Prefix,
                            DisplayOrder = loc.DisplayOrder,
                            Children = [], // Add empty list here
                            AvailableChildrenCount = 0 // Level 3 has no children
                        });
                    }
                }
            }
            catch (Exception)
            {
                // Return empty result if any exception occurs
            }

            // The catch above swallows every exception, so a failure mid-loop returns the cities
            // added up to that point, or an empty list if nothing was added yet.
            return result;
        }
    }
}
