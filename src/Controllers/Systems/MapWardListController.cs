/*
 * Serves the map ward list feature under api/map-ward-list, delegating every read and write to
 * IMapWardListService. Read endpoints need the MapWardList.View role and write endpoints
 * MapWardList.Manage, while nav-permissions needs only a signed-in user and reports which of those
 * the user holds. Writes pass the caller's id and name from claims and return a Warning result
 * when no valid user id is found.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;
using Soldevel.BackEnd.Infrastructures.DTO.Categories;
using Soldevel.BackEnd.Infrastructures.Services.Categories;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Controllers.Systems
{
    [Route("api/map-ward-list")]
    [ApiController]
    [Authorize]
    public class MapWardListController : ControllerBase
    {
        private readonly IMapWardListService _service;
        private readonly IUserRoleResolver _roleResolver;

        public MapWardListController(IMapWardListService service, IUserRoleResolver roleResolver)
        {
            _service = service;
            _roleResolver = roleResolver;
        }

        [HttpGet("nav-permissions")]
        public async Task<IActionResult> GetNavPermissions()
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            // Roles are fetched through the resolver by user id rather than read from the token,
            // then Resolve reduces them to two flags returned as canView and canManage.
            var roles = await _roleResolver.GetRolesAsync(currentUser.UserId);
            var nav = MapWardListNavPermissions.Resolve(roles);
            return Ok(new
            {
                canView = nav.CanView,
                canManage = nav.CanManage
            });
        }

        [HttpGet("lists")]
        [Authorize(Roles = "MapWardList.View")]
        public async Task<IActionResult> GetLists()
        {
            var result = await _service.GetLists();
            return Ok(result);
        }

        [HttpGet("get-by-id")]
        [Authorize(Roles = "MapWardList.View")]
        public async Task<IActionResult> GetById([FromQuery] int id)
        {
            var result = await _service.GetById(id);
            // A null from the service becomes 404; any other result is returned unchanged.
            if (result == null)
            {
                return NotFound();
            }

            return Ok(result);
        }

        [HttpGet("provinces")]
        [Authorize(Roles = "MapWardList.View")]
        public async Task<IActionResult> GetProvinces()
        {
            var result = await _service.GetProvinces();
            return Ok(result);
        }

        [HttpGet("wards")]
        [Authorize(Roles = "MapWardList.View")]
        public async Task<IActionResult> GetWards([FromQuery] int provinceId)
        {
            var result = await _service.GetWards(provinceId);
            // The same null-to-404 rule applies when the province id gives no ward list.
            if (result == null)
            {
                return NotFound();
            }

            return Ok(result);
        }

        [HttpPost("create-or-update")]
        [Authorize(Roles = "MapWardList.Manage")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] MapWardListModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            // A missing user comes back as 200 with a Warning result, not 401, so clients have to
            // check Result.
            if (currentUser.UserId <= 0)
            {
                return Ok(new BaseResult { Result = Result.Warning, Message = "Không xác định được người dùng. Hãy đăng nhập lại." });
            }

            var result = await _service.CreateOrUpdate(model, currentUser.UserId, currentUser.UserName);
            return Ok(result);
        }

        [HttpDelete("delete")]
        [Authorize(Roles = "MapWardList.Manage")]
        public async Task<IActionResult> Delete([FromQuery] int id)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser.UserId <= 0)
            {
                return Ok(new BaseResult { Result = Result.Warning, Message = "Không xác định được người dùng. Hãy đăng nhập lại." });
            }

            // The caller's id and name go to the service along with the id to delete.
            var result = await _service.Delete(id, currentUser.UserId, currentUser.UserName);
            return Ok(result);
        }
    }
}
