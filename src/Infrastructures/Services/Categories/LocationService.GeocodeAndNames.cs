/*
 * Fills in missing location data and builds address strings. Ward, township and selected rows are
 * geocoded by joining their names with their parent's and grandparent's names, sending that
 * address to the geocoding endpoint through GetLatLngFromAddress, and saving Lat/Long through
 * _locationRepository. A row whose Lat and Long are both 0 counts as not geocoded, which is how
 * each run finds the remaining work. Display names (CombinedName and its unsigned form) and
 * readable full addresses are built the same way, by following ParentId links. The
 * background-style methods handle at most 500 rows per call, so a larger table needs repeated
 * calls.
 */
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.Results.GoogleMap;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Categories
{
    public partial class LocationService : ILocationService
    {
        /// <summary>
        /// Takes up to 500 level-3 ward or township rows still at (0,0). It loads their parents and
        /// grandparents in two bulk queries, then geocodes and saves them one at a time. A ward
        /// whose lookup fails keeps (0,0) and is picked again on the next call.
        /// </summary>
        public async Task UpdateWardLatLong()
        {
            var wardsWithoutLatLong = _locationRepository.Query().Where(l => l.Level == 3 && l.Lat == 0 && l.Long == 0 && (l.Type == LocationType.Ward || l.Type == LocationType.TownShip)).Take(500).ToList();
            if (wardsWithoutLatLong.Any())
            {
                // Every ward parent is fetched as a "district", but a parent can itself be level 1
                // (a province); the check below allows for that case.
                var districtIds = wardsWithoutLatLong.Select(w => w.ParentId).ToList();
                var districts = _locationRepository.Query().Where(d => districtIds.Contains(d.Id)).ToList();
                var cityIds = districts.Select(d => d.ParentId).ToList();
                var cities = _locationRepository.Query().Where(c => cityIds.Contains(c.Id)).ToList();

                foreach (var ward in wardsWithoutLatLong)
                {
                    var district = districts.FirstOrDefault(d => d.Id == ward.ParentId);
                    if (district != null && district.Id > 0)
                    {
                        var city = cities.FirstOrDefault(c => c.Id == district.ParentId);
                        // A level-1 parent needs no city; otherwise the city must have been found.
                        // Example: ward "A", level-2 district "B", city "C" gives "A,B,C"; if "B"
                        // is level 1 the result is "A,B".
                        if ((district.Level == 1 || (city != null && city.Id > 0)) && ward.Id > 0 && district.Id > 0)
                        {
                            string address = district.Level == 1
                                ? $"{ward.Name},{district.Name}"
                                : $"{ward.Name},{district.Name},{city.Name}";
                            // There is no try/catch here, so an exception from the HTTP call ends
                            // the loop and the remaining wards wait for a later call.
                            var getLatLonResult = await GetLatLngFromAddress(address);
                            if (getLatLonResult.Result == Result.Success)
                            {
                                ward.Lat = getLatLonResult.Latitude;
                                ward.Long = getLatLonResult.Longitude;
                                await UpdateWardLatLong(ward);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Passes all the distance work, with the same API key, to _googleMapService.
        /// </summary>
        public async Task UpdateEndPointsDistance()
        {
            await _googleMapService.UpdateEndPointsDistance(_apiKey);
        }

        /// <summary>
        /// Recomputes both name fields for up to 500 ward or township rows that are missing either
        /// one, saving each row separately.
        /// </summary>
        public async Task UpdateCombinedName()
        {
            var locationsWithoutCombinedName = _locationRepository.Query().Where(l => (string.IsNullOrEmpty(l.CombinedName) || string.IsNullOrEmpty(l.UnsignCombinedName)) && (l.Type == LocationType.Ward || l.Type == LocationType.TownShip)).Take(500).ToList();
            if (locationsWithoutCombinedName.Any())
            {
                foreach (var locationForUpdate in locationsWithoutCombinedName)
                {
                    locationForUpdate.CombinedName = await GetCombinedName(locationForUpdate);
                    // Unsigned() runs only on a non-empty name. An empty CombinedName stores "" in
                    // both fields, so the row still matches the filter on the next run.
                    locationForUpdate.UnsignCombinedName = !string.IsNullOrEmpty(locationForUpdate.CombinedName) ? locationForUpdate.CombinedName.Unsigned() : "";
                    locationForUpdate.UpdateCommonInt();
                    await _locationRepository.UpdateAsync(locationForUpdate);
                }
            }
        }

        /// <summary>
        /// Batch cập nhật latlong cho nhiều địa chỉ theo danh sách IDs
        /// </summary>
        public async Task<BaseResult> BatchUpdateLatLong(List<int> ids)
        {
            // The result starts as Success and only empty input turns it into Error. Geocoding
            // failures are reported only as counts in Message.
            var result = new BaseResult { Result = Result.Success };

            if (ids == null || !ids.Any())
            {
                result.Result = Result.Error;
                result.Message = "Không có bản ghi nào được chọn";
                return result;
            }

            // Lấy danh sách locations cần update (chỉ lấy những cái chưa có lat/long)
            var locations = await _locationRepository.Query()
                .Where(l => ids.Contains(l.Id) && l.Lat == 0 && l.Long == 0)
                .ToListAsync();

            // Either every id already has coordinates or none of them exists; both cases return
            // Success.
            if (!locations.Any())
            {
                result.Message = "Tất cả bản ghi đã có tọa độ";
                return result;
            }

            // Lấy thông tin parent và grandparent để tạo địa chỉ đầy đủ
            var parentIds = locations.Select(l => l.ParentId).Distinct().ToList();
            var parents = await _locationRepository.Query()
                .Where(l => parentIds.Contains(l.Id))
                .ToListAsync();

            // Grandparents matter only for level-2 parents, because a level-1 parent already gives
            // a complete two-part address. The query is skipped when there are none.
            var grandParentIds = parents.Where(p => p.Level == 2).Select(p => p.ParentId).Distinct().ToList();
            var grandParents = grandParentIds.Any()
                ? await _locationRepository.Query().Where(l => grandParentIds.Contains(l.Id)).ToListAsync()
                : new List<Location>();

            // Each loop pass increments exactly one of these counters, so updated + failed always
            // equals locations.Count.
            int updated = 0;
            int failed = 0;

            foreach (var location in locations)
            {
                try
                {
                    string address;

                    // Only this branch adds Prefix and the country suffix; the other branches join
                    // bare names with commas.
                    if (location.Level == 1)
                    {
                        // Tỉnh: "Tỉnh X, Việt Nam"
                        address = $"{location.Prefix} {location.Name}, Việt Nam";
                    }
                    else
                    {
                        // Lấy parent
                        var parent = parents.FirstOrDefault(p => p.Id == location.ParentId);
                        // A parent missing from the database makes an address impossible, so the
                        // row counts as failed and is not sent to the API.
                        if (parent == null)
                        {
                            failed++;
                            continue;
                        }

                        if (parent.Level == 1)
                        {
                            // Có parent là tỉnh: "Phường X,Tỉnh Y"
                            address = $"{location.Name},{parent.Name}";
                        }
                        else
                        {
                            // Có grandparent: "Phường X, Huyện Y, Tỉnh Z"
                            var grandParent = grandParents.FirstOrDefault(g => g.Id == parent.ParentId);
                            // If the grandparent is not found, the address falls back to the
                            // two-part form instead of failing.
                            address = grandParent != null
                                ? $"{location.Name},{parent.Name},{grandParent.Name}"
                                : $"{location.Name},{parent.Name}";
                        }
                    }

                    // Geocoding
                    var geocodeResult = await GetLatLngFromAddress(address);
                    // A (0,0) answer is rejected as well, because (0,0) is the marker for "not
                    // geocoded" and saving it would change nothing.
                    if (geocodeResult.Result == Result.Success && 
                        (geocodeResult.Latitude != 0 || geocodeResult.Longitude != 0))
                    {
                        location.Lat = geocodeResult.Latitude;
                        location.Long = geocodeResult.Longitude;
                        location.UpdateCommonInt();
                        await _locationRepository.UpdateAsync(location);
                        updated++;
                    }
                    else
                    {
                        failed++;
                    }
                }
                catch
                {
                    failed++;
                }
            }

            // Example: 10 rows, 7 updated and 3 failed gives the count "7/10", followed by the
            // failure clause with 3. The clause is left out when failed is 0.
            result.Message = $"Cập nhật thành công {updated}/{locations.Count} bản ghi" + 
                           (failed > 0 ? $", {failed} bản ghi thất bại" : "");
            return result;
        }

        /// <summary>
        /// Returns "" for a null location, a non-positive Id, any level other than 1–3, or a
        /// level-2 row whose parent cannot be loaded.
        /// </summary>
        private async Task<string> GetCombinedName(Location location)
        {
            string result = "";
            if (location != null && location.Id > 0)
            {
                switch (location.Level)
                {
                    case 1: //cấp tỉnh
                    case 3: //cấp xã
                        // Levels 1 and 3 use only their own Prefix and Name, for example Prefix
                        // "P" and Name "N" give "P N".
                        result = $"{location.Prefix} {location.Name}";
                        break;
                    case 2: //cấp huyện
                        if (location.ParentId > 0)
                        {
                            // This is one extra query per level-2 row. The parent part is joined
                            // with " - ", so the result looks like "P N - PP PN".
                            var parent = await _locationRepository.Query().FirstOrDefaultAsync(c => c.Id == location.ParentId);
                            if (parent != null && parent.Id > 0)
                            {
                                result = $"{location.Prefix} {location.Name} - {parent.Prefix} {parent.Name}";
                            }
                        }
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// A blank or whitespace address returns Error without any HTTP request.
        /// </summary>
        public async Task<LatLongResult> GeocodeAddress(string fullAddress)
        {
            if (string.IsNullOrWhiteSpace(fullAddress))
            {
                return new LatLongResult { Result = Result.Error, Message = "Địa chỉ trống" };
            }

            return await GetLatLngFromAddress(fullAddress);
        }

        private async Task<LatLongResult> GetLatLngFromAddress(string address)
        {
            var result = new LatLongResult();
            // EscapeDataString encodes the commas and spaces in the address so the query string
            // stays valid.
            var apiUrl = $"{GeocodingBaseUrl}?address={Uri.EscapeDataString(address)}&key={_apiKey}";
            var response = await _httpClient.GetAsync(apiUrl);
            // A non-2xx HTTP status becomes Error with the response's reason phrase.
            if (!response.IsSuccessStatusCode)
            {
                result.Result = Result.Error;
                result.Message = $"Failed to get latlng from Google Maps Geocoding API: {response.ReasonPhrase}";
                return result;
            }
            var responseData = await response.Content.ReadAsStringAsync();
            var geocodingResponse = JsonConvert.DeserializeObject<GoogleMapsGeocodingResponse>(responseData);
            // A Status other than "OK" and an "OK" reply with an empty Results array are both
            // treated as errors.
            if (geocodingResponse.Status != "OK" || geocodingResponse.Results.Length == 0)
            {
                result.Result = Result.Error;
                result.Message = "Failed to get latlng from Google Maps Geocoding API.";
                return result;
            }
            // Only the first candidate is used; any other matches are ignored.
            var location = geocodingResponse.Results[0].Geometry.Location;

            // Result is set only on the error paths, so a success here reports whatever Result
            // value a new LatLongResult starts with.
            result.Latitude = location.Lat;
            result.Longitude = location.Lng;
            return result;
        }

        /// <summary>
        /// Called once per geocoded ward by the parameterless batch method. If the row is not found
        /// or its Id is not positive, nothing is saved.
        /// </summary>
        private async Task UpdateWardLatLong(Location ward)
        {
            var storedWard = _locationRepository.Query().FirstOrDefault(w => ward.Id == w.Id);
            if (storedWard != null && storedWard.Id > 0)
            {
                storedWard.Lat = ward.Lat;
                storedWard.Long = ward.Long;
                storedWard.UpdateCommonInt();
                // The entity passed to UpdateAsync is the caller's ward object, not storedWard;
                // the copied fields on storedWard are only persisted if both refer to the same
                // tracked instance.
                await _locationRepository.UpdateAsync(ward);
            }
        }

        /// <summary>
        /// Asks the directions endpoint for a route and returns the first leg of the first route as
        /// a number (Value) and as display text (Text). A non-2xx HTTP status or a Status other
        /// than "OK" becomes Error.
        /// </summary>
        private async Task<DistanceResult> GetDistance(string origin, string destination)
        {
            var result = new DistanceResult();
            var apiUrl = $"{BaseUrl}?origin={origin}&destination={destination}&key={_apiKey}";
            var response = await _httpClient.GetAsync(apiUrl);
            if (!response.IsSuccessStatusCode)
            {
                result.Result = Result.Error;
                result.Message = "Failed to get distance from Google Maps API: " + response.ReasonPhrase;
                return result;
            }
            var responseData = await response.Content.ReadAsStringAsync();
            var directionsResponse = JsonConvert.DeserializeObject<GoogleMapsApiResponse>(responseData);
            if (directionsResponse.Status != "OK")
            {
                result.Result = Result.Error;
                result.Message = "Failed to get distance from Google Maps API: " + directionsResponse.Status;
                return result;
            }
            result.Distance = directionsResponse.Routes[0].Legs[0].Distance.Value;
            result.DistaceText = directionsResponse.Routes[0].Legs[0].Distance.Text;    
            return result;
        }

        /// <summary>
        /// Works like the ward helper above, but for EndPoints distance fields. An endpoint that is
        /// not found or has a non-positive Id is silently skipped.
        /// </summary>
        private async Task UpdateEndPointsDistance(Lada.Framework.Data.Domains.Categories.EndPoints endPoints)
        {
            var storedEndPoint = _endPointsRepository.Query().FirstOrDefault(w => endPoints.Id == w.Id);
            if (storedEndPoint != null && storedEndPoint.Id > 0)
            {
                storedEndPoint.Distance = endPoints.Distance;
                storedEndPoint.DistanceText = endPoints.DistanceText;
                storedEndPoint.UpdateCommonInt();
                // The argument passed in, not storedEndPoint, is what goes to UpdateAsync, so the
                // field copies above only matter if both are the same tracked entity.
                await _endPointsRepository.UpdateAsync(endPoints);
            }
        }

        /// <summary>
        /// Builds a readable address joined with ", ", from the given row up to its province. Each
        /// missing ancestor falls back to the shorter string, and an unknown level returns "".
        /// </summary>
        public async Task<string> GetFullAddress(int id, int level)
        {
            string address = "";
            // These start as empty objects but are replaced by query results that can be null; the
            // null checks below guard that.
            Location location = new Location();
            Location district = new Location();
            Location ward = new Location();

           
            switch (level)
            {
                case 1: //tỉnh
                    location = await _locationRepository.Query().Where(l => l.Id == id).FirstOrDefaultAsync();
                    address += location?.Name ?? "";
                    break;
                case 2: //huyện
                    district = await _locationRepository.Query().Where(l => l.Id == id).FirstOrDefaultAsync();
                    if (district != null)
                    {
                        address = district?.Name ?? "";
                        // Example: district "D" under province "P" gives "D, P". If the province
                        // row is missing the result stays "D".
                        if (district?.ParentId > 0)
                        {
                            location = await _locationRepository.Query().Where(l => l.Id == district.ParentId).FirstOrDefaultAsync();
                            if (location != null)
                            {
                                address = district.Name + ", " + location.Name;
                            }
                        }
                    }
                    break;
                case 3://xã
                    ward = await _locationRepository.Query().Where(l => l.Id == id).FirstOrDefaultAsync();
                    if (ward != null)
                    {
                        address = ward?.Name ?? "";
                        if (ward?.ParentId > 0)
                        {
                            // A NoneDistrict ward has its province as its direct parent, so only
                            // one lookup is needed. Other wards go through their district first.
                            if (ward.LevelType == LocationLevelType.NoneDistrict)
                            {
                                location = await _locationRepository.Query().Where(l => l.Id == ward.ParentId).FirstOrDefaultAsync();
                                if (location != null)
                                {
                                    address = ward.Name + ", " + location.Name;
                                }
                            }
                            else
                            {
                            // Example: ward "W", district "D", province "P" gives "W, D, P". If
                            // the province is missing it gives "W, D", and if the district is
                            // missing it gives "W".
                            district = await _locationRepository.Query().Where(l => l.Id == ward.ParentId).FirstOrDefaultAsync();
                            if (district != null)
                            {
                                address = ward.Name + ", " + district.Name;
                                if (district.ParentId > 0)
                                {
                                    location = await _locationRepository.Query().Where(l => l.Id == district.ParentId).FirstOrDefaultAsync();
                                    if (location != null)
                                    {
                                        address = ward.Name + ", " + district.Name + ", " + location.Name;
                                    }
                                }
                            }
                        }
                        }
                    }
                    break;
            }           
           
            return address;
        }
       
    }
}
