/*
 * Declares the contract for location records: paged search, create-or-update, delete, and lookups
 * by one id or a list of ids. Suggestion lists are filtered by keyword, suggestion type, parent id
 * and an optional level. It also covers full-address building, geocoding and place lookups, bulk
 * maintenance jobs, and imports from an Excel stream or a connection string.
 */
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.Results.GoogleMap.PlaceAutocomplete;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Categories;

namespace Soldevel.BackEnd.Infrastructures.Services.Categories
{
    public interface ILocationService
    {
        public Task<SmartTableResult<LocationItem>> Search(SmartTableParam param);
        public Task<LocationResult> CreateOrUpdate(LocationModel model);
        /// <summary>
        /// levelType defaults to null, so callers may omit it, but keyword, sugType and parentId
        /// must always be passed.
        /// </summary>
        public Task<List<SugLocationItem>> GetSugLocations(
            string keyword,
            SuggestionType sugType,
            int parentId,
            LocationLevelType? levelType = null);
        public Task<List<SugLocationItem>> GetSugLocationById(
            SuggestionType sugType,
            int id);
        public Task<LocationModel> GetById(int id);
        public Task<List<LocationItem>> GetByIds(List<int> ids);
        public Task<BaseResult> Delete(int id, CurrentUser currentUser);
        /// <summary>
        /// Overloaded: this one returns a single string for one id, and the next returns
        /// FullAddressItem entries for a list of ids; both take the same level argument.
        /// </summary>
        Task<string> GetFullAddress(int id, int level);
        Task<List<FullAddressItem>> GetFullAddress(List<int> ids, int level);
        /// <summary>
        /// These three calls take no arguments and return a bare Task, so a caller gets no result
        /// object back, only completion.
        /// </summary>
        Task UpdateWardLatLong();
        Task UpdateEndPointsDistance();
        Task UpdateCombinedName();
        Task<PlaceAutocompleteResult> PlaceAutocomplete(string keyword);
        Task<PlaceDetailResult> PlaceDetail(string placeId);
        Task<BaseResult> ImportFromWelmelia(string welmeliaConnectionString);
        Task<BaseResult> ImportFromExcel(Stream fileStream, string fileName);
        Task<BaseResult> BatchUpdateLatLong(List<int> ids);
        Task<Lada.Framework.DTO.Results.GoogleMap.LatLongResult> GeocodeAddress(string fullAddress);
    }
}
