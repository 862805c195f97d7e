/*
 * Serves the POST summary endpoint of the finance dashboard controller. It resolves the caller
 * from the request's claims, stamps the caller's id and name onto the request model, and passes
 * the model to the injected dashboard service. The service result's Success flag decides between a
 * 200 and a 400 response. Any exception becomes a 500 with a fixed message, and its details go
 * only to the log.
 */
using Soldevel.BackEnd.Infrastructures.Services.Finance;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Lada.BackEnd.Controllers.Finance.Results;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.Services.Finance.Results;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Controllers.Finance
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public partial class FinanceDashboardController : ControllerBase
    {
        private readonly IFinanceDashboardService _dashboardService;
        private readonly ILogger<FinanceDashboardController> _logger;

        /// <summary>
        /// Both dependencies come from dependency injection and are stored for the actions to use.
        /// </summary>
        public FinanceDashboardController(
            IFinanceDashboardService dashboardService,
            ILogger<FinanceDashboardController> logger)
        {
            _dashboardService = dashboardService;
            _logger = logger;
        }

        /// <summary>
        /// Lấy dữ liệu tổng hợp cho Finance Dashboard
        /// </summary>
        [HttpPost("summary")]
        public async Task<IActionResult> GetDashboardSummary([FromBody] FinanceDashboardModel model)
        {
            try
            {
                var user = UserHelper.GetCurrentUser(User);
                if (user == null)
                {
                    // A null user means the claims could not be turned into a user, so the request
                    // stops with 401 before the model is read or changed.
                    return Unauthorized(new ValidateResult { Message = "Không xác định được người dùng" });
                }

                // Validate input
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // Set UpdatedBy for audit
                model.UpdatedBy = user.UserId;
                // Together with UpdatedBy above, this replaces any value the client put in these
                // fields, so the service sees the authenticated caller.
                model.UpdatedByUserName = user.UserName;

                var result = await _dashboardService.GetDashboardSummaryAsync(model);

                // A failed result is returned unchanged as the 400 body, so the client sees the
                // service's own message, and it is also logged as a warning.
                if (!result.Success)
                {
                    _logger.LogWarning("Failed to get dashboard summary: {Message}", result.Message);
                    return BadRequest(result);
                }

                _logger.LogInformation("Dashboard summary retrieved successfully for user {UserId}", user.UserId);
                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in GetDashboardSummary");
                // The exception text stays in the log, and the client only ever gets this fixed
                // message.
                return StatusCode(500, new ValidateResult 
                { 
                    Message = "Lỗi hệ thống, vui lòng thử lại sau" 
                });
            }
        }
    }
}
