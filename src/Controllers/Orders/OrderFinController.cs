/*
 * Exposes endpoints to read an order's financial data, update it and record money collected,
 * delegating each call to IOrderFinService. Each action needs a login plus its own role. The two
 * PUT actions check model state, then stamp the caller's id and user name onto the model. They
 * reject the request when that id is not positive or the name is empty, before calling the
 * service.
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
public class OrderFinController : ControllerBase
{
    private readonly IOrderFinService _orderFinService;

    public OrderFinController(IOrderFinService orderFinService)
    {
        _orderFinService = orderFinService;
    }
    /// <summary>
    /// The id is bound from the query string because the route has no {id} segment. Unlike the fail
    /// reason controller, there is no not-found check here.
    /// </summary>
    [HttpGet("GetById")]
    [Authorize(Roles = "OrderFin.GetById")]
    public async Task<IActionResult> GetById(int id)
    {
        var result = await _orderFinService.GetById(id);
        return Ok(result);
    }

    [HttpPut("Update")]
    [Authorize(Roles = "OrderFin.Update")]
    public async Task<IActionResult> Update([FromBody] UpdateOrderFinModel model)
    {
        // Stops before the user lookup when model binding or validation attributes fail.
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        var currentUser = UserHelper.GetCurrentUser(User);
        model.UpdatedBy = currentUser.UserId;
        model.UpdatedByUserName = currentUser.UserName;

        // Runs after stamping, so it checks the values taken from the user's claims, not anything
        // the client sent.
        if (model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
        {
            return BadRequest("Không xác định được người dùng");
        }

        var result = await _orderFinService.Update(model);
        return Ok(result);
    }

    [HttpPut("CollectMoney")]
    [Authorize(Roles = "OrderFin.Collect")]
    public async Task<IActionResult> Collect([FromBody] CollectMoneyModel model)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        var currentUser = UserHelper.GetCurrentUser(User);
        model.UpdatedBy = currentUser.UserId;
        model.UpdatedByUserName = currentUser.UserName;

        if (model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
        {
            return BadRequest("Không xác định được người dùng");
        }

        var result = await _orderFinService.Collect(model);
        return Ok(result);
    }
}
