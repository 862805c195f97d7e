/*
 * Serves call path records through ICallPathService. Any signed-in user can read all paths,
 * optionally narrowed by version and build; search, lookup, save, delete and copy between versions
 * need the Founder role. Save and copy both resolve the current user from the token and refuse to
 * proceed when no id or name is found. Those refusals come back as HTTP 200 with a BaseResult set
 * to Result.Error, so clients must check the body, while model validation failures still return
 * 400.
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
    public class CallPathController : ControllerBase
    {
        private readonly ICallPathService _callPathService;

        public CallPathController(ICallPathService callPathService)
        {
            _callPathService = callPathService;
        }

        /// <summary>
        /// This action needs no role, only a signed-in user. Version and build are optional and go
        /// to the service as given, null when omitted.
        /// </summary>
        [HttpGet("GetAll")]
        public async Task<IActionResult> GetAll([FromQuery] string version = null, [FromQuery] string build = null)
        {
            var result = await _callPathService.GetAllAsync(version, build);
            return Ok(result);
        }

        [HttpPost("Search")]
        [Authorize(Roles = "Founder")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            var result = await _callPathService.SearchAsync(param);
            return Ok(result);
        }

        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "Founder")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] CallPathModel callPathModel)
        {
            // The result is built up front but returned only when the user check fails; the
            // success path returns the service's own result.
            var result = new Lada.Framework.DTO.BaseResult();

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var currentUser = UserHelper.GetCurrentUser(User);
            // Audit fields come from the token, overriding anything the client put in the body.
            callPathModel.UpdatedBy = currentUser.UserId;
            callPathModel.UpdatedByUserName = currentUser.UserName;

            if (callPathModel.UpdatedBy <= 0 || string.IsNullOrEmpty(callPathModel.UpdatedByUserName))
            {
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = $"Không xác định được người dùng {currentUser.UserId} - {currentUser.UserName} ";
                return Ok(result);
            }

            var serviceResult = await _callPathService.CreateOrUpdateAsync(callPathModel);
            return Ok(serviceResult);
        }

        [HttpGet("GetById")]
        [Authorize(Roles = "Founder")]
        public async Task<IActionResult> GetById(int id)
        {
            // The service result is returned as 200 without a null check, so an unknown id is not
            // turned into 404 here.
            var result = await _callPathService.GetByIdAsync(id);
            return Ok(result);
        }

        [HttpPost("CopyToVersion")]
        [Authorize(Roles = "Founder")]
        public async Task<IActionResult> CopyToVersion([FromBody] Soldevel.BackEnd.Infrastructures.DTO.Models.Settings.CopyCallPathRequest request)
        {
            var result = new Lada.Framework.DTO.BaseResult();
            
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser.UserId <= 0 || string.IsNullOrEmpty(currentUser.UserName))
            {
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = $"Không xác định được người dùng {currentUser.UserId} - {currentUser.UserName}";
                return Ok(result);
            }

            // The user goes in as separate arguments instead of being stamped on a model. The
            // source and target version ids pass through unchecked.
            var serviceResult = await _callPathService.CopyToVersionAsync(request.SourceVersionId, request.TargetVersionId, currentUser.UserId, currentUser.UserName);
            return Ok(serviceResult);
        }

        [HttpDelete("Delete")]
        [Authorize(Roles = "Founder")]
        public async Task<IActionResult> Delete(int id)
        {
            var result = await _callPathService.DeleteAsync(id);

            return Ok(result);
        }
    }
}
