/*
 * Builds one page of locations for a smart-table view, filtered by the optional fields of the
 * request's dynamic predicate object, and then fills in the city and district names of the
 * returned items. Each filter adds another Where to a single repository query, so all filters must
 * match together. The sort is forced to display order, and the query is paged and projected
 * through ToSmartTableResultAsync. The level picked during filtering decides which name lookup
 * runs afterwards: level 2 items get their city, level 3 items get their district and city, and
 * any other level gets neither.
 */
using Microsoft.EntityFrameworkCore;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Categories;

namespace Soldevel.BackEnd.Infrastructures.Services.Categories
{
    public partial class LocationService : ILocationService
    {
        public async Task<SmartTableResult<LocationItem>> Search(SmartTableParam param)
        {
            var query = _locationRepository.Query();
            // Stays 1 when no Level filter is sent, so no name lookup runs after paging.
            int level = 1;

            if (param.Search.PredicateObject != null)
            {
                dynamic search = param.Search.PredicateObject;
                if (search.Keyword != null)
                {
                    // Trimmed and lowercased, then matched as a substring of the lowercased Name
                    // or Description. For example, "  Ha " becomes "ha" and matches "Hanoi".
                    string keyword = search.Keyword.ToString();
                    keyword = keyword.Trim().ToLower();
                    query = query.Where(x =>
                        x.Name.ToLower().Contains(keyword) ||
                        x.Description.ToLower().Contains(keyword)
                    );
                }
                // Applied only when both ends are given. The start is moved to the start of its
                // day and the end to the end of its day, so sending the same date twice covers
                // that whole day.
                if (search.CreatedStart != null && search.CreatedEnd != null)
                {
                    DateTimeOffset startDay = search.CreatedStart;
                    DateTimeOffset endDay = search.CreatedEnd;
                    DateTimeOffset startParam = startDay.StartOfDay();
                    DateTimeOffset endParam = endDay.EndOfDay();
                    query = query.Where(x => x.CreatedTime >= startParam && x.CreatedTime <= endParam);
                }
                if (search.ParentId != null)
                {
                    int parentId = search.ParentId;
                    query = query.Where(x => x.ParentId == parentId);
                }
                if (search.Level != null)
                {
                    level = search.Level;
                    query = query.Where(x => x.Level == level);

                    // For districts, a positive CityId keeps only that city's children. A CityId
                    // of zero or less adds no filter.
                    if (level == 2)
                    {
                        if (search.CityId != null)
                        {
                            int parentId = search.CityId;
                            if (parentId > 0)
                            {
                                query = query.Where(x => x.ParentId == parentId);
                            }
                        }


                    }
                    else if (level == 3)
                    {
                        // At level 3, an item's parent can be a district or, directly, a city.
                        if (search.CityId != null || search.DistrictId != null)
                        {
                            int cityId = 0;
                            if (search.CityId != null)
                            {
                                cityId = search.CityId;
                            }
                            int districtId = 0;
                            if (search.DistrictId != null)
                            {
                                districtId = search.DistrictId;
                            }

                            // With only a city given, the ids of that city's level-2 children are
                            // loaded into memory first. For example, city 5 with districts 10 and
                            // 11 keeps items whose ParentId is 5, 10 or 11.
                            if (cityId > 0 && districtId == 0)
                            {
                                var districtIds = _locationRepository.Query()
                                                        .Where(l => l.ParentId == cityId && l.Level == 2)
                                                        .Select(l => l.Id)
                                                        .ToList();

                                // Gán query chính cho phân trang (dùng trong Paging)
                                query = query.Where(x => districtIds.Contains(x.ParentId) || x.ParentId == cityId);
                            }

                            // A positive district keeps only its direct children. When a district
                            // is given, the city-only block above is skipped, so CityId then has
                            // no effect.
                            if (districtId > 0)
                            {
                                int parentId = search.DistrictId;
                                if (parentId > 0)
                                {
                                    query = query.Where(x => x.ParentId == parentId);
                                }
                            }
                        }
                    }
                }
                if (search.Type != null)
                {
                    var type = (LocationType)search.Type;
                    query = query.Where(x => x.Type == type);
                }
                if (search.LevelType != null)
                {
                    var levelType = (LocationLevelType)search.LevelType;
                    query = query.Where(x => x.LevelType == levelType);
                }
                // A point at (0, 0) is treated as having no position. True keeps rows where either
                // coordinate is nonzero, and false keeps rows where both are zero.
                if (search.HasLatLng != null)
                {
                    bool hasLatLng = search.HasLatLng;
                    if (hasLatLng)
                    {
                        query = query.Where(x => x.Lat != 0 || x.Long != 0);
                    }
                    else
                    {
                        query = query.Where(x => x.Lat == 0 && x.Long == 0);
                    }
                }
            }

            // Replaces any sort the caller sent, so results are always ordered by ascending
            // DisplayOrder.
            param.Sort = new Sort() { Predicate = "DisplayOrder", Reverse = false };

            var result = await query.ToSmartTableResultAsync(param, x => x.ToItem());

            // The name lookups below cover only the items on the current page.
            if (result.Items.Count() > 0)
            {
                // Level 2 → Lấy City
                if (level == 2)
                {
                    var cityIds = result.Items.Select(d => d.ParentId).Distinct().ToList();
                    if (cityIds.Any())
                    {
                        // One query loads every parent city for the page. Items whose parent is
                        // not found keep City unset.
                        var cities = _locationRepository.Query().Where(c => cityIds.Contains(c.Id)).ToList();

                        foreach (var item in result.Items)
                        {
                            var city = cities.FirstOrDefault(c => c.Id == item.ParentId);
                            if (city != null && city.Id > 0)
                            {
                                item.City = city.Name;
                            }
                        }
                    }
                }

                // Level 3 → Lấy District và City
                if (level == 3)
                {
                    var parentIds = result.Items.Select(w => w.ParentId).Distinct().ToList();
                    if (parentIds.Any())
                    {
                        // These parents may be level-2 districts or level-1 cities, matching the
                        // two parent kinds allowed by the level-3 filter.
                        var parents = _locationRepository.Query().Where(c => parentIds.Contains(c.Id)).ToList();

                        // Grandparents are needed only for district parents, whose own parent is
                        // the city.
                        var grandParentIds = parents
                            .Where(p => p.Level == 2)
                            .Select(d => d.ParentId)
                            .Distinct()
                            .ToList();

                        // Skips the query entirely when no parent is a district.
                        var grandParents = grandParentIds.Any()
                            ? _locationRepository.Query().Where(c => grandParentIds.Contains(c.Id)).ToList()
                            : new List<Location>();

                        foreach (var item in result.Items)
                        {
                            var parent = parents.FirstOrDefault(w => w.Id == item.ParentId);
                            if (parent != null && parent.Id > 0)
                            {
                                // For a district parent, the city name falls back to an empty
                                // string when the grandparent row is missing.
                                if (parent.Level == 2)
                                {
                                    item.District = parent.Name;
                                    var city = grandParents.FirstOrDefault(w => w.Id == parent.ParentId);
                                    item.City = city?.Name ?? "";
                                }
                                else if (parent.Level == 1)
                                {
                                    // The item hangs directly under a city, so District is blanked
                                    // and the parent supplies City. Parents at any other level
                                    // leave both names untouched.
                                    item.District = "";
                                    item.City = parent.Name;
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }
    }
}
