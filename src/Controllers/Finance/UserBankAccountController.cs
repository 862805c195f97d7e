/*
 * Lets users search, read, create or update, and delete bank account records. The actions that
 * change data stamp the acting user from the token onto the model. Each action catches every
 * exception and returns a 500 with a plain-text message. Search and GetById pass no user to the
 * service, while GetMyBankAccounts is always scoped to the caller's own UserId.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.Services.Finance;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Finance
{
    /// <summary>
    /// Every action except GetMyBankAccounts also needs a specific UserBankAccount role.
    /// GetMyBankAccounts therefore only needs an authenticated caller.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class UserBankAccountController : ControllerBase
    {
        private readonly IUserBankAccountService _userBankAccountService;

        public UserBankAccountController(IUserBankAccountService userBankAccountService)
        {
            _userBankAccountService = userBankAccountService;
        }

        /// <summary>
        /// Tìm kiếm tài khoản ngân hàng của người dùng
        /// </summary>
        /// <param name="param">Tham số</param>
        /// <returns>Danh sách kết quả</returns>
        [HttpPost("Search")]
        [Authorize(Roles = "UserBankAccount.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            try
            {
                var result = await _userBankAccountService.Search(param);
                return Ok(result);
            }
            catch (Exception ex)
            {
                // The response body is a bare string rather than a result object, unlike the
                // success path.
                return StatusCode(500, $"Lỗi hệ thống: {ex.Message}");
            }
        }

        /// <summary>
        /// Lấy thông tin chi tiết tài khoản ngân hàng theo Id
        /// </summary>
        /// <param name="id">Id tài khoản ngân hàng</param>
        /// <returns>Thông tin tài khoản ngân hàng</returns>
        [HttpGet("GetById")] 
        [Authorize(Roles = "UserBankAccount.GetById")]
        public async Task<IActionResult> GetById(int id)
        {
            try
            {
                // The route has no id segment, so id binds from the query string; a value of 0 or
                // below is rejected with 400.
                if (id <= 0)
                {
                    return BadRequest("ID không hợp lệ");
                }

                var result = await _userBankAccountService.GetById(id);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Lỗi hệ thống: {ex.Message}");
            }
        }

        /// <summary>
        /// Tạo mới hoặc cập nhật tài khoản ngân hàng của người dùng
        /// </summary>
        /// <param name="model">modelel chứa thông tin tài khoản</param>
        /// <returns>Kết quả tạo mới/cập nhật</returns>
        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "UserBankAccount.CreateOrUpdate")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] UserBankAccountModel model)
        {
            try
            {
                var currentUser = UserHelper.GetCurrentUser(User);
                // A user whose UserId is 0 or below is treated the same as no user and gets 400,
                // not 401.
                if (currentUser == null || currentUser.UserId <= 0)
                {
                    return BadRequest("Không xác định được người dùng");
                }

                // Gán UserId từ token nếu không có
                if (model.UserId > 0)
                {
                    // A positive UserId from the body is kept exactly as sent, and only the
                    // Updated audit fields are stamped. The record owner is therefore chosen by
                    // the caller in this branch.
                    model.UpdatedBy = currentUser.UserId;
                    model.UpdatedByUserName = currentUser.UserName;
                }
                else
                {
                    // When UserId is 0 or below (for example, omitted from the JSON), the owner
                    // becomes the token's UserId and the Created audit fields are filled instead
                    // of the Updated ones.
                    model.UserId = currentUser.UserId;
                    model.CreatedBy = currentUser.UserId;
                    model.CreatedByUserName = currentUser.UserName;
                }

                var result = await _userBankAccountService.CreateOrUpdate(model);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Lỗi hệ thống: {ex.Message}");
            }
        }

        /// <summary>
        /// Xóa tài khoản ngân hàng
        /// </summary>
        /// <param name="model">modelel chứa thông tin cần xóa</param>
        /// <returns>Kết quả xóa</returns>
        [HttpPost("Delete")]
        [Authorize(Roles = "UserBankAccount.Delete")]
        public async Task<IActionResult> Delete([FromBody] UserBankAccountModel model)
        {
            try
            {
                var currentUser = UserHelper.GetCurrentUser(User);
                if (currentUser == null || currentUser.UserId <= 0)
                {
                    return BadRequest("Không xác định được người dùng");
                }

                // Only the record Id is checked; the other fields of the model are passed through
                // unchanged with the Updated audit fields stamped on top.
                if (model.Id <= 0)
                {
                    return BadRequest("ID không hợp lệ");
                }

                // Cập nhật thông tin người thực hiện
                model.UpdatedBy = currentUser.UserId;
                model.UpdatedByUserName = currentUser.UserName;

                var result = await _userBankAccountService.Delete(model);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Lỗi hệ thống: {ex.Message}");
            }
        }

        /// <summary>
        /// Lấy tài khoản ngân hàng của người dùng hiện tại
        /// </summary>
        /// <returns>Danh sách tài khoản ngân hàng</returns>
        [HttpGet("GetMyBankAccounts")]
        public async Task<IActionResult> GetMyBankAccounts()
        {
            try
            {
                var currentUser = UserHelper.GetCurrentUser(User);
                if (currentUser == null || currentUser.UserId <= 0)
                {
                    return BadRequest("Không xác định được người dùng");
                }

                // The user id always comes from the token, never from the request, so a caller can
                // only list their own accounts.
                var result = await _userBankAccountService.GetByUserId(currentUser.UserId);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Lỗi hệ thống: {ex.Message}");
            }
        }
    }
}
