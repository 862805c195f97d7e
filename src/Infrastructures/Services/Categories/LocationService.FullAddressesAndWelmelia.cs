/*
 * Builds readable address strings for stored locations, and imports a two-tier provinces-and-wards
 * layout from a separate Welmelia database into the same location table. GetFullAddress loads the
 * requested rows first. It then fetches their ancestors in batched queries and joins names from
 * the smallest unit to the largest, choosing each ward's parent path by its LevelType.
 * ImportFromWelmelia writes rows in the shape that lookup expects: two-tier provinces and wards
 * get LevelType Wards, and existing three-tier wards are linked to their two-tier counterparts
 * through MappedWardId. Both methods read and write through _locationRepository.
 */
using System.Threading.Tasks;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Categories;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection.Metadata;

namespace Soldevel.BackEnd.Infrastructures.Services.Categories
{
    public partial class LocationService : ILocationService
    {
        /// <summary>
        /// Returns one item per stored location whose Id is in ids, formatted for the given level
        /// (1 city, 2 district, 3 ward). Any other level, or ids that match nothing, give an empty
        /// list. Duplicate ids yield one item, because the query filters with Contains. A parent
        /// that cannot be found is not an error: the item keeps the shorter address built so far.
        /// </summary>
        public async Task<List<FullAddressItem>> GetFullAddress(List<int> ids, int level)
        {
            var addresses = new List<FullAddressItem>();
            // One query covers all ids, and the results come back in database order, not in the
            // order of ids.
            var locations = await _locationRepository.Query().Where(l => ids.Contains(l.Id)).ToListAsync();
            if (locations != null && locations.Any())
            {
                switch (level)
                {
                    case 1:
                        foreach (var city in locations)
                        {
                            // Level 1 items use the stored name alone, with no parent lookup.
                            addresses.Add(new FullAddressItem
                            {
                                FullAddress = city.Name,
                                Id = city.Id,
                                Level = 1
                            });
                        }
                        break;
                    case 2:
                        var parentCities = new List<Location>();
                        // Parent ids are gathered for all districts so that the parents load in
                        // one query instead of one per district; repeated ids do no harm to
                        // Contains.
                        var parentIds = locations.Select(d => d.ParentId).ToList();
                        if (parentIds != null && parentIds.Any())
                        {
                            parentCities = await _locationRepository.Query().Where(c => parentIds.Contains(c.Id)).ToListAsync();
                        }
                        foreach (var district in locations)
                        {
                            var item = new FullAddressItem { Id = district.Id, Level = 2 };
                            item.FullAddress = district.Name ?? "";
                            // Example: district D with ParentId 5 and a loaded city 5 named C
                            // gives "D, C". If ParentId is 0 or city 5 was not loaded, FullAddress
                            // stays "D".
                            if (district.ParentId > 0)
                            {
                                var city = parentCities?.FirstOrDefault(c => c.Id == district.ParentId);
                                if (city != null)
                                {
                                    item.FullAddress = $"{district.Name}, {city.Name}";
                                }
                            }
                            addresses.Add(item);
                        }
                        break;
                    case 3:
                        // Tách phường xã 2 cấp và phường xã 3 cấp
                        var wards2Level = locations.Where(w => w.LevelType == LocationLevelType.Wards).ToList();
                        var wards3Level = locations.Where(w => w.LevelType != LocationLevelType.Wards).ToList();

                        // Xử lý phường xã 3 cấp (qua quận)
                        if (wards3Level.Any())
                        {
                            var wdistricts = new List<Location>();
                            var wcities = new List<Location>();

                            var districtIds = wards3Level.Select(d => d.ParentId).ToList();
                            if (districtIds != null && districtIds.Any())
                            {
                                // Ancestors load in two batched queries: first the districts of
                                // all three-tier wards, then the cities of those districts. If no
                                // district is found, the city query is skipped and wcities stays
                                // empty.
                                wdistricts = await _locationRepository.Query().Where(d => districtIds.Contains(d.Id)).ToListAsync();
                                if (wdistricts != null && wdistricts.Any())
                                {
                                    var wcityIds = wdistricts.Select(d => d.ParentId).ToList();
                                    if (wcityIds != null && wcityIds.Any())
                                    {
                                        wcities = await _locationRepository.Query().Where(c => wcityIds.Contains(c.Id)).ToListAsync();
                                    }
                                }
                            }
                            foreach (var ward in wards3Level)
                            {
                                var item = new FullAddressItem { Id = ward.Id, Level = 3 };
                                item.FullAddress = ward.Name ?? "";

                                if (ward.ParentId > 0 && wdistricts != null)
                                {
                                    var wdistrict = wdistricts.FirstOrDefault(l => l.Id == ward.ParentId);
                                    if (wdistrict != null)
                                    {
                                        // Example: ward W under district D under city C gives "W,
                                        // D" here and "W, D, C" below. If C is missing, the item
                                        // keeps "W, D" and CityName stays unset.
                                        item.FullAddress = $"{ward.Name}, {wdistrict.Name}";
                                        if (wdistrict.ParentId > 0)
                                        {
                                            var wcity = wcities.FirstOrDefault(l => l.Id == wdistrict.ParentId);
                                            if (wcity != null)
                                            {
                                                item.FullAddress = $"{ward.Name}, {wdistrict.Name}, {wcity.Name}";
                                                item.CityName = wcity.Name; // Tên tỉnh cho ward 3 cấp
                                            }
                                        }
                                    }
                                }

                                addresses.Add(item);
                            }
                        }

                        // Xử lý phường xã 2 cấp (qua tỉnh)
                        if (wards2Level.Any())
                        {
                            // Distinct drops repeated province ids when several wards share one
                            // province, and a single query then loads all of their provinces.
                            var w2CityIds = wards2Level.Select(w => w.ParentId).Distinct().ToList();
                            var w2Cities = await _locationRepository.Query().Where(c => w2CityIds.Contains(c.Id)).ToListAsync();

                            foreach (var ward in wards2Level)
                            {
                                var item = new FullAddressItem { Id = ward.Id, Level = 3 };
                                item.FullAddress = ward.Name ?? "";

                                if (ward.ParentId > 0)
                                {
                                    var city = w2Cities?.FirstOrDefault(c => c.Id == ward.ParentId);
                                    if (city != null)
                                    {
                                        // Example: two-tier ward W whose ParentId points to
                                        // province P gives "W, P" with CityName P. Level is still
                                        // 3, the same as for three-tier wards.
                                        item.FullAddress = $"{ward.Name}, {city.Name}";
                                        item.CityName = city.Name; // Tên tỉnh cho ward 2 cấp
                                    }
                                }

                                addresses.Add(item);
                            }
                        }
                        break;
                }
            }

            // The list is never null, even when nothing matched.
            return addresses;
        }
        /// <summary>
        /// The steps must run in order. Provinces are mapped before wards, because a ward finds its
        /// parent through welmeliaIdToLadaId, and all two-tier ids must be mapped before old wards are
        /// linked to them. Any exception ends the import with an error result and its message.
        /// </summary>
        public async Task<BaseResult> ImportFromWelmelia(string welmeliaConnectionString)
        {
            var result = new BaseResult();

            try
            {
                // Bước 1: Cập nhật Tỉnh/Thành trong Lada từ type 0 -> type 3 (3 cấp)
                var ladaCities = await _locationRepository.Query()
                    .Where(l => l.LevelType == LocationLevelType.None)
                    .ToListAsync();
                foreach (var ladaCity in ladaCities)
                {
                    // Step 1 relabels every location with LevelType None as City3Level. Step 4
                    // relies on this, because its Code and name searches only look at City3Level
                    // rows, so unlabeled three-tier wards would never receive a MappedWardId.
                    ladaCity.LevelType = LocationLevelType.City3Level;
                }
                if (ladaCities.Any())
                {
                    foreach (var ladaCity in ladaCities)
                    {
                        // Each changed row is saved through its own UpdateAsync call.
                        await _locationRepository.UpdateAsync(ladaCity);
                    }
                }

                // Bước 2: Lấy dữ liệu từ WelmeliaDb
                var welmeliaLocations = new List<WelmeliaLocationDto>();

                using (var connection = new SqlConnection(welmeliaConnectionString))
                {
                    await connection.OpenAsync();
                    // All Welmelia rows are read into memory at once, and later steps filter this
                    // list instead of querying Welmelia again. Columns are read by position, so
                    // the SELECT order must match the reader indexes below.
                    var query = @"
                        SELECT Id, Name, Code, [Level], LocationType, ParentId, MappedWardId, DisplayOrder
                        FROM Locations
                        ORDER BY LocationType, [Level], ParentId, DisplayOrder";

                    using (var command = new SqlCommand(query, connection))
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // Only Code and MappedWardId accept NULL. A NULL in any other column
                            // makes its Get call throw, which sends the whole import to the catch
                            // block.
                            welmeliaLocations.Add(new WelmeliaLocationDto
                            {
                                WelmeliaId = reader.GetInt32(0),
                                Name = reader.GetString(1),
                                Code = reader.IsDBNull(2) ? "" : reader.GetString(2),
                                Level = reader.GetInt32(3),
                                LocationType = reader.GetInt32(4),
                                ParentId = reader.GetInt32(5),
                                MappedWardId = reader.IsDBNull(6) ? null : reader.GetInt32(6),
                                DisplayOrder = reader.GetInt32(7)
                            });
                        }
                    }
                }

                _logger.LogInformation($"Đọc được {welmeliaLocations.Count} Location từ WelmeliaDb");

                // Bước 3: Import Tỉnh/Thành 2 cấp
                var twoLevelLocations = welmeliaLocations.Where(l => l.LocationType == 2).ToList();
                // welmeliaIdToLadaId maps a Welmelia Id to a Lada Id for every two-tier province
                // and ward found or created. It is the only link used to resolve a ward's parent
                // here and a three-tier ward's MappedWardId in step 4.
                var welmeliaIdToLadaId = new Dictionary<int, int>();

                // Import Tỉnh/Thành
                var cities2 = twoLevelLocations.Where(l => l.Level == 0).ToList();
                foreach (var city in cities2)
                {
                    // Existing provinces are matched by exact Name with Level 1 and LevelType
                    // Wards, so running the import again reuses those rows instead of inserting
                    // duplicates. A province whose name differs in any way is inserted as a new
                    // row.
                    var entity = await _locationRepository.Query()
                        .FirstOrDefaultAsync(l => l.Name == city.Name
                            && l.Level == 1
                            && l.LevelType == LocationLevelType.Wards);
                    if (entity != null)
                    {
                        welmeliaIdToLadaId[city.WelmeliaId] = entity.Id;
                    }
                    else
                    {
                        // Welmelia Level 0 becomes Level 1 with ParentId 0 here. The map entry
                        // below stores entity.Id as read after InsertAsync.
                        entity = new Location
                        {
                            Name = city.Name,
                            Code = city.Code,
                            Level = 1,
                            LevelType = LocationLevelType.Wards, // Type = 2
                            ParentId = 0,
                            DisplayOrder = city.DisplayOrder,
                            Prefix = "",
                            CombinedName = city.Name,
                            UnsignCombinedName = StringHelper.Unsigned(city.Name),
                            Type = LocationType.City
                        }.UpdateCommonInt();

                        await _locationRepository.InsertAsync(entity);
                        welmeliaIdToLadaId[city.WelmeliaId] = entity.Id;
                    }
                }
                _logger.LogInformation($"Import {cities2.Count} Tỉnh/TP 2 cấp");

                // Import Phường/Xã
                var wards2 = twoLevelLocations.Where(l => l.Level == 2).ToList();
                foreach (var ward in wards2)
                {
                    int ladaParentId = 0;
                    // Only ids already in the map resolve. A ward whose parent is not a type-2
                    // Level 0 row is logged and skipped rather than stored without a parent.
                    if (welmeliaIdToLadaId.ContainsKey(ward.ParentId))
                    {
                        ladaParentId = welmeliaIdToLadaId[ward.ParentId];
                    }
                    else
                    {
                        _logger.LogWarning($"Không tìm thấy parent cho Ward 2 cấp: {ward.Name} (WelmeliaParentId={ward.ParentId})");
                        continue;
                    }

                    // Matching on ParentId as well keeps two wards with the same name under
                    // different provinces as separate rows.
                    var entity = await _locationRepository.Query()
                        .FirstOrDefaultAsync(l => l.Name == ward.Name
                        && l.Level == 3
                        && l.LevelType == LocationLevelType.Wards
                        && l.ParentId == ladaParentId);
                    if (entity != null)
                    {
                        welmeliaIdToLadaId[ward.WelmeliaId] = entity.Id;
                    }
                    else
                    {
                        // Two-tier wards are stored as Level 3 with LevelType Wards and a ParentId
                        // pointing at the province. This is exactly the shape that GetFullAddress
                        // at level 3 treats as a ward directly under a province.
                        entity = new Location
                        {
                            Name = ward.Name,
                            Code = ward.Code,
                            Level = 3,
                            LevelType = LocationLevelType.Wards, // Type = 2
                            ParentId = ladaParentId,
                            DisplayOrder = ward.DisplayOrder,
                            Prefix = "",
                            CombinedName = ward.Name,
                            UnsignCombinedName = StringHelper.Unsigned(ward.Name),
                            Type = LocationType.City
                        }.UpdateCommonInt();

                        await _locationRepository.InsertAsync(entity);
                        welmeliaIdToLadaId[ward.WelmeliaId] = entity.Id;
                    }
                }
                // wards2.Count counts every type-2 Level 2 row read, including those skipped for a
                // missing parent.
                _logger.LogInformation($"Import {wards2.Count} Phường/Xã 2 cấp");

                // Bước 4: Cập nhật MappedWardId cho phường xã 3 cấp
                var welmeliaWards3 = welmeliaLocations.Where(l =>
                    l.LocationType == 3 && l.Level == 2 && l.MappedWardId != null && l.MappedWardId > 0).ToList();

                int mappedCount = 0;
                foreach (var welmeliaWard3 in welmeliaWards3)
                {
                    // A MappedWardId that is absent from the map, because its two-tier ward was
                    // skipped or never read, leaves this ward untouched and logs no warning.
                    if (welmeliaIdToLadaId.ContainsKey(welmeliaWard3.MappedWardId.Value))
                    {
                        int ladaMappedWardId = welmeliaIdToLadaId[welmeliaWard3.MappedWardId.Value];

                        // Tìm ward 3 cấp trong Lada dựa vào Code
                        Location? entity = null;
                        // Code is the first key; a blank Code skips straight to the name search.
                        if (!string.IsNullOrWhiteSpace(welmeliaWard3.Code))
                        {
                            entity = await _locationRepository.Query()
                                .FirstOrDefaultAsync(l => l.Code == welmeliaWard3.Code && l.Level == 3 && l.LevelType == LocationLevelType.City3Level);
                        }

                        // Nếu không tìm thấy bằng Code, thử tìm bằng Name và ParentId
                        if (entity == null)
                        {
                            // The fallback first finds the Welmelia district among the rows
                            // already read, then collects every Lada district with that name. The
                            // ward must then match by name and sit under one of those districts.
                            // Example: if two Lada districts share the name, the first matching
                            // ward under either one is taken.
                            var welmeliaDistrict = welmeliaLocations.FirstOrDefault(l => l.WelmeliaId == welmeliaWard3.ParentId);
                            if (welmeliaDistrict != null)
                            {
                                var ladaDistricts = await _locationRepository.Query()
                                    .Where(l => l.Name == welmeliaDistrict.Name && l.Level == 2
                                                && l.LevelType == LocationLevelType.City3Level)
                                    .Select(l => l.Id)
                                    .ToListAsync();

                                if (ladaDistricts.Any())
                                {
                                    entity = await _locationRepository.Query()
                                        .FirstOrDefaultAsync(l => l.Name == welmeliaWard3.Name
                                            && l.Level == 3
                                            && l.LevelType == LocationLevelType.City3Level
                                            && ladaDistricts.Contains(l.ParentId));
                                }
                            }
                        }

                        // An existing non-zero MappedWardId is kept, so a rerun only fills gaps,
                        // and mappedCount counts only the rows changed in this run.
                        if (entity != null && (entity.MappedWardId == null || entity.MappedWardId == 0))
                        {
                            entity.MappedWardId = ladaMappedWardId;
                            await _locationRepository.UpdateAsync(entity);
                            mappedCount++;
                        }
                    }
                }
                _logger.LogInformation($"Cập nhật MappedWardId cho {mappedCount} Ward 3 cấp");

                // The city and ward counts include rows matched to existing entries, not only new
                // inserts, and the ward count also includes skipped rows.
                result.Message = $"Import thành công: {cities2.Count} Tỉnh/TP, {wards2.Count} Phường/Xã 2 cấp. Cập nhật {mappedCount} MappedWardId.";

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Lỗi khi import Location từ Welmelia");
                // Nothing here rolls back rows written by earlier steps.
                result.Result = Result.Error;
                result.Message = "Lỗi: " + ex.Message;
            }

            return result;
        }
    }
}
