/*
 * Serves expense records over HTTP under api/Expense: search, read, create or update, delete, and
 * a review flow of approve, unapprove, reject, mark as paid and batch approve. Every action, reads
 * included, resolves the caller with UserHelper.GetCurrentUser and passes that user to
 * IExpenseService, so the service gets the acting user on each call. Route ids are Guids, and the
 * only value refused before the service call is Guid.Empty. Write outcomes map the service's
 * Result to 200 or 400, and exceptions inside the try blocks become a 500 carrying the exception
 * message. Three small request classes at the end carry the JSON bodies for reject, mark as paid
 * and batch approval.
 */
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Soldevel.BackEnd.Infrastructures.Services.Finances;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Finance
{
    /// <summary>
    /// Besides the class-level [Authorize], each action checks a role. Approve, Unapprove and
    /// BatchApprove all use Expense.Approve, so granting that one role opens all three.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class ExpenseController : ControllerBase
    {
        /// <summary>
        /// Injected once and shared by every action.
        /// </summary>
        private readonly IExpenseService _expenseService;

        public ExpenseController(IExpenseService expenseService)
        {
            _expenseService = expenseService;
        }

        /// <summary>
        /// Tìm kiếm chi phí theo bộ lọc và phân trang
        /// </summary>
        [HttpPost("Search")]
        [Authorize(Roles = "Expense.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            try
            {
                // Here the user lookup sits inside the try, unlike in the write actions, so an
                // exception from GetCurrentUser would also become a 500. The user is passed to
                // Search together with the table parameters.
                var currentUser = UserHelper.GetCurrentUser(User);
                if (currentUser == null || currentUser.UserId <= 0)
                {
                    return BadRequest("Không xác định được người dùng");
                }

                var result = await _expenseService.Search(param, currentUser);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        /// <summary>
        /// Lấy thông tin chi phí theo ID
        /// </summary>
        [HttpGet("{id}")]
        [Authorize(Roles = "Expense.GetById")]
        public async Task<IActionResult> GetById(Guid id)
        {
            // Guid.Empty is the only id refused here; any other Guid reaches the service. A null
            // result for an unknown id becomes 404.
            if (id == Guid.Empty)
            {
                return BadRequest("ID không hợp lệ");
            }

            try
            {
                var currentUser = UserHelper.GetCurrentUser(User);
                if (currentUser == null || currentUser.UserId <= 0)
                {
                    return BadRequest("Không xác định được người dùng");
                }

                var expense = await _expenseService.GetById(id, currentUser);
                if (expense == null)
                {
                    return NotFound("Không tìm thấy chi phí");
                }

                return Ok(expense);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        /// <summary>
        /// Tạo mới hoặc cập nhật chi phí
        /// </summary>
        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "Expense.CreateOrUpdate")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] ExpenseModel? model)
        {
            // [ApiController] normally rejects invalid bodies before the action runs. When that
            // automatic response does not apply, this check returns the ModelState errors as the
            // 400 body.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }

            try
            {
                // Successful maps to 200 and any other Result to 400. The service's response
                // object is the body either way, so clients read its details in both cases.
                var result = await _expenseService.CreateOrUpdate(model, currentUser);
                return result.Result == Lada.Framework.DTO.Result.Successful ? Ok(result) : BadRequest(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        /// <summary>
        /// Duyệt chi phí
        /// </summary>
        [HttpPost("Approve/{id}")]
        [Authorize(Roles = "Expense.Approve")]
        public async Task<IActionResult> Approve(Guid id)
        {
            // The id guard runs before user resolution, so an empty Guid gets the id message
            // whoever is calling.
            if (id == Guid.Empty)
            {
                return BadRequest("ID không hợp lệ");
            }

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }

            try
            {
                // All state changes happen in the service. Any refusal comes back as a
                // non-Successful Result, and so as 400 with the result object as the body.
                var result = await _expenseService.Approve(id, currentUser);
                return result.Result == Lada.Framework.DTO.Result.Successful ? Ok(result) : BadRequest(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        /// <summary>
        /// Hủy duyệt chi phí
        /// </summary>
        [HttpPost("Unapprove/{id}")]
        [Authorize(Roles = "Expense.Approve")]
        public async Task<IActionResult> Unapprove(Guid id)
        {
            // Follows the same steps as Approve and is gated by the same Expense.Approve role.
            if (id == Guid.Empty)
            {
                return BadRequest("ID không hợp lệ");
            }

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }

            try
            {
                var result = await _expenseService.Unapprove(id, currentUser);
                return result.Result == Lada.Framework.DTO.Result.Successful ? Ok(result) : BadRequest(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        /// <summary>
        /// Từ chối chi phí
        /// </summary>
        [HttpPost("Reject/{id}")]
        [Authorize(Roles = "Expense.Reject")]
        public async Task<IActionResult> Reject(Guid id, [FromBody] RejectExpenseRequest request)
        {
            if (id == Guid.Empty)
            {
                return BadRequest("ID không hợp lệ");
            }

            // The reason must contain text other than whitespace, so "" and "   " both give 400.
            // Because RejectExpenseRequest defaults RejectReason to "", a body without the field
            // is refused here as well. The reason is forwarded without trimming.
            if (string.IsNullOrWhiteSpace(request.RejectReason))
            {
                return BadRequest("Lý do từ chối không được để trống");
            }

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }

            try
            {
                // Arguments go in the order id, reason, user, which differs from MarkAsPaid where
                // the user comes before the note.
                var result = await _expenseService.Reject(id, request.RejectReason, currentUser);
                return result.Result == Lada.Framework.DTO.Result.Successful ? Ok(result) : BadRequest(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        /// <summary>
        /// Đánh dấu đã thanh toán hoặc ghi chú thanh toán
        /// </summary>
        [HttpPost("MarkAsPaid/{id}")]
        [Authorize(Roles = "Expense.MarkAsPaid")]
        public async Task<IActionResult> MarkAsPaid(Guid id, [FromBody] MarkAsPaidExpenseRequest request)
        {
            if (id == Guid.Empty)
            {
                return BadRequest("ID không hợp lệ");
            }

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }

            try
            {
                // The note is optional and not validated. It defaults to "" and is passed after
                // the user.
                var result = await _expenseService.MarkAsPaid(id, currentUser, request.Note);
                return result.Result == Lada.Framework.DTO.Result.Successful ? Ok(result) : BadRequest(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        /// <summary>
        /// Xóa chi phí
        /// </summary>
        [HttpDelete("{id}")]
        [Authorize(Roles = "Expense.Delete")]
        public async Task<IActionResult> Delete(Guid id)
        {
            // The id is checked first, then the user, and only then is the service called,
            // matching the other write actions.
            if (id == Guid.Empty)
            {
                return BadRequest("ID không hợp lệ");
            }

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }

            try
            {
                var result = await _expenseService.Delete(id, currentUser);
                return result.Result == Lada.Framework.DTO.Result.Successful ? Ok(result) : BadRequest(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        /// <summary>
        /// Duyệt nhiều chi phí cùng lúc
        /// </summary>
        [HttpPost("BatchApprove")]
        [Authorize(Roles = "Expense.Approve")]
        public async Task<IActionResult> BatchApprove([FromBody] BatchApproveExpenseRequest request)
        {
            // An absent or empty list is refused with 400 before the user lookup. Duplicate or
            // Guid.Empty entries inside the list are not filtered here and reach the service as
            // sent.
            if (request.Ids == null || request.Ids.Count == 0)
            {
                return BadRequest("Vui lòng chọn ít nhất một chi phí để duyệt");
            }

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }

            try
            {
                // The whole batch produces one Result: Successful gives 200 and anything else 400.
                // Any per-item outcome can only be seen in the response body.
                var result = await _expenseService.BatchApprove(request.Ids, currentUser);
                return result.Result == Lada.Framework.DTO.Result.Successful ? Ok(result) : BadRequest(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Request model cho RejectExpenseRequest
    /// </summary>
    public class RejectExpenseRequest
    {
        /// <summary>
        /// Defaults to an empty string, so a body without this field deserializes to "" rather than
        /// null, and the Reject guard then refuses it.
        /// </summary>
        public string RejectReason { get; set; } = "";
    }

    /// <summary>
    /// Request model cho MarkAsPaidExpenseRequest
    /// </summary>
    public class MarkAsPaidExpenseRequest
    {
        /// <summary>
        /// Empty by default, so leaving out the note sends "" to the service.
        /// </summary>
        public string Note { get; set; } = "";
    }

    /// <summary>
    /// Request model cho BatchApproveExpenseRequest
    /// </summary>
    public class BatchApproveExpenseRequest
    {
        /// <summary>
        /// Starts as an empty list, so an omitted field reaches BatchApprove's count check as zero
        /// items. An explicit JSON null is caught by the null test there instead.
        /// </summary>
        public List<Guid> Ids { get; set; } = new List<Guid>();
    }
}
