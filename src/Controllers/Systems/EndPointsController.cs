/*
 * Exposes endpoint records through IEndPointsService: search, lookup, save, delete and an
 * AutoGenerate action. Each is behind its own EndPoints.* role on top of the class-level sign-in
 * requirement. Save stamps the editor from the token, while Delete and AutoGenerate hand the whole
 * current-user object to the service. Every service result is returned as 200.
 */
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Categories;
using Soldevel.BackEnd.Infrastructures.Services.Categories;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Systems
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class EndPointsController : ControllerBase
    {
        private readonly IEndPointsService _endPointsService;

        public EndPointsController(IEndPointsService endPointsService)
        {
            _endPointsService = endPointsService;
        }

        [HttpPost("Search")]
        [Authorize(Roles = "EndPoints.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            var result = await _endPointsService.Search(param);
            return Ok(result);
        }

        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "EndPoints.CreateOrUpdate")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] EndPointsModel endPointsModel)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var currentUser = UserHelper.GetCurrentUser(User);
            endPointsModel.UpdatedBy = currentUser.UserId;
            endPointsModel.UpdatedByUserName = currentUser.UserName;

            // A missing user here returns 400, whereas the call path controllers return a 200
            // error body.
            if (endPointsModel.UpdatedBy <= 0 || string.IsNullOrEmpty(endPointsModel.UpdatedByUserName))
            {
                return BadRequest("Không xác định được người dùng");
            }

            var result = await _endPointsService.CreateOrUpdate(endPointsModel);

            return Ok(result);
        }

        [HttpGet("GetById")]
        [Authorize(Roles = "EndPoints.GetById")]
        public async Task<IActionResult> GetById(int id)
        {
            // The service result is returned as 200 without a null check.
            var result = await _endPointsService.GetById(id);

            return Ok(result);
        }

        [HttpDelete("Delete")]
        [Authorize(Roles = "EndPoints.Delete")]
        public async Task<IActionResult> Delete(int id)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            // Only a null user is rejected; a user with id 0 or no name still reaches the service.
            if (currentUser == null)
            {
                return BadRequest("Không xác định được người dùng");
            }

            var result = await _endPointsService.Delete(id, currentUser);
            return Ok(result);
        }

        [HttpPost("AutoGenerate")]
        [Authorize(Roles = "EndPoints.AutoGenerate")]
        public async Task<IActionResult> AutoGenerate()
        {
            // The current user is passed on without any check, so the service receives whatever
            // the token yields.
            var currentUser = UserHelper.GetCurrentUser(User);

            var result = await _endPointsService.AutoGenerate(currentUser);

            return Ok(result);
        }
    }
}
