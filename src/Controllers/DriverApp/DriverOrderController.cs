/*
 * Read and ordering endpoints for a driver's own orders, all backed by the driver app order
 * service. Each action reads the caller from the request principal and returns 400 with separate
 * messages for a missing user and for an id of zero or less. It then calls the service with that
 * id, so limiting results to the driver happens in the service. Service exceptions become a 500
 * with a message specific to the action.
 */
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.DriverApp;
using Soldevel.BackEnd.Infrastructures.Services.DriverApp;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.DriverApp;

[Route("api/[controller]")]
[ApiController]
[Authorize]

public class DriverOrderController : ControllerBase
{
    private readonly IDriverAppOrderService _driverAppOrderService;

    public DriverOrderController(IDriverAppOrderService driverAppOrderService)
    {
        _driverAppOrderService = driverAppOrderService;
    }
    
    // POST: api/DriverOrder/SearchOrders
    [HttpPostAttribute("SearchOrders")]
    [Authorize(Roles = "DriverApp.SearchOrders")]
    public async Task<IActionResult> SearchOrders([FromBody] SmartTableParam param)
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

        try
        {
            // Search and SearchActiveOrders take the same body type and the same caller id. Which
            // orders count as active is decided in the service.
            var result = await _driverAppOrderService.Search(param, currentUser.UserId);
            return Ok(result);
        }
        catch (Exception)
        {
            return StatusCode(500, "Đã xảy ra lỗi khi tìm kiếm đơn hàng");
        }
    }
    
    // POST: api/DriverOrder/SearchActiveOrders
    [HttpPostAttribute("SearchActiveOrders")]
    [Authorize(Roles = "DriverApp.SearchActiveOrders")]
    public async Task<IActionResult> SearchActiveOrders([FromBody] SmartTableParam param)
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

        try
        {
            var result = await _driverAppOrderService.SearchActiveOrders(param, currentUser.UserId);
            return Ok(result);
        }
        catch (Exception ex)
        {
            // Unlike the other actions in this controller, this 500 response adds the exception
            // message to the fixed text.
            return StatusCode(500, $"Đã xảy ra lỗi khi tìm kiếm đơn hàng hoạt động: {ex.Message}");
        }
    }

    // GET: api/DriverOrder/GetOrder/{id}
    // Lấy thông tin chi tiết đơn hàng để tài xế thao tác
    [HttpGetAttribute("GetOrder/{id}")]
    [Authorize(Roles = "DriverApp.GetOrder")]
    public async Task<IActionResult> GetOrder(int id)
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

        try
        {
            // The order id from the route and the caller's id both go to GetById. How a mismatch
            // between them is handled is decided by the service.
            var result = await _driverAppOrderService.GetById(id, currentUser.UserId);
            return Ok(result);
        }
        catch (Exception)
        {
            return StatusCode(500, "Đã xảy ra lỗi khi lấy thông tin đơn hàng");
        }
    }

    // POST: api/DriverOrder/ReorderOrders
    // Sắp xếp thứ tự đơn hàng
    [HttpPostAttribute("ReorderOrders")]
    [Authorize(Roles = "DriverApp.ReorderOrders")]
    public async Task<IActionResult> ReorderOrders([FromBody] ReorderModel model)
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

        try
        {
            // ReorderModel binds from the JSON body. It goes to ReorderOrders with the caller's
            // id, and the service's result comes back with a 200 as it is.
            var result = await _driverAppOrderService.ReorderOrders(model, currentUser.UserId);
            return Ok(result);
        }
        catch (Exception)
        {
            return StatusCode(500, "Đã xảy ra lỗi khi sắp xếp đơn hàng");
        }
    }
}
