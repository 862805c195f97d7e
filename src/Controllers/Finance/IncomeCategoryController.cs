/*
 * Serves HTTP endpoints for reading, writing and checking income categories, delegating every
 * operation to the injected category service. Each action requires an authenticated caller,
 * through the class attribute, and also its own role named after the action. Every action has the
 * same shape: cheap argument checks run first and answer 400, then write actions resolve the
 * signed-in user and pass it to the service. The service call runs inside a try block that turns
 * any exception into a 500 carrying the exception message. Write results are mapped to 200 or 400
 * from their Result field, with the same body in both cases.
 */
using System;
using System.Threading.Tasks;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.Services.Finance;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Finance
{
    /// <summary>
    /// Controller quản lý danh mục doanh thu với cấu trúc phân cấp (3 cấp)
    /// Hỗ trợ tạo, cập nhật, xóa và truy vấn danh mục doanh thu
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class IncomeCategoryController : ControllerBase
    {
        /// <summary>
        /// Category service injected through the constructor; the controller holds no other state.
        /// </summary>
        private readonly IIncomeCategoryService _incomeCategoryService;

        public IncomeCategoryController(IIncomeCategoryService incomeCategoryService)
        {
            _incomeCategoryService = incomeCategoryService;
        }

        /// <summary>
        /// Tìm kiếm danh mục doanh thu với phân trang, sắp xếp và lọc
        /// Hỗ trợ tìm kiếm theo cấp độ trong phân cấp
        /// </summary>
        /// <param name="param">Tham số tìm kiếm từ SmartTable (pagination, sorting, filtering)</param>
        /// <returns>Kết quả tìm kiếm với danh sách danh mục và thông tin phân trang</returns>
        [HttpPost("Search")]
        [Authorize(Roles = "IncomeCategory.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            // Any exception from the service becomes a 500 whose text is the fixed prefix followed
            // by ex.Message; the exception type and stack trace are not returned.
            try
            {
                var result = await _incomeCategoryService.Search(param);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        /// <summary>
        /// Lấy thông tin chi tiết của danh mục doanh thu theo ID
        /// Bao gồm thông tin cấp độ, danh mục cha và danh mục con
        /// </summary>
        /// <param name="id">ID của danh mục cần lấy</param>
        /// <returns>Thông tin chi tiết danh mục doanh thu</returns>
        [HttpGet("{id}")]
        [Authorize(Roles = "IncomeCategory.GetById")]
        public async Task<IActionResult> GetById(int id)
        {
            // Ids of zero or below are rejected before any service call, so a request for id 0
            // gets 400 rather than 404.
            if (id <= 0)
                return BadRequest("ID không hợp lệ");

            try
            {
                var result = await _incomeCategoryService.GetByIdAsync(id);
                // A null result is reported as 404 with a message; a found category returns 200.
                if (result == null)
                    return NotFound("Không tìm thấy danh mục doanh thu");

                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        /// <summary>
        /// Tạo mới hoặc cập nhật danh mục doanh thu với validation cấp độ
        /// Tự động kiểm tra quyền tạo dựa trên cấp độ và phân cấp
        /// </summary>
        /// <param name="model">Dữ liệu danh mục doanh thu cần tạo/cập nhật</param>
        /// <returns>Kết quả thực hiện với thông báo thành công/lỗi</returns>
        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "IncomeCategory.CreateOrUpdate")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] IncomeCategoryModel model)
        {
            // Invalid model state answers 400 with the validation errors, so the service only ever
            // sees a model that passed its declared validation.
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            var currentUser = UserHelper.GetCurrentUser(User);
            // The user resolved from the claims must exist and have a positive id; otherwise the
            // write is refused with 400 before the service is called.
            if (currentUser == null || currentUser.UserId <= 0)
                return BadRequest("Không xác định được người dùng");

            try
            {
                var result = await _incomeCategoryService.CreateOrUpdateAsync(model, currentUser);
                // A Success result returns 200, and any other Result value returns 400 with the
                // same result object, so the client reads the message from the body in both cases.
                if (result.Result == Result.Success)
                    return Ok(result);
                else
                    return BadRequest(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        /// <summary>
        /// Xóa danh mục doanh thu với kiểm tra ràng buộc phân cấp
        /// Kiểm tra xem có danh mục con hoặc đang được sử dụng hay không
        /// </summary>
        /// <param name="id">ID của danh mục cần xóa</param>
        /// <returns>Kết quả thực hiện với thông báo thành công/lỗi</returns>
        [HttpDelete("{id}")]
        [Authorize(Roles = "IncomeCategory.Delete")]
        public async Task<IActionResult> Delete(int id)
        {
            // The id check runs before the user check, so a request with both a bad id and no
            // resolvable user reports the id problem.
            if (id <= 0)
                return BadRequest("ID không hợp lệ");

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
                return BadRequest("Không xác định được người dùng");

            try
            {
                // The id and the current user go to the service together, and the outcome is
                // mapped to 200 or 400 the same way as in CreateOrUpdate.
                var result = await _incomeCategoryService.DeleteAsync(id, currentUser);
                if (result.Result == Result.Success)
                    return Ok(result);
                else
                    return BadRequest(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        /// <summary>
        /// Lấy danh sách tất cả danh mục doanh thu đang hoạt động
        /// Sắp xếp theo cấp độ và thứ tự hiển thị
        /// </summary>
        /// <returns>Danh sách danh mục doanh thu dạng tree với cấu trúc phân cấp</returns>
        [HttpGet("GetAll")]
        [Authorize(Roles = "IncomeCategory.GetAll")]
        public async Task<IActionResult> GetAll()
        {
            try
            {
                // No arguments or user are needed; whatever collection the service returns,
                // including an empty one, comes back as 200.
                var result = await _incomeCategoryService.GetAllAsync();
                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        /// <summary>
        /// Kiểm tra tên danh mục doanh thu đã tồn tại hay chưa
        /// Sử dụng để validation trước khi tạo/cập nhật danh mục
        /// </summary>
        /// <param name="name">Tên danh mục cần kiểm tra</param>
        /// <param name="excludeId">ID danh mục cần loại trừ (dùng khi update)</param>
        /// <returns>True nếu tên đã tồn tại, False nếu chưa</returns>
        [HttpGet("CheckNameExists")]
        [Authorize(Roles = "IncomeCategory.CheckNameExists")]
        public async Task<IActionResult> CheckNameExists(string name, int excludeId = 0)
        {
            // Null, empty and whitespace-only names are rejected. Other names are trimmed before
            // the lookup, so "  Fuel  " is checked as "Fuel".
            if (string.IsNullOrWhiteSpace(name))
                return BadRequest("Tên danh mục không được để trống");

            try
            {
                // excludeId is 0 when the query string omits it and is forwarded unchanged,
                // together with the trimmed name.
                var exists = await _incomeCategoryService.IsNameExistsAsync(name.Trim(), excludeId);
                // The boolean is wrapped in an object, so the JSON body is {"exists": true} or
                // {"exists": false} rather than a bare value.
                return Ok(new { exists });
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        /// <summary>
        /// Lấy cấu trúc phân cấp của danh mục doanh thu
        /// Trả về danh sách dạng tree với danh mục cha-con
        /// </summary>
        /// <returns>Danh sách danh mục với cấu trúc phân cấp đầy đủ</returns>
        [HttpGet("Hierarchy")]
        [Authorize(Roles = "IncomeCategory.GetHierarchy")]
        public async Task<IActionResult> GetHierarchy()
        {
            try
            {
                // This action is handled the same way as GetAll; the two differ only in the
                // service method they call and the role they require.
                var result = await _incomeCategoryService.GetHierarchyAsync();
                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        /// <summary>
        /// Lấy danh sách danh mục doanh thu cấp 1 (gốc)
        /// Sử dụng để hiển thị dropdown lựa chọn danh mục cha
        /// </summary>
        /// <returns>Danh sách danh mục cấp 1</returns>
        [HttpGet("RootCategories")]
        [Authorize(Roles = "IncomeCategory.GetRootCategories")]
        public async Task<IActionResult> GetRootCategories()
        {
            try
            {
                // Takes no input, so only the role requirement and the exception mapping apply.
                var result = await _incomeCategoryService.GetRootCategoriesAsync();
                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        /// <summary>
        /// Lấy danh sách danh mục con của một danh mục cha
        /// Sử dụng cascade để load dần theo cấp
        /// </summary>
        /// <param name="parentId">ID của danh mục cha</param>
        /// <returns>Danh sách danh mục con</returns>
        [HttpGet("Children/{parentId}")]
        [Authorize(Roles = "IncomeCategory.GetChildren")]
        public async Task<IActionResult> GetChildren(int parentId)
        {
            // A non-positive parent id is rejected with 400; a positive id that matches no
            // category still reaches the service.
            if (parentId <= 0)
                return BadRequest("ID danh mục cha không hợp lệ");

            try
            {
                var result = await _incomeCategoryService.GetChildrenAsync(parentId);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        /// <summary>
        /// Kiểm tra xem danh mục có thể xóa được không
        /// </summary>
        /// <param name="id">ID của danh mục cần kiểm tra</param>
        /// <returns>True nếu có thể xóa, False nếu không thể xóa</returns>
        [HttpGet("CanDelete/{id}")]
        [Authorize(Roles = "IncomeCategory.CanDelete")]
        public async Task<IActionResult> CanDelete(int id)
        {
            if (id <= 0)
                return BadRequest("ID không hợp lệ");

            try
            {
                var canDelete = await _incomeCategoryService.CanDeleteAsync(id);
                // Answers 200 with {"canDelete": ...} whether or not deletion is allowed; only a
                // bad id or an exception produces another status code.
                return Ok(new { canDelete });
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }
    }
}
