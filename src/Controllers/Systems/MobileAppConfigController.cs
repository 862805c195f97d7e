/*
 * Reads and saves the mobile app gate configuration through IMobileAppGateService, with each
 * action guarded by its own AppConfig role instead of a single shared one. Save checks the model
 * first, then the caller's identity; both failures come back as a 200 OK carrying a Failed
 * BaseResult, not a 400.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.AppConfig;
using Soldevel.BackEnd.Infrastructures.Services.Settings;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Systems
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class MobileAppConfigController : ControllerBase
    {
        private readonly IMobileAppGateService _mobileAppGateService;

        public MobileAppConfigController(IMobileAppGateService mobileAppGateService)
        {
            _mobileAppGateService = mobileAppGateService;
        }

        [HttpGet("Get")]
        [Authorize(Roles = "AppConfig.GetById")]
        public async Task<IActionResult> Get()
        {
            // Takes no id; which configuration is loaded is left to the service.
            MobileAppGateModel result = await _mobileAppGateService.GetAsync();
            return Ok(result);
        }

        [HttpPost("Save")]
        [Authorize(Roles = "AppConfig.CreateOrUpdate")]
        public async Task<IActionResult> Save([FromBody] MobileAppGateModel model)
        {
            if (!ModelState.IsValid)
            {
                // Returned as 200 with a Failed result so clients read the outcome from the result
                // field in every case.
                return Ok(new BaseResult
                {
                    Result = Result.Failed,
                    Message = "Dữ liệu cấu hình không hợp lệ"
                });
            }

            CurrentUser currentUser = UserHelper.GetCurrentUser(User);
            // Only the id is checked here; an empty user name is still passed through to the
            // service.
            if (currentUser.UserId <= 0)
            {
                return Ok(new BaseResult
                {
                    Result = Result.Failed,
                    Message = "Không xác định được người dùng"
                });
            }

            BaseResult result = await _mobileAppGateService.SaveAsync(model, currentUser.UserId, currentUser.UserName);
            return Ok(result);
        }
    }
}
