/*
 * Exposes one POST endpoint that sends the report filter body and the signed-in user's id to the
 * income and expense report service, then returns the service's answer with 200. Access requires
 * an authenticated caller who holds the report view role.
 */
using System.Threading.Tasks;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.Services.Report.Finance;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Controllers.Finance
{
    /// <summary>
    /// Controller quản lý báo cáo thu-chi
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class IncomeExpenseReportController : ControllerBase
    {
        private readonly IIncomeExpenseReportService _service;

        public IncomeExpenseReportController(IIncomeExpenseReportService service)
        {
            _service = service;
        }

        /// <summary>
        /// Lấy báo cáo thu-chi
        /// </summary>
        /// <param name="request">Điều kiện lọc (thời gian, type, trạng thái, keyword)</param>
        /// <returns>Danh sách doanh thu và chi phí</returns>
        [HttpPost("GetReport")]
        [Authorize(Roles = "IncomeExpenseReport.View")]
        public async Task<IActionResult> GetReport([FromBody] IncomeExpenseReportRequest request)
        {
            // Only the user id is passed on, not the whole user. This action does not catch
            // exceptions, so failures propagate to the framework.
            var currentUser = UserHelper.GetCurrentUser(User);
            var result = await _service.GetIncomeExpenseReportAsync(request, currentUser.UserId);
            return Ok(result);
        }
    }
}
