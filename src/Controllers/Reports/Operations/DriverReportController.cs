/*
 * Serves the driver productivity report by date. The action reads the signed-in user from the
 * request's claims and passes that user's id to the driver report service, together with the table
 * parameters. It returns the service result as 200, or any exception's message as 400.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Reports;
using Soldevel.BackEnd.Infrastructures.Services.Report.OperationReports;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using static Lada.Framework.Infrastructures.Helpers.EnumHelper;

namespace Soldevel.BackEnd.Controllers.Reports.Operations
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class DriverReportController : ControllerBase
    {
        private readonly IDriverReportService _driverReportService;

        public DriverReportController(
            IDriverReportService driverReportService
            )
        {
            _driverReportService = driverReportService;
        }

        [HttpPost("GetDriverProductivityReportByDate")]
        [Authorize(Roles = "DriverReport.GetDriverProductivityReportByDate")]
        public async Task<IActionResult> GetDriverProductivityReportByDate([FromBody] SmartTableParam param)
        {
            try
            {
                // The user id comes from the authenticated principal, not from the request body. A
                // failure while reading it is caught by the same handler and also reported as 400.
                var currentUser = UserHelper.GetCurrentUser(User);
                var result = await _driverReportService.GetDriverProductivityReportByDateAsync(param, currentUser.UserId);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { error = ex.Message });
            }
        }
    }
}
