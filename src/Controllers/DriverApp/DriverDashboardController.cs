/*
 * Returns the signed-in driver's dashboard. The user is read from the request principal, and two
 * separate checks return 400 for a missing user and for an id of zero or less. The dashboard
 * service is then called with that id, and its result comes back with a 200.
 */
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.DriverApp;
using Soldevel.BackEnd.Infrastructures.Services.DriverApp;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.DriverApp;

[Route("api/[controller]")]
[ApiController]
[Authorize]

public class DriverDashboardController : ControllerBase
{
    private readonly IDriverAppService _driverAppService;

    public DriverDashboardController(IDriverAppService driverAppService)
    {
        _driverAppService = driverAppService;
    }

    // GET: api/DriverDashboard/GetDashboard
    [HttpGetAttribute("GetDashboard")]
    [Authorize(Roles = "DriverApp.GetDashboard")]
    public async Task<IActionResult> GetDashboard()
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        if (currentUser == null)
        {
            return BadRequest("Không có người dùng");
        }

        if (currentUser.UserId <= 0)
        {
            return BadRequest("Không xác định được người dùng");
        }

        // Any exception from the service becomes a 500 with a fixed message. The exception itself
        // is not included in the response.
        try
        {
            var result = await _driverAppService.GetDashboard(currentUser.UserId);
            return Ok(result);
        }
        catch (Exception)
        {
            return StatusCode(500, "Đã xảy ra lỗi khi lấy dữ liệu dashboard");
        }
    }
}
