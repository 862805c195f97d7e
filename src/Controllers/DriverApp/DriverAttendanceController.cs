/*
 * Serves a driver's own attendance records through one POST endpoint. The caller is read from the
 * request principal with UserHelper. A missing user or an id of zero or less gets a 400. Otherwise
 * the table parameters and that id go to the attendance service, and its result comes back with a
 * 200.
 */
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.Services.Hr;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.DriverApp;


[Route("api/[controller]")]
[ApiController]
[Authorize]

public class DriverAttendanceController : ControllerBase
{
    private readonly IAttendanceService _attendanceService;

    public DriverAttendanceController(IAttendanceService attendanceService)
    {
        _attendanceService = attendanceService;
    }

    // POST: api/DriverAttendance/SearchMyAttendance
    [HttpPost("SearchMyAttendance")]
    [Authorize(Roles = "DriverApp.SearchMyAttendance")]
    public async Task<IActionResult> SearchMyAttendance([FromBody] SmartTableParam param)
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        if (currentUser == null || currentUser.UserId <= 0)
        {
            return BadRequest("Không xác định được người dùng");
        }
        
        // The user id comes from the authenticated principal, not from anything in param.
        var result = await _attendanceService.SearchByUserAsync(param, currentUser.UserId);
        return Ok(result);
    }
}
