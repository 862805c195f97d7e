/*
 * Serves order backlog reports (a summary by group, a summary by agency, and trip detail) and
 * limits non-founder callers to their own agency and its descendants. Each action first resolves
 * the caller's allowed agency ids. An empty list short-circuits to an empty result. A non-null
 * list is written into the request's AgencyIds filter before the service runs. The summaries mark
 * fee figures as shown only for founders.
 */
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Results;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.Categories;
using Soldevel.BackEnd.Infrastructures.Services.Report.Orders;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Controllers.Reports.Orders
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class OrderBacklogController : ControllerBase
    {
        /// <summary>
        /// Runs the backlog queries against the already restricted parameters.
        /// </summary>
        private readonly IOrderBacklogService _service;
        private readonly IAgencyService _agencyService;
        private readonly IUserService _userService;
        private readonly IUserRoleResolver _roleResolver;

        public OrderBacklogController(
            IOrderBacklogService service,
            IAgencyService agencyService,
            IUserService userService,
            IUserRoleResolver roleResolver)
        {
            _service = service;
            _agencyService = agencyService;
            _userService = userService;
            _roleResolver = roleResolver;
        }

        /// <summary>
        /// Returns expanded agency IDs for non-founder users.
        /// Null means no restriction (founder only); a user without an agency gets an empty list,
        /// and the actions then answer with no rows.
        /// </summary>
        private async Task<List<int>> GetCurrentAgencyHierarchyAsync()
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            // Roles come from the resolver for this user id, not from the role claims in the
            // token.
            var roles = await _roleResolver.GetRolesAsync(currentUser.UserId);
            // A founder returns before any agency lookup, so founders need no agency assigned.
            if (roles.Contains("Founder")) return null;

            var agencyId = await _userService.GetAgencyIdByIdAsync(currentUser.UserId);
            // Only a positive agency id is expanded into itself plus its descendants. Zero or a
            // negative id counts as no agency and leads to the empty list below.
            if (agencyId > 0)
                return await _agencyService.GetAgencyWithDescendantIdsAsync(agencyId);
            return new List<int>();
        }

        /// <summary>Lấy tổng hợp tồn đọng theo nhóm</summary>
        [HttpPost("GetSummary")]
        [Authorize(Roles = "OrderBacklog.GetSummary")]
        public async Task<IActionResult> GetSummary([FromBody] SmartTableParam param)
        {
            try
            {
                var allowedIds = await GetCurrentAgencyHierarchyAsync();
                // For a founder, allowedIds?.Count gives null, and null == 0 is false. Founders
                // therefore never hit the empty short-circuit below.
                var isFounder = allowedIds == null;
                if (allowedIds?.Count == 0)
                    return Ok(new OrderBacklogResult());
                if (!isFounder)
                    param = EnsureAgencyFilter(param, allowedIds);

                var result = await _service.GetBacklogSummaryAsync(param);
                // Set after the query, so this overrides whatever the service put there; only
                // founders get true.
                result.ShowFee = isFounder;
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { error = ex.Message });
            }
        }

        /// <summary>Lấy tổng hợp tồn đọng theo đại lý</summary>
        [HttpPost("GetSummaryByAgency")]
        [Authorize(Roles = "OrderBacklog.GetSummary")]
        public async Task<IActionResult> GetSummaryByAgency([FromBody] SmartTableParam param)
        {
            try
            {
                var allowedIds = await GetCurrentAgencyHierarchyAsync();
                var isFounder = allowedIds == null;
                if (allowedIds?.Count == 0)
                    return Ok(new OrderBacklogByAgencyResult());
                if (!isFounder)
                    param = EnsureAgencyFilter(param, allowedIds);

                var result = await _service.GetBacklogSummaryByAgencyAsync(param);
                result.ShowFee = isFounder;
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { error = ex.Message });
            }
        }

        /// <summary>Lấy chi tiết chuyến tồn đọng</summary>
        [HttpPost("GetDetail")]
        [Authorize(Roles = "OrderBacklog.GetSummary")]
        public async Task<IActionResult> GetDetail([FromBody] SmartTableParam param)
        {
            try
            {
                var allowedIds = await GetCurrentAgencyHierarchyAsync();
                // Same scoping as the summaries. The detail result has no fee flag, so nothing is
                // adjusted after the query.
                if (allowedIds?.Count == 0)
                    return Ok(new OrderBacklogDetailResult());
                if (allowedIds != null)
                    param = EnsureAgencyFilter(param, allowedIds);

                var result = await _service.GetBacklogDetailAsync(param);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { error = ex.Message });
            }
        }

        /// <summary>
        /// Forces AgencyIds in the filter to not exceed the allowed list (founder bypasses this).
        /// </summary>
        private static SmartTableParam EnsureAgencyFilter(SmartTableParam param, List<int> allowedIds)
        {
            // Changes the caller's param in place and also returns it. A missing Search or
            // predicate is created so the restriction is always applied.
            if (param.Search == null)
                param.Search = new Search();

            if (param.Search.PredicateObject == null)
            {
                // With no predicate at all, the filter becomes the whole allowed list.
                param.Search.PredicateObject = JObject.FromObject(new { AgencyIds = allowedIds });
            }
            else
            {
                var obj = param.Search.PredicateObject;
                var agencyTok = obj["AgencyIds"];
                // A missing AgencyIds, or one that is not an array (for example a single number),
                // is replaced by the full allowed list.
                if (agencyTok != null && agencyTok.Type == JTokenType.Array)
                {
                    // Elements that cannot convert to integers make this throw, and the calling
                    // action then answers 400.
                    List<int> selected = agencyTok.ToObject<List<int>>();
                    // Example: with allowed [3, 5, 7], a selection of [5, 9] gives [5], while a
                    // selection of [9] gives an empty list.
                    var effective = selected?.Where(id => allowedIds.Contains(id)).ToList();
                    // An empty intersection or an empty selection falls back to every allowed id
                    // instead of matching nothing. Selecting only agencies outside the tree
                    // therefore shows the whole permitted tree.
                    obj["AgencyIds"] = JArray.FromObject(effective != null && effective.Count > 0 ? effective : allowedIds);
                }
                else
                {
                    obj["AgencyIds"] = JArray.FromObject(allowedIds);
                }
            }
            return param;
        }
    }
}
