/*
 * Exposes HTTP endpoints over IErrorReportService for filing error reports, listing and reading
 * them, and moving them through statuses. Every action needs a signed-in user. The admin actions
 * also need a role, while Create, SearchMine and GetMineById rely only on sign-in and pass the
 * caller's identity to the service. Every status change goes through UpdateStatus, either with a
 * client-supplied model or with one that the shortcut actions build using a fixed status and note.
 * Each action wraps the service result in 200 OK, so any outcome the service reports is left
 * inside that result.
 */
using System.Linq;
using System.Threading.Tasks;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ErrorReports;
using Soldevel.BackEnd.Infrastructures.Services.ErrorReports;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Systems
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class ErrorReportController : ControllerBase
    {
        private readonly IErrorReportService _errorReportService;

        public ErrorReportController(IErrorReportService errorReportService)
        {
            _errorReportService = errorReportService;
        }

        [HttpPost("Create")]
        public async Task<IActionResult> Create([FromForm] ErrorReportModel model)
        {
            // A failed validation returns 400 with success=false, a fixed message and one flat
            // list of every error message across all fields. For example, two bad fields with one
            // error each give a two-item errors list.
            if (!ModelState.IsValid)
            {
                var errors = ModelState.Values.SelectMany(v => v.Errors).Select(e => e.ErrorMessage).ToList();
                return BadRequest(new
                {
                    success = false,
                    message = "Dữ liệu không hợp lệ",
                    errors
                });
            }

            // The user object is built from the request's ClaimsPrincipal and passed whole, so the
            // service knows who filed the report.
            var currentUser = User.GetCurrentUser();
            var result = await _errorReportService.Create(model, currentUser);
            return Ok(result);
        }

        /// <summary>
        /// Searches all reports and needs the ErrorReport.Search role in addition to the
        /// class-level sign-in requirement.
        /// </summary>
        [HttpPost("Search")]
        [Authorize(Roles = "ErrorReport.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            var result = await _errorReportService.Search(param);
            return Ok(result);
        }

        /// <summary>
        /// Needs no role. The search is scoped to the caller by passing currentUser.UserId, never
        /// an owner id taken from the request.
        /// </summary>
        [HttpPost("SearchMine")]
        public async Task<IActionResult> SearchMine([FromBody] SmartTableParam param)
        {
            var currentUser = User.GetCurrentUser();
            var result = await _errorReportService.SearchMine(param, currentUser.UserId);
            return Ok(result);
        }

        /// <summary>
        /// Takes the report id from the route but the owner id from the signed-in user, and gives
        /// both to the service lookup.
        /// </summary>
        [HttpGet("GetMineById/{id}")]
        public async Task<IActionResult> GetMineById(int id)
        {
            var currentUser = User.GetCurrentUser();
            var result = await _errorReportService.GetMineById(id, currentUser.UserId);
            return Ok(result);
        }

        [HttpGet("GetById/{id}")]
        [Authorize(Roles = "ErrorReport.GetById")]
        public async Task<IActionResult> GetById(int id)
        {
            var result = await _errorReportService.GetById(id);
            return Ok(result);
        }

        [HttpPost("UpdateStatus")]
        [Authorize(Roles = "ErrorReport.UpdateStatus")]
        public async Task<IActionResult> UpdateStatus([FromBody] ErrorReportUpdateModel model)
        {
            // Uses the same 400 response shape as Create when the posted update model fails
            // validation.
            if (!ModelState.IsValid)
            {
                var errors = ModelState.Values.SelectMany(v => v.Errors).Select(e => e.ErrorMessage).ToList();
                return BadRequest(new
                {
                    success = false,
                    message = "Dữ liệu không hợp lệ",
                    errors
                });
            }

            var currentUser = User.GetCurrentUser();
            var result = await _errorReportService.UpdateStatus(model, currentUser);
            return Ok(result);
        }

        [HttpDelete("Delete/{id}")]
        [Authorize(Roles = "ErrorReport.Delete")]
        public async Task<IActionResult> Delete(int id)
        {
            var result = await _errorReportService.Delete(id);
            return Ok(result);
        }

        /// <summary>
        /// The status is bound from the query string. pageIndex and pageSize default to 1 and 20
        /// when omitted and are otherwise passed through as given.
        /// </summary>
        [HttpGet("GetByStatus")]
        [Authorize(Roles = "ErrorReport.Search")]
        public async Task<IActionResult> GetByStatus([FromQuery] ErrorReportStatus status, [FromQuery] int pageIndex = 1, [FromQuery] int pageSize = 20)
        {
            var result = await _errorReportService.GetByStatus(status, pageIndex, pageSize);
            return Ok(result);
        }

        /// <summary>
        /// A shortcut for GetByStatus with New fixed, keeping the same paging defaults and role.
        /// </summary>
        [HttpGet("GetNewReports")]
        [Authorize(Roles = "ErrorReport.Search")]
        public async Task<IActionResult> GetNewReports([FromQuery] int pageIndex = 1, [FromQuery] int pageSize = 20)
        {
            var result = await _errorReportService.GetByStatus(ErrorReportStatus.New, pageIndex, pageSize);
            return Ok(result);
        }

        /// <summary>
        /// The same shortcut with InProgress fixed.
        /// </summary>
        [HttpGet("GetInProgressReports")]
        [Authorize(Roles = "ErrorReport.Search")]
        public async Task<IActionResult> GetInProgressReports([FromQuery] int pageIndex = 1, [FromQuery] int pageSize = 20)
        {
            var result = await _errorReportService.GetByStatus(ErrorReportStatus.InProgress, pageIndex, pageSize);
            return Ok(result);
        }

        /// <summary>
        /// Builds the update model in code with InProgress and a fixed admin note, so no body is
        /// read and ModelState validation has nothing to check. It then uses the same UpdateStatus
        /// path as the generic endpoint.
        /// </summary>
        [HttpPost("MarkAsInProgress/{id}")]
        [Authorize(Roles = "ErrorReport.UpdateStatus")]
        public async Task<IActionResult> MarkAsInProgress(int id)
        {
            var model = new ErrorReportUpdateModel
            {
                Id = id,
                Status = ErrorReportStatus.InProgress,
                AdminNote = "Đã tiếp nhận và đang xử lý"
            };
            var currentUser = User.GetCurrentUser();
            var result = await _errorReportService.UpdateStatus(model, currentUser);
            return Ok(result);
        }

        /// <summary>
        /// The note comes from a JSON string body. If it is null or empty, a fixed resolved note is
        /// used instead; for example, a body of "" yields the default note.
        /// </summary>
        [HttpPost("MarkAsResolved/{id}")]
        [Authorize(Roles = "ErrorReport.UpdateStatus")]
        public async Task<IActionResult> MarkAsResolved(int id, [FromBody] string adminNote = "")
        {
            var model = new ErrorReportUpdateModel
            {
                Id = id,
                Status = ErrorReportStatus.Resolved,
                AdminNote = string.IsNullOrEmpty(adminNote) ? "Đã xử lý xong" : adminNote
            };
            var currentUser = User.GetCurrentUser();
            var result = await _errorReportService.UpdateStatus(model, currentUser);
            return Ok(result);
        }

        /// <summary>
        /// Follows the same pattern as MarkAsResolved but sets Closed and uses its own default
        /// note.
        /// </summary>
        [HttpPost("Close/{id}")]
        [Authorize(Roles = "ErrorReport.UpdateStatus")]
        public async Task<IActionResult> Close(int id, [FromBody] string adminNote = "")
        {
            var model = new ErrorReportUpdateModel
            {
                Id = id,
                Status = ErrorReportStatus.Closed,
                AdminNote = string.IsNullOrEmpty(adminNote) ? "Đã đóng" : adminNote
            };
            var currentUser = User.GetCurrentUser();
            var result = await _errorReportService.UpdateStatus(model, currentUser);
            return Ok(result);
        }
    }
}
