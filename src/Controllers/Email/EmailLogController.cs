/*
 * Exposes read-only endpoints under api/EmailLog that search email log entries, fetch one entry by
 * Guid and build a summary, each passing straight through to IEmailLogService and returning its
 * result with 200.
 */
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.Services.Email;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Email
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class EmailLogController : ControllerBase
    {
        /// <summary>
        /// Injected once and used by every action; no other state is held.
        /// </summary>
        private readonly IEmailLogService _emailLogService;

        public EmailLogController(IEmailLogService emailLogService)
        {
            _emailLogService = emailLogService;
        }

        /// <summary>
        /// Tìm kiếm email log
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        [HttpPost("Search")]
        [Authorize(Roles = "EmailLog.Search")]
        public async Task<ActionResult> Search([FromBody] SmartTableParam param)
        {
            var result = await _emailLogService.Search(param);
            return Ok(result);
        }

        /// <summary>
        /// Lấy chi tiết email log theo Id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet("GetById")]
        [Authorize(Roles = "EmailLog.GetById")]
        public async Task<ActionResult> GetById(Guid id)
        {
            // Log entries are keyed by a Guid bound from the query string, as in GET
            // api/EmailLog/GetById?id=..., so a value that isn't a Guid fails model binding.
            var result = await _emailLogService.GetByIdAsync(id);
            return Ok(result);
        }

        /// <summary>
        /// Lấy thống kê email log
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        [HttpPost("GetSummary")]
        [Authorize(Roles = "EmailLog.Search")]
        public async Task<ActionResult> GetSummary([FromBody] SmartTableParam param)
        {
            // The summary takes the same SmartTableParam as Search and is gated by the
            // EmailLog.Search role, so anyone allowed to search can also request the summary.
            var result = await _emailLogService.GetSummaryAsync(param);
            return Ok(result);
        }
    }
}
