/*
 * Serves deposit-tracking search and summary endpoints, each limited to the agencies the caller
 * may see. Both actions first call ResolveAgencyScopeAsync, which reads the caller's roles and
 * agency, then pass the resulting id list to IDepositTrackingService. That list is null for a
 * Founder and empty when the user has no agency.
 */
using Soldevel.BackEnd.Infrastructures.Services.Categories;
using Soldevel.BackEnd.Infrastructures.Services.Hr;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Hr
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class DepositTrackingController : ControllerBase
    {
        private readonly IDepositTrackingService _service;
        private readonly IUserService _userService;
        private readonly IAgencyService _agencyService;
        private readonly IUserRoleResolver _roleResolver;

        public DepositTrackingController(IDepositTrackingService service, IUserService userService, IAgencyService agencyService, IUserRoleResolver roleResolver)
        {
            _service = service;
            _userService = userService;
            _agencyService = agencyService;
            _roleResolver = roleResolver;
        }

        [HttpPost("Search")]
        [Authorize(Roles = "DepositTracking.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            // Scope comes from the signed-in user, not from the request body; paging and filters
            // in param are handed to the service as they are.
            var agencyIds = await ResolveAgencyScopeAsync();
            var result = await _service.SearchAsync(param, agencyIds);
            return Ok(result);
        }

        [HttpGet("Summary")]
        [Authorize(Roles = "DepositTracking.Search")]
        public async Task<IActionResult> Summary()
        {
            // Uses the same scope rule as Search, so the summary is computed over the same agency
            // ids the search would list.
            var agencyIds = await ResolveAgencyScopeAsync();
            var result = await _service.GetSummaryAsync(agencyIds);
            return Ok(result);
        }

        /// <summary>
        /// Xác định phạm vi đại lý: 
        /// - User có role "Founder" thì xem toàn bộ
        /// - Các role khác chỉ xem phạm vi đại lý + đại lý con
        /// </summary>
        private async Task<List<int>?> ResolveAgencyScopeAsync()
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            var userRoles = await _roleResolver.GetRolesAsync(currentUser.UserId);
            
            // Chỉ Founder mới xem được toàn bộ
            if (userRoles.Contains("Founder"))
                return null;

            // An agency id of zero or less is treated as no agency; otherwise the scope is
            // whatever id list GetAgencyWithDescendantIdsAsync returns for that agency.
            var userAgencyId = await _userService.GetAgencyIdByIdAsync(currentUser.UserId);
            if (userAgencyId > 0)
            {
                return await _agencyService.GetAgencyWithDescendantIdsAsync(userAgencyId);
            }
            
            return new List<int>(); // Không có agencyId → không có đại lý nào trong phạm vi
        }
    }
}
