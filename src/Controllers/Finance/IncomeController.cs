/*
 * Serves HTTP endpoints for income records keyed by Guid, moving them through their states by
 * delegating each operation to the injected income service. Every action, including the reads,
 * resolves the signed-in user from the claims, passes that user to the service, and refuses with
 * 400 when no user with a positive id is found. Arguments are checked first with 400 answers,
 * service Result outcomes are mapped to 200 or 400, and exceptions become a 500 carrying the
 * exception message. The deposit action takes a multipart form so that a proof image file can
 * travel with its fields. Three small request classes at the end carry the bodies.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Soldevel.BackEnd.Infrastructures.Services.Finances;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Controllers.Finance
{
    /// <summary>
    /// Controller quản lý doanh thu
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class IncomeController : ControllerBase
    {
        private readonly IIncomeService _incomeService;

        public IncomeController(IIncomeService incomeService)
        {
            _incomeService = incomeService;
        }

        /// <summary>
        /// Tìm kiếm doanh thu
        /// </summary>
        [HttpPost("Search")]
        [Authorize(Roles = "Income.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            try
            {
                // In the read actions the user lookup sits inside the try block, so an exception
                // while reading claims becomes a 500. The write actions resolve the user before
                // their try block.
                var currentUser = UserHelper.GetCurrentUser(User);
                if (currentUser == null || currentUser.UserId <= 0)
                    return BadRequest("Không xác định được người dùng");

                var result = await _incomeService.Search(param, currentUser);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        /// <summary>
        /// Lấy chi tiết doanh thu theo ID
        /// </summary>
        [HttpGet("{id}")]
        [Authorize(Roles = "Income.GetById")]
        public async Task<IActionResult> GetById(Guid id)
        {
            // Guid.Empty is the only id rejected up front; if the service returns null for a
            // well-formed Guid, the answer is 404.
            if (id == Guid.Empty)
                return BadRequest("ID không hợp lệ");

            try
            {
                var currentUser = UserHelper.GetCurrentUser(User);
                if (currentUser == null || currentUser.UserId <= 0)
                    return BadRequest("Không xác định được người dùng");

                var result = await _incomeService.GetById(id, currentUser);
                if (result == null)
                    return NotFound("Không tìm thấy doanh thu");

                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        /// <summary>
        /// Tạo mới hoặc cập nhật doanh thu
        /// </summary>
        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "Income.CreateOrUpdate")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] IncomeModel model)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
                return BadRequest("Không xác định được người dùng");

            try
            {
                // The validated model and the resolved user go to the service together; a
                // non-success Result is returned as 400 with the result as body.
                var result = await _incomeService.CreateOrUpdate(model, currentUser);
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
        /// Phê duyệt doanh thu
        /// </summary>
        [HttpPost("Approve/{id}")]
        [Authorize(Roles = "Income.Approve")]
        public async Task<IActionResult> Approve(Guid id)
        {
            // Approval needs only the route id and the caller; the action has no body.
            if (id == Guid.Empty)
                return BadRequest("ID không hợp lệ");

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
                return BadRequest("Không xác định được người dùng");

            try
            {
                var result = await _incomeService.Approve(id, currentUser);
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
        /// Từ chối doanh thu
        /// </summary>
        [HttpPost("Reject/{id}")]
        [Authorize(Roles = "Income.Reject")]
        public async Task<IActionResult> Reject(Guid id, [FromBody] RejectIncomeRequest request)
        {
            if (id == Guid.Empty)
                return BadRequest("ID không hợp lệ");

            // A reason that is null, empty or only whitespace is refused before the user is
            // resolved, so a blank reason never reaches the service.
            if (string.IsNullOrWhiteSpace(request.RejectReason))
                return BadRequest("Lý do từ chối không được để trống");

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
                return BadRequest("Không xác định được người dùng");

            try
            {
                // The reason is forwarded untrimmed, exactly as the client sent it.
                var result = await _incomeService.Reject(id, request.RejectReason, currentUser);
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
        /// Đánh dấu Đã nhận tiền
        /// </summary>
        [HttpPost("MarkAsReceived/{id}")]
        [Authorize(Roles = "Income.MarkAsReceived")]
        public async Task<IActionResult> MarkAsReceived(Guid id, [FromBody] MarkAsReceivedIncomeRequest request)
        {
            if (id == Guid.Empty)
                return BadRequest("ID không hợp lệ");

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
                return BadRequest("Không xác định được người dùng");

            try
            {
                // Unlike the reason in Reject, the note is optional; when the body omits it, the
                // request class default of an empty string is passed.
                var result = await _incomeService.MarkAsReceived(id, currentUser, request.Note);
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
        /// Xóa doanh thu
        /// </summary>
        [HttpDelete("{id}")]
        [Authorize(Roles = "Income.Delete")]
        public async Task<IActionResult> Delete(Guid id)
        {
            if (id == Guid.Empty)
                return BadRequest("ID không hợp lệ");

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
                return BadRequest("Không xác định được người dùng");

            try
            {
                var result = await _incomeService.Delete(id, currentUser);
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
        /// Nộp tiền kho - Đại lý gửi đề nghị nộp tiền
        /// </summary>
        [HttpPost("SubmitDeposit")]
        [Authorize(Roles = "Income.CreateOrUpdate")]
        public async Task<IActionResult> SubmitDeposit([FromForm] SubmitDepositRequest request)
        {
            // Validate in controller
            if (request.UserId <= 0)
                return BadRequest("UserId không hợp lệ");

            // Amounts of zero or below are refused, so 0 and -50000 both answer 400, while any
            // positive amount passes this check.
            if (request.Amount <= 0)
                return BadRequest("Số tiền phải lớn hơn 0");

            // The depositor given in request.UserId and the caller resolved here are separate
            // users, and both are passed to the service.
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
                return BadRequest("Không xác định được người dùng");

            try
            {
                // The form fields are passed one by one. ProofImage is the uploaded file and is
                // null when the form has no file part with that name.
                var result = await _incomeService.SubmitDeposit(
                    request.UserId,
                    request.Amount,
                    request.TransferDate,
                    request.Note,
                    request.ProofImage,
                    currentUser
                );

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
    }

    // Request DTOs
    public class RejectIncomeRequest
    {
        /// <summary>
        /// Defaults to an empty string, so when the property is omitted the blank-reason check in
        /// Reject sees an empty string rather than null.
        /// </summary>
        public string RejectReason { get; set; } = string.Empty;
    }

    public class MarkAsReceivedIncomeRequest
    {
        /// <summary>
        /// Optional note that defaults to an empty string, so the service never receives null when
        /// the body omits it.
        /// </summary>
        public string Note { get; set; } = string.Empty;
    }

    public class SubmitDepositRequest
    {
        /// <summary>
        /// Id of the user the deposit is made for; SubmitDeposit requires it to be positive.
        /// </summary>
        public int UserId { get; set; }
        public decimal Amount { get; set; }
        /// <summary>
        /// Takes the server's local time at binding when the form leaves this field out.
        /// </summary>
        public DateTime TransferDate { get; set; } = DateTime.Now;
        public string Note { get; set; } = string.Empty;
        /// <summary>
        /// Bound from the multipart file part of the same name, because the action reads the
        /// request with [FromForm].
        /// </summary>
        public IFormFile ProofImage { get; set; }
    }
}
