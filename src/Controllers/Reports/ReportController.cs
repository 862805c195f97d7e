/*
 * Serves the order production and order-by-route reports. Each action reads a SmartTableParam
 * body, takes the current user's UserId from the request principal, passes both to
 * IOrderReportService and returns its result as 200. Each action also requires its own report role
 * besides authentication.
 */
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.Services.Report.Orders;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Reports
{
    /// <summary>
    /// Báo cáo đơn hàng: sản xuất, theo vận chuyển.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class ReportController : ControllerBase
    {
        private readonly IOrderReportService _orderReportService;

        public ReportController(IOrderReportService orderReportService)
        {
            _orderReportService = orderReportService;
        }

        /// <summary>
        /// Báo cáo sản xuất.
        /// </summary>
        [HttpPost("OrderProduction")]
        [Authorize(Roles = "Report.OrderProduction")]
        public async Task<IActionResult> OrderProduction([FromBody] SmartTableParam param)
        {
            // There is no try/catch here, so an exception propagates to the ASP.NET Core pipeline
            // instead of being turned into a 400 as in OrderReportByRoute.
            var user = UserHelper.GetCurrentUser(User);
            var result = await _orderReportService.GetOrderProductionAsync(param, user.UserId);
            return Ok(result);
        }

        /// <summary>
        /// Báo cáo đơn hàng theo vận chuyển.
        /// </summary>
        [HttpPost("OrderReportByRoute")]
        [Authorize(Roles = "Report.OrderReportByRoute")]
        public async Task<IActionResult> OrderReportByRoute([FromBody] SmartTableParam param)
        {
            try
            {
                var user = UserHelper.GetCurrentUser(User);
                var result = await _orderReportService.GetOrderReportByRouteAsync(param, user.UserId);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }
    }
}
