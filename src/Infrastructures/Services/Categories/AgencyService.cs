/*
 * Provides searching, lookup, editing, soft deletion and tree views over agency records. Rows are
 * enriched with location names from the location repository and a manager display name from the
 * user repository. Agencies form a hierarchy through ParentId, where 0 marks a root; GetTree
 * flattens it into an indented list, and GetAgencyWithDescendantIdsAsync walks it breadth first.
 * Descendant id lists are cached for ten minutes under keys prefixed "agency:descendants:", and
 * create, update and delete clear that prefix so later lookups rebuild them. CreateOrUpdate uses
 * the descendant list to reject a parent choice that would make an agency its own ancestor.
 */
using Soldevel.BackEnd.Infrastructures.Caching;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Categories;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Categories
{
    public class AgencyService : IAgencyService
    {
        /// <summary>
        /// Repository for the agencies themselves; every agency query and write in the service
        /// starts from its Query, InsertAsync or UpdateAsync.
        /// </summary>
        private readonly Lada.Framework.Data.Repositories.IRepository<Lada.Framework.Data.Domains.Categories.Agency> _agencyRepository;
        /// <summary>
        /// Read for the names behind the city, district and ward ids stored on an agency, and for
        /// the locations tied to an agency in GetCoverageModel.
        /// </summary>
        private readonly Lada.Framework.Data.Repositories.IRepository<Lada.Framework.Data.Domains.Categories.Location> _locationRepository;
        /// <summary>
        /// Read only to build the manager display name, projecting just Id, FullName and UserName.
        /// </summary>
        private readonly Lada.Framework.Data.Repositories.IUserRepository<Lada.Framework.Data.Domains.Identity.User> _userRepository;
        /// <summary>
        /// Holds descendant id lists keyed by agency id; entries are filled in
        /// GetAgencyWithDescendantIdsAsync and cleared by prefix after writes that change the
        /// hierarchy.
        /// </summary>
        private readonly ICacheService _cacheService;
        public AgencyService(IRepository<Lada.Framework.Data.Domains.Categories.Agency> agencyRepository
                             , Lada.Framework.Data.Repositories.IRepository<Lada.Framework.Data.Domains.Categories.Location> locationRepository
            , IUserRepository<Lada.Framework.Data.Domains.Identity.User> userRepository
            , ICacheService cacheService
        )
        {
            _agencyRepository = agencyRepository;
            _locationRepository = locationRepository;
            _userRepository = userRepository;
            _cacheService = cacheService;
        }
        /// <summary>
        /// Filters agencies by the allowed ids and the optional search object, pages them into
        /// AgencyItems, then fills City, District, Ward and ManagerName for that page only. This
        /// takes one location query and at most one user query, whatever the page size.
        /// </summary>
        public async Task<SmartTableResult<AgencyItem>> Search(SmartTableParam param, List<int>? agencyIds = null)
        {
            // The query stays an IQueryable, so every filter below composes into a single database
            // query that runs only when ToSmartTableResultAsync executes it.
            var query = _agencyRepository.Query();
            if (agencyIds != null)
            {
                // Restricts the search to the caller's allowed agencies; a null list applies no
                // restriction, and an empty list (a user with no branch) finds none.
                query = query.Where(x => agencyIds.Contains(x.Id));
            }
            if (param.Search.PredicateObject != null)
            {
                // The predicate object is read dynamically, so each property is looked up at run
                // time; assigning one to a typed local converts it at run time and throws a binder
                // exception if the value cannot convert.
                dynamic search = param.Search.PredicateObject;

                if (search.Keyword != null)
                {
                    // The match ignores case because both the keyword and the columns are
                    // lowercased, and surrounding spaces are trimmed first, so "  Main " matches a
                    // Name of "MAIN STORE".
                    string keyword = search.Keyword;
                    keyword = keyword.Trim().ToLower();
                    query = query.Where(x => x.Name
                                                        .ToLower().Contains(keyword)
                                        || x.Description
                                                        .ToLower().Contains(keyword));
                }
                var createdStart = search.CreatedStart;
                var createdEnd = search.CreatedEnd;
                // The date filter applies only when both bounds are given; a single bound on its
                // own is ignored.
                if (createdStart != null
                    && createdEnd != null)
                {
                    DateTimeOffset start = createdStart;
                    DateTimeOffset end = createdEnd;
                    // Both bounds are passed through StartOfDay and EndOfDay, and rows are kept
                    // when CreatedTime falls between the two results, inclusive at both ends.
                    DateTimeOffset startParam = Lada.Framework.Infrastructures.Helpers.DateTimeHelper.StartOfDay(start);
                    DateTimeOffset endParam = Lada.Framework.Infrastructures.Helpers.DateTimeHelper.EndOfDay(end);
                    query = query.Where(x => x.CreatedTime >= startParam
                                                                       && x.CreatedTime <= endParam);
                }
                var parentId = search.ParentId;
                if (parentId != null)
                {
                    int parentIn = search.ParentId;
                    query = query.Where(x => x.ParentId == parentIn);
                }
                var status = search.Status;
                if (status != null)
                {
                    Lada.Framework.Data.Domains.Categories.AgencyStatus statusIn = search.Status;
                    query = query.Where(x => x.Status == statusIn);
                }
                var agencyType = search.AgencyType;
                if (agencyType != null)
                {
                    Lada.Framework.Data.Domains.Categories.AgencyType agencyTypeIn = search.AgencyType;
                    query = query.Where(x => x.AgencyType == agencyTypeIn);
                }
            }
            // Any sort sent by the caller is replaced, so results are always ordered by
            // DisplayOrder ascending.
            param.Sort = new Sort()
            {
                Predicate = "DisplayOrder",
                Reverse = false
            };
            // ToItem runs once per row to build the page; the enrichment below changes these
            // items, not the entities.
            var result = await query.ToSmartTableResultAsync(param, x => x.ToItem());
            if (result.Items.Any())
            {
                // Ids from all three levels are merged and de-duplicated so that one query fetches
                // every location the page needs; unset ids of 0 are skipped later by the > 0
                // checks.
                var cityIds = result.Items.Select(i => i.CityId).ToList();
                var districtIds = result.Items.Select(i => i.DistrictId).ToList();
                var jobIds = result.Items.Select(i => i.WardId).ToList();
                var locationIds = cityIds.Concat(districtIds).Concat(jobIds)
                                        .Distinct()
                                        .ToList();

                var locations = _locationRepository.Query()
                                                .Where(l => locationIds.Contains(l.Id))
                                                .ToList();
                foreach (var item in result.Items)
                {
                    // A non-positive id means the level is unset. A location id with no matching
                    // row leaves the name field as ToItem set it.
                    if (item.CityId > 0)
                    {
                        var city = locations.FirstOrDefault(c => c.Id == item.CityId);
                        if (city != null && city.Id > 0)
                        {
                            item.City = city.Name;
                        }
                    }
                    if (item.DistrictId > 0)
                    {
                        var district = locations.FirstOrDefault(c => c.Id == item.DistrictId);
                        if (district != null && district.Id > 0)
                        {
                            item.District = district.Name;
                        }
                    }
                    if (item.WardId > 0)
                    {
                        var job = locations.FirstOrDefault(c => c.Id == item.WardId);
                        if (job != null && job.Id > 0)
                        {
                            item.Ward = job.Name;
                        }
                    }
                }
                // Only positive manager ids are collected, and Distinct keeps the id list short
                // when several agencies share a manager.
                var managerIds = result.Items
                                        .Where(i => i.ManagerId > 0)
                                        .Select(i => i.ManagerId)
                                        .Distinct()
                                        .ToList();
                if (managerIds.Any())
                {
                    var managers = await _userRepository.Query()
                                                    .Where(u => managerIds.Contains(u.Id))
                                                    .Select(u => new
                                                    {
                                                        u.Id,
                                                        u.FullName,
                                                        u.UserName
                                                    }).ToListAsync();

                    foreach (var item in result.Items)
                    {
                        if (item.ManagerId > 0)
                        {
                            var manager = managers.FirstOrDefault(m => m.Id == item.ManagerId);
                            if (manager != null)
                            {

                                // Shows "FullName (UserName)" when a full name exists, e.g. "Sales
                                // Lead (lead1)", and the bare user name otherwise.
                                item.ManagerName = !string.IsNullOrEmpty(manager.FullName) ? manager.FullName + " (" + manager.UserName + ")" : manager.UserName;

                            }

                        }
                    }
                }
            }

            return result;

        }
        /// <summary>
        /// Returns at most ten agencies whose Name, CompanyPhone, Code or FounderName contains the
        /// keyword; nullable columns are null-checked so they are skipped rather than compared. No
        /// ordering is applied before Take, so the database decides which ten come back.
        /// </summary>
        public async Task<List<AgencyItem>> AutoComplete(string keyword)
        {
            List<AgencyItem> result = new();
            var items = await _agencyRepository.Query()
                                           .Where(x => x.Name
                                                        .Contains(keyword)
                                                    || (x.CompanyPhone != null && x.CompanyPhone.Contains(keyword))
                                                    || (x.Code != null && x.Code.Contains(keyword))
                                                    || (x.FounderName != null && x.FounderName.Contains(keyword)))
                                           .Take(10)
                                           .ToListAsync();
            result = items.ToItem();
            return result;
        }

        /// <summary>
        /// Builds an entity from the model and stamps it through UpdateCommonInt with the caller's
        /// id and user name. It inserts when Id is 0 or less and updates otherwise. A positive
        /// ParentId is checked first so the hierarchy stays free of cycles.
        /// </summary>
        public async Task<AgencyResult> CreateOrUpdate(AgencyModel model)
        {
            var agency = model.ToEntity().UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);
            var result = new AgencyResult();

            if (agency.Id > 0)
            {
                if (agency.ParentId > 0)
                {
                    // Direct self-parenting is rejected before the descendant walk; the walk would
                    // catch it too, because its list begins with the agency itself.
                    if (agency.ParentId == agency.Id)
                    {
                        return new AgencyResult
                        {
                            Result = Result.Error,
                            Message = "Chi nhánh không thể là cha của chính nó!"
                        };
                    }
                    // If the chosen parent already sits below this agency, the change is refused.
                    // For example, with A → B → C and A's parent set to C, C is in A's descendant
                    // list [A, B, C].
                    var childDescendantIds = await GetAgencyWithDescendantIdsAsync(agency.Id);
                    if (childDescendantIds.Contains(agency.ParentId))
                    {
                        return new AgencyResult
                        {
                            Result = Result.Error,
                            Message = "Không thể chọn chi nhánh con/cháu làm chi nhánh cha!"
                        };
                    }
                }
                result = await Update(agency);

                // The cache is cleared after the write so the next descendant lookup sees the new
                // parent; the clear happens whatever Result the update returned.
                _cacheService.RemoveByPrefix("agency:descendants:");
                return result;
            }
            else
            {
                result = await Create(agency);
                _cacheService.RemoveByPrefix("agency:descendants:");
                return result;
            }
        }


        /// <summary>
        /// Inserts the entity and reads its Id back afterwards. On any exception the result carries
        /// Result.Exception, the full exception text and Id 0.
        /// </summary>
        private async Task<AgencyResult> Create(Lada.Framework.Data.Domains.Categories.Agency agency)
        {
            var result = new AgencyResult();
            try
            {
                await _agencyRepository.InsertAsync(agency);
                result.Id = agency.Id;
            }
            catch (Exception ex)
            {
                result.Result = Result.Exception;
                result.Message = ex.ToString();
                result.Id = 0;
            }

            return result;
        }



        /// <summary>
        /// Loads the stored row and copies the editable fields from the incoming entity onto it;
        /// fields not assigned here, such as Status and IsDeleted, keep their stored values.
        /// </summary>
        private async Task<AgencyResult> Update(Lada.Framework.Data.Domains.Categories.Agency agency)
        {
            var result = new AgencyResult() { Result = Result.Success };
            var agencyForUpdate = await _agencyRepository.Query().FirstOrDefaultAsync(c => c.Id == agency.Id);
            // A missing row returns Result.Error before any field is touched.
            if (agencyForUpdate == null || agency.Id <= 0)
            {
                result.Result = Result.Error;
                result.Message = "Không tìm thấy hồ sơ yêu cầu!";
                return result;
            }
            try
            {
                agencyForUpdate.Name = agency.Name;
                agencyForUpdate.Description = agency.Description;
                agencyForUpdate.DisplayOrder = agency.DisplayOrder;
                agencyForUpdate.Address = agency.Address;
                agencyForUpdate.CityId = agency.CityId;
                agencyForUpdate.DistrictId = agency.DistrictId;
                agencyForUpdate.WardId = agency.WardId;
                agencyForUpdate.ParentId = agency.ParentId;
                agencyForUpdate.RepresentativeId = agency.RepresentativeId;
                agencyForUpdate.ManagerId = agency.ManagerId;
                agencyForUpdate.Code = agency.Code;
                agencyForUpdate.AgencyType = agency.AgencyType;
                // Unlike the stamp in CreateOrUpdate, this call passes no user id or user name.
                agencyForUpdate = agencyForUpdate.UpdateCommonInt();
                await _agencyRepository.UpdateAsync(agencyForUpdate);
                result.Id = agencyForUpdate.Id;
            }
            catch (Exception ex)
            {
                result.Result = Result.Exception;
                result.Message = ex.ToString();
            }
            return result;
        }

        /// <summary>
        /// Returns a new, empty AgencyModel rather than null when the id is non-positive or no row
        /// matches.
        /// </summary>
        public async Task<AgencyModel?> GetById(int id)
        {
            var agency = new AgencyModel();
            if (id <= 0)
            {
                return agency;
            }
            var agencyForEdit = await _agencyRepository.Query().FirstOrDefaultAsync(c => c.Id == id);
            if (agencyForEdit == null || agencyForEdit.Id <= 0)
            {
                return agency;
            }

            agency = agencyForEdit.ToModel();

            // The manager name follows the same "FullName (UserName)" rule as in Search.
            if (agencyForEdit.ManagerId > 0)
            {
                var manager = await _userRepository.Query()
                                                .Where(u => u.Id == agencyForEdit.ManagerId)
                                                .Select(u => new
                                                {
                                                    u.FullName,
                                                    u.UserName
                                                }).FirstOrDefaultAsync();
                if (manager != null)
                {

                    agency.ManagerName = !string.IsNullOrEmpty(manager.FullName) ? manager.FullName + " (" + manager.UserName + ")" : manager.UserName;

                }



            }
            // Only the city and ward ids are collected here, so CityName and WardName are the only
            // names filled; the lookup is skipped entirely when both are unset.
            List<int> locationIds = new List<int>();
            if (agencyForEdit.CityId > 0)
            {
                locationIds.Add(agencyForEdit.CityId);
            }
            if (agencyForEdit.WardId > 0)
            {
                locationIds.Add(agencyForEdit.WardId);
            }
            if (locationIds.Any())
            {
                var locations = await _locationRepository.Query()
                                                    .Where(l => locationIds.Contains(l.Id))
                                                    .Select(l => new
                                                    {
                                                        l.Id,
                                                        l.Name
                                                    }).ToListAsync();
                // A location id with no matching row leaves the name null.
                agency.CityName = locations.FirstOrDefault(l => l.Id == agencyForEdit.CityId)?.Name;

                agency.WardName = locations.FirstOrDefault(l => l.Id == agencyForEdit.WardId)?.Name;
            }
            return agency;
        }

        /// <summary>
        /// Soft-deletes by setting IsDeleted and saving. An agency that still has direct children
        /// is refused, so a branch has to be removed from the leaves upward.
        /// </summary>
        public async Task<BaseResult> Delete(int id, CurrentUser currentUser)
        {
            var result = new BaseResult() { Result = Result.Success };
            var agencyForUpdate = await _agencyRepository.Query().FirstOrDefaultAsync(c => c.Id == id);
            if (agencyForUpdate == null)
            {
                result.Result = Result.Error;
                result.Message = "Không tìm thấy bản ghi yêu cầu";
                return result;
            }

            // Counts only agencies whose ParentId is this agency, that is, its direct children.
            int count = await _agencyRepository.Query().CountAsync(l => l.ParentId == agencyForUpdate.Id);

            if (count > 0)
            {
                var msg = "";
                msg = @$"Vui lòng xóa đại lý con thuộc đại lý này trước";
                result.Result = Result.Error;
                result.Message = msg;
                return result;
            }

            try
            {
                agencyForUpdate.IsDeleted = true;
                agencyForUpdate = agencyForUpdate.UpdateCommonInt(currentUser.UserId, currentUser.UserName);
                await _agencyRepository.UpdateAsync(agencyForUpdate);

                // The descendant cache is cleared only after the save succeeds, so cached
                // descendant lists are rebuilt after the deletion.
                _cacheService.RemoveByPrefix("agency:descendants:");
            }
            catch (Exception ex)
            {
                result.Result = Result.Exception;
                result.Message = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Casts the integer NewStatus to AgencyStatus and saves with the model's updater stamp.
        /// The descendant cache is left alone, because it stores only Id and ParentId.
        /// </summary>
        public async Task<BaseResult> UpdateStatus(AgencyStatusModel agencyStatusModel)
        {
            var result = new BaseResult() { Result = Result.Success };
            var agencyForUpdate = await _agencyRepository.Query().FirstOrDefaultAsync(c => c.Id == agencyStatusModel.Id);
            if (agencyForUpdate == null)
            {
                result.Result = Result.Error;
                result.Message = "Không tìm thấy bản ghi yêu cầu";
                return result;
            }
            try
            {
                agencyForUpdate.Status = (AgencyStatus)agencyStatusModel.NewStatus;
                agencyForUpdate = agencyForUpdate.UpdateCommonInt(agencyStatusModel.UpdatedBy, agencyStatusModel.UpdatedByUserName);
                await _agencyRepository.UpdateAsync(agencyForUpdate);
            }
            catch (Exception ex)
            {
                result.Result = Result.Exception;
                result.Message = ex.Message;

            }
            return result;
        }
        /// <summary>
        /// Builds a flat list of Working agencies in tree order with indented labels, optionally
        /// narrowed to names that contain the keyword.
        /// </summary>
        public async Task<List<AgencyTreeItem>> GetTree(string? keyword)
        {
            var result = new List<AgencyTreeItem>();
            var agencies = new List<Lada.Framework.Data.Domains.Categories.Agency>();
            var query = _agencyRepository.Query()
                                              .Where(a => a.Status == AgencyStatus.Working);
            if (!string.IsNullOrEmpty(keyword))
            {
                keyword = keyword.Trim();
                // With a keyword, only matching agencies are loaded; a match whose parent does
                // not match is shown as a root of the tree.
                agencies = await query
                                .Where(t => t.Name.Contains(keyword))
                                .ToListAsync();
            }
            else
            {
                agencies = await query.ToListAsync();
            }
            // Roots are agencies with ParentId 0, plus, with a keyword, matches whose parent was
            // not loaded; siblings at each level are ordered by DisplayOrder.
            var agenciesRoot = agencies.Where(c => c.ParentId == 0
                                                    || (!string.IsNullOrEmpty(keyword) && !agencies.Any(p => p.Id == c.ParentId)))
                                                    .OrderBy(c => c.DisplayOrder)
                                                    .ToList();

            foreach (var agency in agenciesRoot)
            {
                // Each root contributes its whole subtree in depth-first order, so every child
                // appears after its parent and after the full subtrees of its earlier siblings.
                result.AddRange(GetChilds(agency, agencies, level: 0));
            }
            return result;
        }

        /// <summary>
        /// Emits the agency and then each child's subtree, recursing depth first. Label gets "|---"
        /// once per level, so a grandchild named "North" at level 2 becomes "|---|---North", while
        /// Name stays unprefixed.
        /// </summary>
        private List<AgencyTreeItem> GetChilds(Lada.Framework.Data.Domains.Categories.Agency agency, List<Lada.Framework.Data.Domains.Categories.Agency> agencies, int level)
        {
            var result = new List<AgencyTreeItem>();
            var model = new AgencyTreeItem()
            {
                Id = agency.Id,
                Label = agency.Name,
                Code = agency.Code,
                Name = agency.Name,
                ParentId = agency.ParentId

            };
            if (level > 0)
            {
                string space = "";
                for (int i = 0; i < level; i++)
                {
                    space += "|---";
                }
                model.Label = space + model.Label;
            }
            result.Add(model);

            // Children come only from the loaded list. With a keyword, a child that did not match
            // is left out here, and its matching children appear as roots in GetTree instead.
            var listChilds = agencies.Where(c => c.ParentId == agency.Id).OrderBy(m => m.DisplayOrder);
            if (listChilds.Any())
            {
                // Level is raised once before the loop so that every child is indented exactly one
                // step deeper than this agency.
                level++;
                foreach (var item in listChilds)
                {
                    result.AddRange(GetChilds(item, agencies, level));
                }
            }
            return result;
        }

        /// <summary>
        /// Returns an empty model when the id is non-positive or unknown. Otherwise it returns
        /// AgencyId and every location whose AgencyId points to this agency.
        /// </summary>
        public async Task<AgencyCoverageModel> GetCoverageModel(int agencyId)
        {
            var result = new AgencyCoverageModel();
            if (agencyId <= 0)
            {
                return result;
            }
            var agency = await _agencyRepository.Query()
                                        .FirstOrDefaultAsync(c => c.Id == agencyId);
            if (agency == null || agency.Id <= 0)
            {
                return result;
            }
            result.AgencyId = agency.Id;
            
            result.Locations = await _locationRepository.Query()
                                                        .Where(l => l.AgencyId == agencyId)
                                                        .Select(l => l.ToItem())
                                                        .ToListAsync();
            return result;
        }
        /// <summary>
        /// Returns the agency's own id followed by its descendant ids in breadth-first order. For
        /// example, for A with children B and C, and B's child D, the result is [A, B, C, D]. A
        /// non-positive id yields an empty list without touching the cache.
        /// </summary>
        public async Task<List<int>> GetAgencyWithDescendantIdsAsync(int agencyId)
        {
            if (agencyId <= 0) return new List<int>();

            var key = $"agency:descendants:{agencyId}";
            var result = await _cacheService.GetOrCreateAsync<List<int>>(key, async () =>
            {
                // All Id/ParentId pairs are loaded in one query and the walk runs in memory, so
                // each cache miss costs one query however deep the tree is.
                var allAgencyRelations = await _agencyRepository.Query()
                    .Select(a => new { a.Id, a.ParentId })
                    .ToListAsync();

                var descendants = new List<int> { agencyId };
                var queue = new Queue<int>();
                queue.Enqueue(agencyId);

                while (queue.Count > 0)
                {
                    var currentId = queue.Dequeue();
                    var children = allAgencyRelations.Where(a => a.ParentId == currentId);
                    foreach (var child in children)
                    {
                        descendants.Add(child.Id);
                        queue.Enqueue(child.Id);
                    }
                }

                return descendants;
            }, absoluteExpiration: TimeSpan.FromMinutes(10));

            return result;
        }

    }
}
