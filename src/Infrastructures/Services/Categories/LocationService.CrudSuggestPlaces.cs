/*
 * Stores and reads location records arranged as a three-level hierarchy linked by ParentId, where
 * the suggestion lookups treat level 1 as city, level 2 as district and level 3 as ward.
 * CreateOrUpdate picks Create or Update by Id, and Update rebuilds the stored combined and
 * unsigned names used by the keyword search in GetSugLocation. Delete is a soft delete that is
 * refused while any row still points to the record as its parent. PlaceDetail answers from a
 * stored place prediction when that prediction has any id set; otherwise it calls
 * PlaceDetailFromGoogle, which reads the geocoding response and matches city, district and ward
 * down the hierarchy by name. Create, Update, Delete and PlaceDetailFromGoogle catch exceptions
 * and report them through Result and Message.
 */
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Categories;
using Lada.Framework;
using Lada.Framework.DTO;
using Lada.Framework.DTO.Results.GoogleMap.PlaceAutocomplete;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.GoogleMap.PlaceAutocomplete;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Categories
{
    public partial class LocationService: ILocationService
    {
        /// <summary>
        /// Any Id above zero is treated as an existing row and goes to Update; zero or a negative
        /// Id goes to Create, so a model with Id 0 is always inserted.
        /// </summary>
        public async Task<LocationResult> CreateOrUpdate(LocationModel model)
        {
            var location = model.ToEntity();
            // The model's UpdatedBy and UpdatedByUserName are applied to the converted entity
            // before branching. Update copies chosen fields from this entity onto a freshly loaded
            // one, so these values are not carried over there.
            location = location.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);
            if (location.Id > 0)
            {
                return await Update(location);
            }
            return await Create(location);
        }
        private async Task<LocationResult> Create(Location location)
        {
            var result = new LocationResult();
            try
            {
                await _locationRepository.InsertAsync(location);
                // Id is read back from the entity after InsertAsync returns. On an exception,
                // Message holds the full exception text from ToString and Id is forced to 0.
                result.Id = location.Id;
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.ToString();
                result.Id = 0;
            }
            return result;
        }
        private async Task<LocationResult> Update(Location location)
        {
            var result = new LocationResult()
            {
                Result = Result.Success,
            };
            // The stored row is loaded and edited in place, so any column not copied below keeps
            // its stored value.
            var locationForUpdate = await _locationRepository.Query().FirstOrDefaultAsync(c => c.Id == location.Id);
            if (locationForUpdate == null || location.Id <= 0)
            {
                result.Result = Result.Invalid;
                // Returns Invalid with a fixed not-found message and does no write.
                result.Message = "Không tìm thấy hồ sơ yêu cầu!";
                return result;
            }

            try
            {
                locationForUpdate.Name = location.Name;
                locationForUpdate.Description = location.Description;
                locationForUpdate.DisplayOrder = location.DisplayOrder;
                locationForUpdate.ParentId = location.ParentId;
                locationForUpdate.Prefix = location.Prefix;
                // Runs after Name, Prefix and ParentId have been copied, so any of these fields
                // that GetCombinedName reads already hold the new values. Moving it above those
                // assignments would build the name from the stored values.
                locationForUpdate.CombinedName = await GetCombinedName(locationForUpdate);
                // The unsigned form is what GetSugLocation matches an unsigned keyword against. It
                // falls back to an empty string when CombinedName is null or empty.
                locationForUpdate.UnsignCombinedName = !string.IsNullOrEmpty(locationForUpdate.CombinedName) ? locationForUpdate.CombinedName.Unsigned() : "";
                locationForUpdate.Type = location.Type;
                locationForUpdate.Lat = location.Lat;
                locationForUpdate.Long = location.Long;
                locationForUpdate.Surcharge = location.Surcharge;
                // Called here with no user arguments on the loaded entity.
                locationForUpdate = locationForUpdate.UpdateCommonInt();
                await _locationRepository.UpdateAsync(locationForUpdate);
                result.Id = locationForUpdate.Id;
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.ToString();
            }
            return result;
        }
        /// <summary>
        /// Never returns null. A non-positive or unknown id yields an empty LocationModel.
        /// </summary>
        public async Task<LocationModel> GetById(int id)
        {
            var result = new LocationModel();
            if (id <= 0)
            {
                return result;
            }
            var location = await _locationRepository.Query().FirstOrDefaultAsync(c => c.Id == id);
            if (location == null || location.Id <= 0)
            {
                return result;
            }
            var item = location.ToModel();
            item.LevelType = (int)location.LevelType;

            // Only load parent info if needed and ParentId > 0 (optimization)
            if (location.Level == 2 && location.ParentId > 0)
            {
                var parent = await _locationRepository.Query()
                    .FirstOrDefaultAsync(c => c.Id == location.ParentId);
                if (parent != null && parent.Id > 0)
                {
                    item.ParentName = parent.Name;
                }
            }

            // A level-3 row may hang under a level-2 or a level-1 parent. Example: a ward whose
            // parent 20 is level 2 under city 1 gets ParentName from row 20 and CityName and
            // CityId from row 1. If the ward sits directly under city 1, the city's name fills
            // both CityName and ParentName.
            if (location.Level == 3 && location.ParentId > 0)
            {
                var parent = await _locationRepository.Query()
                    .FirstOrDefaultAsync(c => c.Id == location.ParentId);
                if (parent != null && parent.Id > 0)
                {
                    if (parent.Level == 2)
                    {
                        item.ParentName = parent.Name;
                        if (parent.ParentId > 0)
                        {
                            var city = await _locationRepository.Query()
                                .FirstOrDefaultAsync(c => c.Id == parent.ParentId);
                            if (city != null && city.Id > 0)
                            {
                                item.CityName = city.Name;
                                item.CityId = city.Id;
                            }
                        }
                    }
                    else if (parent.Level == 1)
                    {
                        item.CityName = parent.Name;
                        item.CityId = parent.Id;
                        item.ParentName = parent.Name;
                    }
                }
            }

            return item;
        }
        public async Task<List<LocationItem>> GetByIds(List<int> ids)
        {
            var result = new List<LocationItem>();
            // ids must not be null, since Any on a null list throws. An empty list returns at once
            // without a query. Ids with no matching row are simply absent from the result.
            if (!ids.Any())
            {
                return result;
            }
            return await _locationRepository.Query().Where(c => ids.Contains(c.Id)).Select(c => c.ToItem()).ToListAsync();
        }
        public async Task<BaseResult> Delete(int id, CurrentUser currentUser)
        {
            var result = new BaseResult()
            {
                Result = Result.Success,
            };
            var locationForUpdate = await _locationRepository.Query().FirstOrDefaultAsync(c => c.Id == id);
            if (locationForUpdate == null)
            {
                result.Result = Result.Invalid;
                result.Message = "Không tìm thấy bản ghi yêu cầu";
                return result;
            }

            // Counts rows whose ParentId is this id. Any count above zero blocks the delete.
            var childCount = await _locationRepository.Query().CountAsync(l => l.ParentId == locationForUpdate.Id);
            if (childCount > 0)
            {
                var msg = "";
                // Only levels 1 and 2 get a specific message. A row at any other level that has
                // children returns Invalid with an empty message.
                if (locationForUpdate.Level == 1)
                {
                    msg = "Vui lòng xóa quận/huyện thuộc tỉnh/thành phố này trước";
                }
                else if (locationForUpdate.Level == 2)
                {
                    msg = "Vui lòng xóa phường/xã thuộc quận/huyện này trước";
                }

                result.Result = Result.Invalid;
                result.Message = msg;
                return result;
            }
            try
            {
                // Soft delete: the row stays and is flagged IsDeleted, then written with the
                // caller's user id and name.
                locationForUpdate.IsDeleted = true;
                locationForUpdate = locationForUpdate.UpdateCommonInt(currentUser.UserId, currentUser.UserName);
                await _locationRepository.UpdateAsync(locationForUpdate);
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                // Unlike Create and Update, only ex.Message is returned here, not the full
                // exception text.
                result.Message = ex.Message;
            }
            return result;
        }

        public async Task<List<SugLocationItem>> GetSugLocations(string keyword, SuggestionType sugType,
            int parentId, LocationLevelType? levelType = null)
        {
            return await GetSugLocation(keyword, sugType, parentId, levelType);
        }

        /// <summary>
        /// sugType is not used; the lookup is by id alone.
        /// </summary>
        public async Task<List<SugLocationItem>> GetSugLocationById(SuggestionType sugType, int id)
        {
            return await GetSugById(id);
        }

        private async Task<List<SugLocationItem>> GetSugLocation(string keyword,
            SuggestionType sugType, int parentId = 0, LocationLevelType? levelType = null)
        {
            var level = 0;
            // Maps the suggestion type to a hierarchy level: City is 1, District is 2 and Ward is
            // 3. Any other type returns an empty list without querying.
            switch (sugType)
            {
                case SuggestionType.District:
                    level = 2;
                    break;
                case SuggestionType.Ward:
                    level = 3;
                    break;
                case SuggestionType.City:
                    level = 1;
                    break;
                default:
                    return new List<SugLocationItem>();
            }

            // Build query lazily - will be executed once with ToListAsync
            var query = _locationRepository.Query()
                    .Where(l => l.Level == level);

            if (levelType.HasValue)
            {
                query = query.Where(l => l.LevelType == levelType.Value);
            }

            if (!string.IsNullOrEmpty(keyword))
            {
                // The keyword is trimmed and lowercased before its unsigned form is made. Name is
                // lowercased in the query, while CombinedName and UnsignCombinedName are compared
                // as stored.
                keyword = keyword.Trim().ToLower();
                var unsignKeyword = keyword.Unsigned();
                query = query.Where(x => x.Name.ToLower().Contains(keyword) ||
                                         x.UnsignCombinedName.Contains(unsignKeyword) ||
                                         x.CombinedName.Contains(keyword));
            }

            // Only a positive parentId narrows the query to that parent's children and sorts them
            // by Name. With parentId 0 no ordering is applied.
            if (parentId > 0)
            {
                query = query.Where(x => x.ParentId == parentId)
                    .OrderBy(x => x.Name);
            }

            // The result is capped at 50 rows without a keyword and 15 with one. A keyword of only
            // spaces becomes empty after Trim. Contains("") then matches every row, and the cap is
            // 50.
            var take = string.IsNullOrEmpty(keyword) ? 50 : 15;
            return await query.Take(take).Select(x => x.ToSugItem()).ToListAsync();
        }


        private async Task<List<SugLocationItem>> GetSugById(int id)
        {
            var result = new List<SugLocationItem>();
            if (id <= 0)
            {
                return result;
            }
            // Returns the rows whose Id equals id, capped at 25 and shaped as suggestion items.
            var query = _locationRepository.Query()
                .Where(l => l.Id == id);
            return await query.Take(25).Select(x => x.ToSugItem()).ToListAsync();
        }

        public async Task<PlaceAutocompleteResult> PlaceAutocomplete(string keyword)
        {
            // Passes the keyword with the service's configured API key and an empty string as the
            // third argument.
            return await _googleMapService
                .PlaceAutocomplete(keyword, _apiKey, "");
        }

        public async Task<PlaceDetailResult> PlaceDetail(string placeId)
        {
            var result = new PlaceDetailResult();
            var prediction = await _placePredictionRepository.Query()
                .FirstOrDefaultAsync(p => p.PlaceId == placeId);
            if (prediction != null)
            {
                // A stored prediction whose three ids are all zero carries no usable mapping, so
                // the geocoding call is made as if no prediction existed.
                if (prediction.CityId == 0 && prediction.DistrictId == 0 && prediction.WardId == 0)
                {
                    result = await PlaceDetailFromGoogle(placeId, _apiKey);
                }
                else
                {
                    // The stored ids are used as they are. Names are looked up only for ids above
                    // zero, and a lookup that finds no row leaves that name unset.
                    result.CityId = prediction.CityId;
                    result.DistrictId = prediction.DistrictId;
                    result.WardId = prediction.WardId;
                    if (result.CityId > 0)
                    {
                        var city = await _locationRepository.Query().FirstOrDefaultAsync(c => c.Id == result.CityId);
                        if (city != null && city.Id > 0)
                        {
                            result.City = city.Name;
                        }
                    }

                    if (result.DistrictId > 0)
                    {
                        var district = await _locationRepository.Query().FirstOrDefaultAsync(c => c.Id == result.DistrictId);
                        if (district != null && district.Id > 0)
                        {
                            // The district is reported by its CombinedName, while the city and the
                            // ward use their plain Name.
                            result.District = district.CombinedName;
                        }
                    }

                    if (result.WardId > 0)
                    {
                        var ward = await _locationRepository.Query().FirstOrDefaultAsync(c => c.Id == result.WardId);
                        if (ward != null && ward.Id > 0)
                        {
                            result.Ward = ward.Name;
                        }
                    }
                }
            }
            else
            {
                result = await PlaceDetailFromGoogle(placeId, _apiKey);
            }

            return result;
        }
        public async Task<PlaceDetailResult> PlaceDetailFromGoogle(string placeId, string apiKey)
        {
            var result = new PlaceDetailResult();
            // Builds a geocoding request by place id. The response is fetched as a string and
            // parsed with JObject.
            var url = $"https://maps.googleapis.com/maps/api/geocode/json?place_id={placeId}&key={apiKey}";
            try
            {
                var response = await _httpClient.GetStringAsync(url);
                var data = JObject.Parse(response);
                // Only a status of OK is processed, and only the first entry of results is read.
                if (data["status"].ToString() == "OK")
                {
                    var components = data["results"][0]["address_components"];
                    // Each address component is checked against the three types in this order. A
                    // component with several of them sets only the first match, and a later
                    // component of the same type overwrites an earlier one.
                    foreach (var component in components)
                    {
                        var types = component["types"];
                        if (types.Any(t => t.ToString() == "administrative_area_level_1"))
                        {
                            result.City = component["long_name"].ToString();
                        }
                        else if (types.Any(t => t.ToString() == "administrative_area_level_2"))
                        {
                            result.District = component["long_name"].ToString();
                        }
                        else if (types.Any(t => t.ToString() == "sublocality_level_1"))
                        {
                            result.Ward = component["long_name"].ToString();
                        }
                    }

                    if (!string.IsNullOrEmpty(result.City))
                    {
                        var unsignCity = result.City.Unsigned().Trim();
                        // The city must be level 1 and match either its Name exactly or its
                        // UnsignCombinedName against the unsigned, trimmed city name from the
                        // response.
                        var city = await _locationRepository.Query().FirstOrDefaultAsync(c => c.Level == 1 && (c.Name == result.City || c.UnsignCombinedName == unsignCity));
                        // Each id is set only when the next name down is present. Example: if city
                        // and district are found but the response has no ward name, CityId is set
                        // and DistrictId stays 0. If the response has no district name, CityId
                        // stays 0 even when the city matches.
                        if (city != null && city.Id > 0 && !string.IsNullOrEmpty(result.District))
                        {
                            result.CityId = city.Id;
                            var district = await _locationRepository.Query()
                                .FirstOrDefaultAsync(d => d.ParentId == city.Id && d.Name == result.District);
                            if (district != null && district.Id > 0 && !string.IsNullOrEmpty(result.Ward))
                            {
                                result.DistrictId = district.Id;
                                var ward = await _locationRepository.Query()
                                    .FirstOrDefaultAsync(d => d.ParentId == district.Id && d.Name == result.Ward);
                                if (ward != null && ward.Id > 0)
                                {
                                    result.WardId = ward.Id;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Any status other than OK, including one with no results, returns Invalid
                    // with a fixed message and no names.
                    result.Result = Result.Invalid;
                    result.Message = "Không lấy được dữ liệu";
                }
            }
            catch (Exception ex)
            {
                // HTTP failures, unparsable text and missing JSON members all end here as Error,
                // with the exception's message.
                result.Result = Result.Error;
                result.Message = ex.Message;
            }
            return result;
        }

    }
}
