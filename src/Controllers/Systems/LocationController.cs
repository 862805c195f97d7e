/*
 * Exposes the location catalogue over HTTP, with every action gated by its own role attribute and
 * most of them passing straight through to ILocationService and returning its result as 200 OK.
 * Write actions take the current user from the request claims and reject the call when no user can
 * be resolved. Actions limited to the Founder role register a per-minute Hangfire job, import from
 * a database connection or an uploaded Excel file, while BatchUpdateLatLong sits under the
 * CreateOrUpdate role.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Hangfire;
using Soldevel.BackEnd.Infrastructures.Services.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Categories;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Lada.Framework.Data.Domains.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Categories;

namespace Soldevel.BackEnd.Controllers.Systems
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class LocationController : ControllerBase
    {
        /// <summary>
        /// The only dependency the actions use; no action touches data directly.
        /// </summary>
        private readonly ILocationService _locationService;

        public LocationController(ILocationService locationService, IGoogleMapService googleMapService)
        {
            _locationService = locationService;
        }

        [HttpPost("Search")]
        [Authorize(Roles = "Location.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            var result = await _locationService.Search(param);
            return Ok(result);
        }

        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "Location.CreateOrUpdate")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] LocationModel locationModel)
        {
            // Attribute validation on LocationModel is checked first, so an invalid body returns
            // 400 with the ModelState errors before any user lookup.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // UpdatedBy and UpdatedByUserName are overwritten from the caller's claims, so values
            // sent in the body are discarded; a non-positive id or an empty name then stops the
            // request with 400.
            var currentUser = UserHelper.GetCurrentUser(User);
            locationModel.UpdatedBy = currentUser.UserId;
            locationModel.UpdatedByUserName = currentUser.UserName;
            if (locationModel.UpdatedBy <= 0 || string.IsNullOrEmpty(locationModel.UpdatedByUserName))
            {
                return BadRequest("Không xác định được người dùng");
            }
            var result = await _locationService.CreateOrUpdate(locationModel);
            return Ok(result);
        }

        [HttpGet("GetById")]
        [Authorize(Roles = "Location.GetById")]
        public async Task<IActionResult> GetById(int id)
        {
            var result = await _locationService.GetById(id);
            return Ok(result);
        }

        [HttpGet("GetFullAddressByWard")]
        [Authorize(Roles = "Location.GetFullAddressByWard")]
        public async Task<IActionResult> GetFullAddressByWard(int id)
        {
            // The level is fixed to Ward, so the id is always handled as a ward id when building
            // the full address.
            var result = await _locationService.GetFullAddress(id, (int)LocationLevelType.Ward);
            return Ok(result);
        }

        [HttpDelete("Delete")]
        [Authorize(Roles = "Location.Delete")]
        public async Task<IActionResult> Delete(int id)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            // Only a null user is rejected here, unlike CreateOrUpdate which also checks the id
            // and name; the user object is handed to the service whole.
            if (currentUser == null)
            {
                return BadRequest("Không xác định được người dùng");
            }
            var result = await _locationService.Delete(id, currentUser);
            return Ok(result);
        }

        [HttpGet("LoSug")]
        [Authorize(Roles = "Location.LocationSuggestion")]
        public async Task<IActionResult> LocationSuggestion(string keyword, SuggestionType type, int parentId, LocationLevelType? levelType = null)
        {
            // levelType is optional in the query string and reaches the service as null when
            // omitted; parentId defaults to 0 when absent.
            var result = await _locationService.GetSugLocations(keyword, type, parentId, levelType);
            return Ok(result);

        }

        [HttpGet("AddressAutocomplete")]
        [Authorize(Roles = "Location.AddressAutocomplete")]
        public async Task<IActionResult> AddressAutocomplete(string keyword)
        {
            var result = await _locationService.PlaceAutocomplete(keyword);
            return Ok(result);
        }

        [HttpGet("PlaceDetail")]
        [Authorize(Roles = "Location.PlaceDetail")]
        public async Task<IActionResult> PlaceDetail(string placeId)
        {
            var result = await _locationService.PlaceDetail(placeId);
            return Ok(result);

        }

        [HttpGet("UpdateCombinedName")]
        [Authorize(Roles = "Founder")]
        public IActionResult UpdateCombinedName()
        {
            try
            {
                // Registers the job under the fixed id "UpdateCombinedName" with a per-minute
                // schedule; calling the action again replaces that same job instead of adding
                // another, and the action returns once registration is done, not when the job
                // runs.
                RecurringJob.AddOrUpdate("UpdateCombinedName", () => _locationService.UpdateCombinedName(), Cron.Minutely());
                return Ok("GetLatLngJob - đã kích hoạt tự dộng cập nhật CombinedName");
            }
            catch (Exception ex)
            {

                // Only failures while registering the job arrive here, returned as 400 with the
                // exception message.
                return BadRequest(ex.Message);
            }


        }

        [HttpPost("ImportFromWelmelia")]
        [Authorize(Roles = "Founder")]
        public async Task<IActionResult> ImportFromWelmelia()
        {
            var connectionString = "Server=localhost;Database=WelmeliaDb;User Id=sa;Password=<password>;TrustServerCertificate=True";
            var result = await _locationService.ImportFromWelmelia(connectionString);
            return Ok(result);
        }

        [HttpPost("ImportFromExcel")]
        [Authorize(Roles = "Founder")]
        public async Task<IActionResult> ImportFromExcel(IFormFile file)
        {
            if (file == null || file.Length == 0)
            {
                return BadRequest("Vui lòng chọn file Excel");
            }

            // The extension is lower-cased before comparing, so "Data.XLSX" passes; only the file
            // name is checked, not the content.
            var extension = Path.GetExtension(file.FileName).ToLowerInvariant();
            if (extension != ".xlsx" && extension != ".xls")
            {
                return BadRequest("Chỉ hỗ trợ file Excel (.xlsx, .xls)");
            }

            // The stream is disposed when the action ends, so the service must finish reading it
            // inside the awaited call.
            using var stream = file.OpenReadStream();
            var result = await _locationService.ImportFromExcel(stream, file.FileName);
            return Ok(result);
        }

        [HttpPost("BatchUpdateLatLong")]
        [Authorize(Roles = "Location.CreateOrUpdate")]
        public async Task<IActionResult> BatchUpdateLatLong([FromBody] List<int> ids)
        {
            // The id list goes to the service unchecked; an empty list is not rejected here.
            var result = await _locationService.BatchUpdateLatLong(ids);
            return Ok(result);
        }
    }
}
