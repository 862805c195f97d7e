/*
 * Exposes role-gated HTTP endpoints to search, read, delete and create or update routes, each
 * forwarding straight to IRouteService and returning its result as 200. Only CreateOrUpdate
 * validates its body and reads the caller's identity, stamping the audit fields before saving.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Soldevel.BackEnd.Infrastructures.Services.Finances;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Ops
{
    [Authorize]
    [Route("api/[controller]")]
    [ApiController]
    public class RouteController : ControllerBase
    {
        private readonly IRouteService _routeService;
        public RouteController(IRouteService routeService)
        {
            _routeService = routeService;
        }
        [Authorize(Roles = "Route.Search")]
        [HttpPost("Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            // No user check is made, so what the search returns depends entirely on the param
            // sent.
            var result = await _routeService.Search(param);
            return Ok(result);
        }
        [Authorize(Roles = "Route.GetById")]
        [HttpGet("GetById")]
        public async Task<IActionResult> GetById(int id)
        {
            var result = await _routeService.GetById(id);
            return Ok(result);
        }
        [Authorize(Roles = "Route.Delete")]
        [HttpDelete("Delete")]
        public async Task<IActionResult> Delete(int id)
        {
            // The id goes to the service unchecked, so 0 or a negative id is not rejected here,
            // and the result is returned as 200 whatever it reports.
            var result = await _routeService.Delete(id);
            return Ok(result);
        }
        [Authorize(Roles = "Route.CreateOrUpdate")]
        [HttpPost("CreateOrUpdate")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] RouteModel routeModel)
        {
            // Data-annotation failures come back as 400 with the ModelState details before any
            // identity lookup.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            // Client-supplied audit values are overwritten with the id and name read from the
            // claims.
            routeModel.UpdatedBy = UserHelper.GetUserId(User!);
            routeModel.UpdatedByUserName = UserHelper.GetUsername(User!);
            // A non-positive id or an empty user name from the claims means the caller can't be
            // identified, so the request is rejected with 400 before reaching the service.
            if (routeModel.UpdatedBy <= 0 || string.IsNullOrEmpty(routeModel.UpdatedByUserName))
            {
                return BadRequest("Không xác d?nh du?c ngu?i dùng");
            }
            var result = await _routeService.CreateOrUpdate(routeModel);
            return Ok(result);
        }
    }
}
