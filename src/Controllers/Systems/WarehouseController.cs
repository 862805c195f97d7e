/*
 * Exposes warehouse inbound receipt and driver lookup endpoints, each scoped to the caller's
 * agency. Every action first takes the caller from the claims, requires a positive user id, then
 * reloads the user from the user service and rejects a missing or locked account. Only after these
 * checks does it call the warehouse service. The driver endpoints limit results to the caller's
 * AgencyId, and inbound writes carry the reloaded user's id and name.
 */
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Business.Warehouses;
using Soldevel.BackEnd.Infrastructures.Services.Business;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Systems;

[Route("api/[controller]")]
[ApiController]
[Authorize]
public class WarehouseController : ControllerBase
{
    private readonly IWarehouseService _warehouseService;
    private readonly IUserService _userService;

    public WarehouseController(IUserService userService, IWarehouseService warehouseService)
    {
        _userService = userService;
        _warehouseService = warehouseService;
    }

    [HttpPost("Inbound")]
    [Authorize(Roles = "Warehouse.Inbound")]
    public async Task<IActionResult> Inbound([FromBody] InboundModel model)
    {
        var user = UserHelper.GetCurrentUser(User);
        if (user == null)
        {
            return BadRequest("Không có người dùng");
        }

        if (user.UserId <= 0)
        {
            return BadRequest("Không xác định được người dùng");
        }

        var userInfo = await _userService.GetByIdAsync(user.UserId);
        // The account is reloaded from the user service, so a user who is locked after the token
        // was issued is refused here.
        if (userInfo == null || userInfo.Id <= 0 || userInfo.IsLocked)
        {
            return BadRequest("Tài khoản không hợp lệ!");
        }


        // The audit fields are overwritten with values from the database record, so values sent by
        // the client for them are discarded.
        model.UpdatedBy = userInfo.Id;
        model.UpdatedByUserName = userInfo.UserName;
        var result = await _warehouseService.Inbound(model);
        return Ok(result);
    }

    [HttpGet("SearchDrivers")]
    [Authorize(Roles = "Warehouse.SearchDrivers")]
    public async Task<IActionResult> SearchDrivers(string keyword = "", int pageNumber = 1, int pageSize = 10)
    {
        var user = UserHelper.GetCurrentUser(User);
        if (user == null)
        {
            return BadRequest("Không có người dùng");
        }

        if (user.UserId <= 0)
        {
            return BadRequest("Không xác định được người dùng");
        }

        var userInfo = await _userService.GetByIdAsync(user.UserId);
        if (userInfo == null || userInfo.Id <= 0 || userInfo.IsLocked)
        {
            return BadRequest("Tài khoản không hợp lệ!");
        }

        // The keyword is normalised to a trimmed string, with null or empty becoming "".
        keyword = string.IsNullOrEmpty(keyword) ? "" : keyword.Trim();
        // Only negative values are replaced. For example, pageNumber=-3 becomes 1 and pageSize=-1
        // becomes 10, but 0 passes through unchanged for either.
        pageNumber = pageNumber < 0 ? 1 : pageNumber;
        pageSize = pageSize < 0 ? 10 : pageSize;

        // The agency comes from the caller's record, not from the request, so the search covers
        // only that agency's drivers.
        var result = await _warehouseService.SearchDriversAsync(userInfo.AgencyId, keyword, pageNumber, pageSize);

        return Ok(result);

    }

    [HttpGet("GetInboundOrders")]
    [Authorize(Roles = "Warehouse.GetInboundOrdersByDriversAsync")]
    public async Task<IActionResult> GetInboundOrdersByDriversAsync(int userId, int pageNumber = 1, int pageSize = 10)
    {
        var user = UserHelper.GetCurrentUser(User);
        if (user == null)
        {
            return BadRequest("Không có người dùng");
        }

        if (user.UserId <= 0)
        {
            return BadRequest("Không xác định được người dùng");
        }

        var userInfo = await _userService.GetByIdAsync(user.UserId);
        if (userInfo == null || userInfo.Id <= 0 || userInfo.IsLocked)
        {
            return BadRequest("Tài khoản không hợp lệ!");
        }

        // The userId query parameter is the driver's id, not the caller's. A driver in another
        // agency gets the same "not found" reply as a driver who does not exist.
        var driverInfo = await _userService.GetByIdAsync(userId);
        if (driverInfo == null || driverInfo.Id <= 0 || driverInfo.AgencyId != userInfo.AgencyId)
        {
            return BadRequest("Không tìm thấy tài xế");
        }

        pageNumber = pageNumber < 0 ? 1 : pageNumber;
        pageSize = pageSize < 0 ? 10 : pageSize;

        // After the agency check, the service is queried by the driver id alone, with the same
        // rules for negative page values as above.
        var result = await _warehouseService.GetInboundOrdersByDriversAsync(userId, pageNumber, pageSize);

        return Ok(result);

    }
}
