/*
 * Serves expense-category operations over HTTP under api/ExpenseCategory. Each action checks
 * simple inputs, hands the work to the injected IExpenseCategoryService and turns the outcome into
 * a status code. Reads go straight through to the service. The two writes, CreateOrUpdate and
 * Delete, also resolve the caller from the request's claims through UserHelper.GetCurrentUser and
 * pass that user to the service. An exception thrown inside an action's try block becomes a 500
 * whose body is a fixed prefix plus the exception message. The controller keeps no state beyond
 * the service reference, so its calls need no particular order.
 */
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.Services.Finance;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Finance
{
    /// <summary>
    /// The class-level [Authorize] requires an authenticated caller. Each action adds its own role
    /// attribute on top, and a request must satisfy both.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class ExpenseCategoryController : ControllerBase
    {
        /// <summary>
        /// Supplied by dependency injection and used by every action; nothing in the controller
        /// reassigns it.
        /// </summary>
        private readonly IExpenseCategoryService _expenseCategoryService;

        public ExpenseCategoryController(IExpenseCategoryService expenseCategoryService)
        {
            _expenseCategoryService = expenseCategoryService;
        }

        /// <summary>
        /// Tìm kiếm danh mục chi phí theo bộ lọc và phân trang
        /// </summary>
        [HttpPost("Search")]
        [Authorize(Roles = "ExpenseCategory.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            try
            {
                // The SmartTableParam is forwarded unchanged, so filtering and paging are entirely
                // the service's job. Whatever it returns becomes the 200 body.
                var result = await _expenseCategoryService.Search(param);
                return Ok(result);
            }
            catch (Exception ex)
            {
                // Service failures are caught here and returned as 500, with the exception text
                // appended to a fixed message, instead of propagating further.
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        /// <summary>
        /// Lấy thông tin danh mục chi phí theo ID
        /// </summary>
        [HttpGet("{id}")]
        [Authorize(Roles = "ExpenseCategory.GetById")]
        public async Task<IActionResult> GetById(int id)
        {
            // Zero and negative ids are refused before the service is called, so GET
            // api/ExpenseCategory/0 yields 400 rather than a lookup.
            if (id <= 0)
            {
                return BadRequest("ID không hợp lệ");
            }

            try
            {
                var category = await _expenseCategoryService.GetByIdAsync(id);
                // A null from the service means no such category and becomes 404, which keeps it
                // distinct from the 400 for an out-of-range id.
                if (category == null)
                {
                    return NotFound("Không tìm thấy danh mục chi phí");
                }

                return Ok(category);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        /// <summary>
        /// Tạo mới hoặc cập nhật danh mục chi phí
        /// </summary>
        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "ExpenseCategory.CreateOrUpdate")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] ExpenseCategoryModel? model)
        {
            // With [ApiController], invalid bodies are normally rejected before the action runs.
            // This check returns the ModelState errors as a 400 body whenever that automatic
            // response does not apply.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The acting user comes from the request's claims, not from the body. A missing user,
            // or a UserId of 0 or less, stops the write with 400 before the service is reached.
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }

            try
            {
                var result = await _expenseCategoryService.CreateOrUpdateAsync(model, currentUser);
                // Success is read from the Result field of the service's response rather than from
                // an exception. Successful maps to 200 and any other value to 400, and the same
                // response object is the body in both cases.
                return result.Result == Lada.Framework.DTO.Result.Successful ? Ok(result) : BadRequest(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        /// <summary>
        /// Xóa danh mục chi phí
        /// </summary>
        [HttpDelete("{id}")]
        [Authorize(Roles = "ExpenseCategory.Delete")]
        public async Task<IActionResult> Delete(int id)
        {
            if (id <= 0)
            {
                return BadRequest("ID không hợp lệ");
            }

            // The id check runs before the user is resolved, so id 0 gets the id message even when
            // user resolution would also fail.
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }

            try
            {
                var result = await _expenseCategoryService.DeleteAsync(id, currentUser);
                return result.Result == Lada.Framework.DTO.Result.Successful ? Ok(result) : BadRequest(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        /// <summary>
        /// Lấy tất cả danh mục chi phí đang hoạt động (không phân trang, dùng cho dropdown)
        /// </summary>
        [HttpGet("GetAll")]
        [Authorize(Roles = "ExpenseCategory.GetAll")]
        public async Task<IActionResult> GetAll()
        {
            try
            {
                var categories = await _expenseCategoryService.GetAllAsync();
                return Ok(categories);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        /// <summary>
        /// Kiểm tra tên danh mục đã tồn tại chưa
        /// </summary>
        [HttpGet("CheckNameExists")]
        [Authorize(Roles = "ExpenseCategory.CheckNameExists")]
        public async Task<IActionResult> CheckNameExists(string name, int excludeId = 0)
        {
            // Null, empty and whitespace-only names are refused with 400. Any other name is
            // trimmed before lookup, so "  Rent " is checked as "Rent".
            if (string.IsNullOrWhiteSpace(name))
            {
                return BadRequest("Tên danh mục không được để trống");
            }

            try
            {
                // excludeId is 0 when the query string omits it. It is forwarded without a range
                // check, so how 0 or a real id affects the duplicate test is the service's rule.
                var exists = await _expenseCategoryService.IsNameExistsAsync(name.Trim(), excludeId);
                // Wrapped in an anonymous object so the JSON body is {"exists": true} or
                // {"exists": false} rather than a bare boolean.
                return Ok(new { exists = exists });
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        /// <summary>
        /// Lấy tất cả danh mục chi phí dạng cây (tree structure)
        /// </summary>
        [HttpGet("Hierarchy")]
        [Authorize(Roles = "ExpenseCategory.GetHierarchy")]
        public async Task<IActionResult> GetHierarchy()
        {
            try
            {
                var tree = await _expenseCategoryService.GetHierarchyAsync();
                return Ok(tree);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        /// <summary>
        /// Lấy danh mục chi phí gốc (không có cha)
        /// </summary>
        [HttpGet("RootCategories")]
        [Authorize(Roles = "ExpenseCategory.GetRootCategories")]
        public async Task<IActionResult> GetRootCategories()
        {
            try
            {
                var categories = await _expenseCategoryService.GetRootCategoriesAsync();
                return Ok(categories);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        /// <summary>
        /// Lấy danh mục con của một danh mục cha
        /// </summary>
        [HttpGet("Children/{parentId}")]
        [Authorize(Roles = "ExpenseCategory.GetChildren")]
        public async Task<IActionResult> GetChildren(int parentId)
        {
            // Applies the same positive-id guard as the other actions, here to the parent id taken
            // from the route.
            if (parentId <= 0)
            {
                return BadRequest("ID danh mục cha không hợp lệ");
            }

            try
            {
                var categories = await _expenseCategoryService.GetChildrenAsync(parentId);
                return Ok(categories);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        /// <summary>
        /// Kiểm tra danh mục có thể xóa được hay không (có dữ liệu liên quan không)
        /// </summary>
        [HttpGet("CanDelete/{id}")]
        [Authorize(Roles = "ExpenseCategory.CanDelete")]
        public async Task<IActionResult> CanDelete(int id)
        {
            if (id <= 0)
            {
                return BadRequest("ID không hợp lệ");
            }

            try
            {
                var canDelete = await _expenseCategoryService.CanDeleteAsync(id);
                // Only reports whether deletion is allowed and removes nothing. The answer is
                // wrapped as {"canDelete": ...} in the same way CheckNameExists wraps its result.
                return Ok(new { canDelete = canDelete });
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }
    }
}
