/*
 * Reads and edits the set of locations that make up an agency's coverage, with the same role-named
 * permissions and scope rule as the agency endpoints. Each endpoint first rejects an agencyId of 0
 * or less with HTTP 400. Write endpoints then stamp the caller onto the model and reject a caller
 * with no id or user name. Next, IsAgencyInScopeAsync decides access, and only then is the call
 * delegated to IAgencyLocationService. A refused scope check returns HTTP 200 with Result.Error
 * rather than a failure status.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Categories;
using Soldevel.BackEnd.Infrastructures.Services.Categories;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Soldevel.BackEnd.Controllers.Systems
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class AgencyLocationController : ControllerBase
    {
        /// <summary>
        /// The only constructor-injected dependency; the services needed for the scope check are
        /// resolved per call.
        /// </summary>
        private readonly IAgencyLocationService _agencyLocationService;

        public AgencyLocationController(IAgencyLocationService agencyLocationService)
        {
            _agencyLocationService = agencyLocationService;
        }

        /// <summary>
        /// Kiểm tra agencyId có nằm trong phạm vi của user hiện tại không.
        /// </summary>
        private async Task<bool> IsAgencyInScopeAsync(int agencyId)
        {
            // Role, user and agency services come from the request's own service provider, so they
            // share the request scope without being constructor parameters.
            var services = HttpContext.RequestServices;
            var currentUser = UserHelper.GetCurrentUser(User);
            var roles = await services.GetRequiredService<IUserRoleResolver>().GetRolesAsync(currentUser.UserId);
            // Returns true at once for "Founder", without looking up the user's agency.
            if (roles.Contains("Founder"))
                return true; // Thành viên gốc xem tất cả

            var currentAgencyId = await services.GetRequiredService<IUserService>().GetAgencyIdByIdAsync(currentUser.UserId);
            if (currentAgencyId > 0)
            {
                // For example, a user in agency 5 whose hierarchy is [5, 8, 9] may act on agency 8
                // but not on agency 12.
                var allowedIds = await services.GetRequiredService<IAgencyService>().GetAgencyWithDescendantIdsAsync(currentAgencyId);
                return allowedIds.Contains(agencyId);
            }

            // A user with no agency id (0 or less) passes this check. AgencyController's version
            // returns false in that case, so the two checks differ for such users.
            return true;
        }

        [HttpGet("GetAgencyCoverage")]
        [Authorize(Roles = "AgencyLocation.GetAgencyCoverage")]
        public async Task<IActionResult> GetAgencyCoverage(int agencyId)
        {
            if (agencyId <= 0)
            {
                // Rejected before any role or hierarchy lookup is made.
                return BadRequest("AgencyId không hợp lệ");
            }

            if (!await IsAgencyInScopeAsync(agencyId))
            {
                return Ok(new BaseResult
                {
                    Result = Result.Error,
                    Message = "Bạn không có quyền xem phạm vi hoạt động của chi nhánh này"
                });
            }

            var result = await _agencyLocationService.GetAgencyCoverage(agencyId);
            return Ok(result);
        }

        [HttpPost("AddLocation")]
        [Authorize(Roles = "AgencyLocation.AddLocation")]
        public async Task<IActionResult> AddLocation([FromBody] AddLocationsToAgencyModel model)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // This explicit check still runs after ModelState has passed.
            if (model.AgencyId <= 0)
            {
                return BadRequest("AgencyId không hợp lệ");
            }

            var currentUser = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;

            // The user is validated before the scope check, so a request without user claims never
            // reaches the role lookup.
            if (model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
            {
                return BadRequest("Không xác định được người dùng");
            }

            if (!await IsAgencyInScopeAsync(model.AgencyId))
            {
                return Ok(new BaseResult
                {
                    Result = Result.Error,
                    Message = "Bạn không có quyền cập nhật phạm vi hoạt động của chi nhánh này"
                });
            }

            var result = await _agencyLocationService.AddLocationToAgency(model);
            return Ok(result);
        }

        [HttpPost("RemoveLocation")]
        [Authorize(Roles = "AgencyLocation.RemoveLocation")]
        public async Task<IActionResult> RemoveLocation([FromBody] AddLocationsToAgencyModel model)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            if (model.AgencyId <= 0)
            {
                return BadRequest("AgencyId không hợp lệ");
            }

            var currentUser = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;

            if (model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
            {
                return BadRequest("Không xác định được người dùng");
            }

            if (!await IsAgencyInScopeAsync(model.AgencyId))
            {
                return Ok(new BaseResult
                {
                    Result = Result.Error,
                    Message = "Bạn không có quyền cập nhật phạm vi hoạt động của chi nhánh này"
                });
            }

            var result = await _agencyLocationService.RemoveLocationFromAgency(model);
            return Ok(result);
        }

        [HttpGet("GetAvailableLocationsTree")]
        [Authorize(Roles = "AgencyLocation.GetAvailableLocationsTree")]
        public async Task<IActionResult> GetAvailableLocationsTree(int agencyId, int parentId = 0)
        {
            if (agencyId <= 0)
            {
                return BadRequest("AgencyId không hợp lệ");
            }

            if (!await IsAgencyInScopeAsync(agencyId))
            {
                return Ok(new BaseResult
                {
                    Result = Result.Error,
                    Message = "Bạn không có quyền xem phạm vi hoạt động của chi nhánh này"
                });
            }

            var result = await _agencyLocationService.GetAvailableLocationsTree(agencyId, parentId);
            return Ok(result);
        }
    }
}
