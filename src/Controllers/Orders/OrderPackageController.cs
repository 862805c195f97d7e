/*
 * Exposes endpoints to read an order's packages, with or without unit details, and to update them,
 * delegating to IOrderPackageService. Every action needs a login plus its own role. Update checks
 * model state, stamps the caller's id and user name onto the model, and rejects a non-positive id
 * or an empty name before calling the service.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Shared;
using Soldevel.BackEnd.Infrastructures.Services.Orders;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Orders;

[Route("api/[controller]")]
[ApiController]
[Authorize]
public class OrderPackageController : ControllerBase
{
    private readonly IOrderPackageService _orderPackageService;

    public OrderPackageController(IOrderPackageService orderPackageService)
    {
        _orderPackageService = orderPackageService;
    }

    /// <summary>
    /// The id comes from the query string and is passed to the service as an order id.
    /// </summary>
    [HttpGet("GetByOrderId")]
    [Authorize(Roles = "OrderPackage.GetByOrderId")]
    public async Task<IActionResult> GetByOrderId(int id)
    {
        var result = await _orderPackageService.GetByOrderId(id);
        return Ok(result);
    }

    /// <summary>
    /// Uses the same query id as GetByOrderId but calls the service variant that includes unit
    /// data.
    /// </summary>
    [HttpGet("GetByOrderIdWithUnits")]
    [Authorize(Roles = "OrderPackage.GetByOrderIdWithUnits")]
    public async Task<IActionResult> GetByOrderIdWithUnits(int id)
    {
        var result = await _orderPackageService.GetByOrderIdWithUnits(id);
        return Ok(result);
    }

    [HttpPut("Update")]
    [Authorize(Roles = "OrderPackage.Update")]
    public async Task<IActionResult> Update(UpdateOrderPackageModel model)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        var currentUser = UserHelper.GetCurrentUser(User);
        model.UpdatedBy = currentUser.UserId;
        model.UpdatedByUserName = currentUser.UserName;

        // Checks the values just copied from the authenticated user, so the client cannot supply
        // them.
        if (model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
        {
            return BadRequest("Thông tin người dùng không hợp lệ");
        }

        var result = await _orderPackageService.Update(model);
        return Ok(result);
    }
}
