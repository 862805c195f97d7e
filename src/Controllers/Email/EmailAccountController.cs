/*
 * Exposes HTTP endpoints under api/EmailAccount for searching, reading, saving, deleting, setting
 * a default and test-sending email accounts, each gated by a role named EmailAccount plus the
 * action name. Every action delegates to the injected IEmailAccountService and wraps its result in
 * a 200 response. The write actions first resolve the caller from the claims principal through
 * UserHelper, then either stamp the caller onto the model or pass the caller along. When the
 * caller can't be resolved, or the model fails validation, a Fail result with a message is still
 * sent with status 200, so clients must read Result rather than the HTTP code.
 */
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Email;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Email;
using Soldevel.BackEnd.Infrastructures.Services.Email;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Email
{
    /// <summary>
    /// The class-level Authorize requires an authenticated user, and each action's role attribute
    /// adds a further requirement, so a caller must satisfy both.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class EmailAccountController : ControllerBase
    {
        /// <summary>
        /// Set once by dependency injection and shared by all actions; the controller keeps no
        /// other state between requests.
        /// </summary>
        private readonly IEmailAccountService _emailAccountService;

        public EmailAccountController(IEmailAccountService emailAccountService)
        {
            _emailAccountService = emailAccountService;
        }

        /// <summary>
        /// Tìm kiếm tài khoản email
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        [HttpPost("Search")]
        [Authorize(Roles = "EmailAccount.Search")]
        public async Task<ActionResult> Search([FromBody] SmartTableParam param)
        {
            // Paging, sorting and filtering come from the SmartTableParam body, and the service
            // result goes back unchanged.
            var result = await _emailAccountService.Search(param);
            return Ok(result);
        }

        /// <summary>
        /// Lấy thông tin tài khoản email theo Id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet("GetById")]
        [Authorize(Roles = "EmailAccount.GetById")]
        public async Task<ActionResult> GetById(int id)
        {
            // The id is bound from the query string, as in GET api/EmailAccount/GetById?id=5.
            // Whatever the service returns, including an empty result, is sent with 200.
            var result = await _emailAccountService.GetByIdAsync(id);
            return Ok(result);
        }

        /// <summary>
        /// Tạo mới hoặc cập nhật tài khoản email
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "EmailAccount.CreateOrUpdate")]
        public async Task<ActionResult<EmailAccountResult>> CreateOrUpdate([FromBody] EmailAccountModel model)
        {
            var result = new EmailAccountResult();

            // An invalid model ends the request here with a Fail result and status 200, so the
            // service never sees it.
            if (!ModelState.IsValid)
            {
                result.Result = Result.Fail;
                result.Message = "Yêu cầu không hợp lệ";
                return Ok(result);
            }

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                result.Result = Result.Fail;
                result.Message = "Không xác định được người dùng";
                return Ok(result);
            }

            // The Updated fields are always overwritten with the caller, so any values the client
            // put there are discarded.
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;

            // An Id of zero or less marks a new account. For Id 0, both the Created and Updated
            // fields get the caller. For Id 12, only the Updated fields do, and the Created fields
            // keep whatever the body carried.
            if (model.Id <= 0)
            {
                model.CreatedBy = currentUser.UserId;
                model.CreatedByUserName = currentUser.UserName;
            }

            result = await _emailAccountService.CreateOrUpdateAsync(model);
            return Ok(result);
        }

        /// <summary>
        /// Xóa tài khoản email
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpDelete("Delete")]
        [Authorize(Roles = "EmailAccount.Delete")]
        public async Task<ActionResult> Delete(int id)
        {
            var result = await _emailAccountService.DeleteAsync(id);
            return Ok(result);
        }

        /// <summary>
        /// Đặt tài khoản mặc định
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpPut("SetAsDefault")]
        [Authorize(Roles = "EmailAccount.SetAsDefault")]
        public async Task<ActionResult<BaseResult>> SetAsDefault(int id)
        {
            var result = new BaseResult();

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                result.Result = Result.Fail;
                result.Message = "Không xác định được người dùng";
                return Ok(result);
            }

            // The whole caller object goes to the service instead of being stamped on a model,
            // because this action receives only an id.
            result = await _emailAccountService.SetAsDefaultAsync(id, currentUser);
            return Ok(result);
        }

        /// <summary>
        /// Gửi email thử nghiệm
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        [HttpPost("TestSend")]
        [Authorize(Roles = "EmailAccount.TestSend")]
        public async Task<ActionResult<BaseResult>> TestSend([FromBody] EmailTestSendModel model)
        {
            var result = new BaseResult();

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                result.Result = Result.Fail;
                result.Message = "Không xác định được người dùng";
                return Ok(result);
            }

            // The account id and the recipient address both come from the body, and the resolved
            // caller is passed beside them.
            result = await _emailAccountService.TestSendAsync(model.Id, model.ToEmail, currentUser);
            return Ok(result);
        }
    }
}
