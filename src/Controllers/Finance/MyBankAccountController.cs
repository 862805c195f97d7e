using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.Services.Finance;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Finance
{
    /// <summary>
    /// API quản lý tài khoản ngân hàng cá nhân
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class MyBankAccountController : ControllerBase
    {
        private readonly IUserBankAccountService _userBankAccountService;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="userBankAccountService">User bank account service</param>
        public MyBankAccountController(IUserBankAccountService userBankAccountService)
        {
            _userBankAccountService = userBankAccountService;
        }

        #region Query APIs

        /// <summary>
        /// Lấy danh sách tài khoản ngân hàng của người dùng hiện tại
        /// </summary>
        /// <returns>Danh sách tài khoản ngân hàng</returns>
        [HttpGet("GetAll")]
        public async Task<IActionResult> GetAll()
        {
            try
            {
                var currentUser = UserHelper.GetCurrentUser(User);
                if (currentUser == null || currentUser.UserId <= 0)
                {
                    return BadRequest("Không xác định được người dùng");
                }

                // Only the current user's accounts are returned; the user id always comes from the
                // authenticated principal and never from the request.
                var result = await _userBankAccountService.GetByUserId(currentUser.UserId);
                return Ok(result);
            }
            catch (Exception ex)
            {
                // Any exception from the service becomes a 500 whose body carries the exception
                // message.
                return StatusCode(500, $"Lỗi hệ thống: {ex.Message}");
            }
        }

        /// <summary>
        /// Tìm kiếm tài khoản ngân hàng của người dùng hiện tại
        /// </summary>
        /// <param name="param">Tham số tìm kiếm</param>
        /// <returns>Kết quả tìm kiếm</returns>
        [HttpPost("Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            try
            {
                var currentUser = UserHelper.GetCurrentUser(User);
                if (currentUser == null || currentUser.UserId <= 0)
                {
                    return BadRequest("Không xác định được người dùng");
                }

                // The search is scoped by the caller's user id, so the paging and filter values in
                // the param cannot widen it to other users' accounts.
                var result = await _userBankAccountService.SearchByUserId(param, currentUser.UserId);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Lỗi hệ thống: {ex.Message}");
            }
        }

        /// <summary>
        /// Lấy thông tin tài khoản ngân hàng theo ID (chỉ tài khoản của người dùng hiện tại)
        /// </summary>
        /// <param name="id">ID tài khoản ngân hàng</param>
        /// <returns>Thông tin tài khoản ngân hàng</returns>
        [HttpGet("{id}")]
        public async Task<IActionResult> GetById(int id)
        {
            try
            {
                // Ids of zero or below are rejected before any lookup is made.
                if (id <= 0)
                {
                    return BadRequest("ID không hợp lệ");
                }

                var currentUser = UserHelper.GetCurrentUser(User);
                if (currentUser == null || currentUser.UserId <= 0)
                {
                    return BadRequest("Không xác định được người dùng");
                }

                // The lookup is filtered by both the id and the caller's user id, so another
                // user's account yields null here and a 404, the same as a missing one.
                var result = await _userBankAccountService.GetByIdAndUserId(id, currentUser.UserId);
                if (result == null)
                {
                    return NotFound("Không tìm thấy tài khoản ngân hàng");
                }

                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Lỗi hệ thống: {ex.Message}");
            }
        }

        #endregion

        #region Command APIs

        /// <summary>
        /// Tạo mới hoặc cập nhật tài khoản ngân hàng cá nhân
        /// </summary>
        /// <param name="model">Thông tin tài khoản ngân hàng</param>
        /// <returns>Kết quả thực hiện</returns>
        [HttpPost("CreateOrUpdate")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] UserBankAccountModel model)
        {
            try
            {
                // Model validation runs before the user check, so an invalid body returns 400 with
                // the ModelState errors even for an unresolved user.
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                var currentUser = UserHelper.GetCurrentUser(User);
                if (currentUser == null || currentUser.UserId <= 0)
                {
                    return BadRequest("Không xác định được người dùng");
                }

                // Nếu là update, kiểm tra quyền sở hữu
                if (model.Id > 0)
                {
                    // An update first checks that the account belongs to the caller; without this
                    // check a client could send another user's account id and overwrite it.
                    var existingAccount = await _userBankAccountService.GetByIdAndUserId(model.Id, currentUser.UserId);
                    if (existingAccount == null)
                    {
                        // A missing account and an account owned by someone else give the same
                        // 400, so the response does not reveal which one it was.
                        return BadRequest("Không tìm thấy tài khoản ngân hàng hoặc bạn không có quyền chỉnh sửa");
                    }
                    
                    // Đảm bảo UserId được giữ nguyên
                    model.UserId = currentUser.UserId;
                    // Only the updater fields are set on update; the creator fields from the
                    // request body are passed on as they are.
                    model.UpdatedBy = currentUser.UserId;
                    model.UpdatedByUserName = currentUser.UserName;
                }
                else
                {
                    // Tạo mới - set người tạo
                    model.UserId = currentUser.UserId;
                    // On create the owner and creator are always taken from the current user,
                    // whatever the body sent.
                    model.CreatedBy = currentUser.UserId;
                    model.CreatedByUserName = currentUser.UserName;
                }

                // The service chooses between create and update, presumably from model.Id; id zero
                // or below counts as a new record.
                var result = await _userBankAccountService.CreateOrUpdate(model);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Lỗi hệ thống: {ex.Message}");
            }
        }

        /// <summary>
        /// Xóa tài khoản ngân hàng cá nhân
        /// </summary>
        /// <param name="id">ID tài khoản ngân hàng</param>
        /// <returns>Kết quả thực hiện</returns>
        [HttpDelete("{id}")]
        public async Task<IActionResult> Delete(int id)
        {
            try
            {
                if (id <= 0)
                {
                    return BadRequest("ID không hợp lệ");
                }

                var currentUser = UserHelper.GetCurrentUser(User);
                if (currentUser == null || currentUser.UserId <= 0)
                {
                    return BadRequest("Không xác định được người dùng");
                }

                // Kiểm tra quyền sở hữu và xóa
                var result = await _userBankAccountService.DeleteByIdAndUserId(
                    id, currentUser.UserId, currentUser.UserId, currentUser.UserName);
                
                // Any non-success result from the delete, such as not found or not owned, is
                // returned as 400 together with the service result.
                if (result.Result == Lada.Framework.DTO.Result.Success)
                {
                    return Ok(result);
                }
                else
                {
                    return BadRequest(result);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Lỗi hệ thống: {ex.Message}");
            }
        }

        #endregion
    }
}
