/*
 * Manages call path versions through ICallPathVersionService: any signed-in user may list them
 * all, while search, lookup, save and delete require the Founder role. CreateOrUpdate stamps the
 * editor from the token. When no id or name is found, it answers 200 with a BaseResult error
 * instead of calling the service.
 */
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Settings;
using Soldevel.BackEnd.Infrastructures.Services.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Systems
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class CallPathVersionController : ControllerBase
    {
        private readonly ICallPathVersionService _callPathVersionService;

        public CallPathVersionController(ICallPathVersionService callPathVersionService)
        {
            _callPathVersionService = callPathVersionService;
        }

        /// <summary>
        /// Listing requires only authentication, since the class-level Authorize names no role.
        /// </summary>
        [HttpGet("GetAll")]
        public async Task<IActionResult> GetAll()
        {
            var result = await _callPathVersionService.GetAllAsync();
            return Ok(result);
        }

        [HttpPost("Search")]
        [Authorize(Roles = "Founder")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            var result = await _callPathVersionService.SearchAsync(param);
            return Ok(result);
        }

        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "Founder")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] CallPathVersionModel model)
        {
            var result = new Lada.Framework.DTO.BaseResult();

            // Invalid model state returns 400 before the user is resolved, so validation errors
            // take precedence over a missing user.
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            var currentUser = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;

            // A user id of 0 or below, or an empty name, counts as no user. The error message
            // echoes both values as they were found.
            if (model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
            {
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = $"Không xác định được người dùng {currentUser.UserId} - {currentUser.UserName} ";
                return Ok(result);
            }

            var serviceResult = await _callPathVersionService.CreateOrUpdateAsync(model);
            return Ok(serviceResult);
        }

        [HttpGet("GetById")]
        [Authorize(Roles = "Founder")]
        public async Task<IActionResult> GetById(int id)
        {
            // There is no null check, so an unknown id reaches the client as whatever the service
            // returns, with status 200.
            var result = await _callPathVersionService.GetByIdAsync(id);
            return Ok(result);
        }

        [HttpDelete("Delete")]
        [Authorize(Roles = "Founder")]
        public async Task<IActionResult> Delete(int id)
        {
            var result = await _callPathVersionService.DeleteAsync(id);
            return Ok(result);
        }
    }
}
