/*
 * Exposes order addresses over HTTP for reading, editing, moving map coordinates and resolving a
 * shared map link, with each action handing off to IOrderAddressService and returning its result
 * in 200 OK. Both write actions run in the same order: check model state, overwrite the audit
 * fields from the signed-in user, refuse if that user cannot be identified, and only then call the
 * service.
 */
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Shared;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Orders;
using Soldevel.BackEnd.Infrastructures.Services.Orders;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Orders;

/// <summary>
/// Class-level [Authorize] requires an authenticated caller, and each action adds its own role
/// requirement on top.
/// </summary>
[Route("api/[controller]")]
[ApiController]
[Authorize]
public class OrderAddressController : ControllerBase
{
    private readonly IOrderAddressService _orderAddressService;
    private readonly Soldevel.BackEnd.Infrastructures.Services.Crm.ICustomerService _customerService;

    public OrderAddressController(
        IOrderAddressService orderAddressService,
        Soldevel.BackEnd.Infrastructures.Services.Crm.ICustomerService customerService)
    {
        _orderAddressService = orderAddressService;
        _customerService = customerService;
    }

    /// <summary>
    /// The id comes from the query string (GetById?id=5), not the route.
    /// </summary>
    [HttpGet("GetById")]
    [Authorize(Roles = "OrderAddress.GetById")]
    public async Task<IActionResult> GetById(int id)
    {
        var result = await _orderAddressService.GetById(id);
        return Ok(result);
    }

    [HttpPut("Update")]
    [Authorize(Roles = "OrderAddress.Update")]
    public async Task<IActionResult> Update([FromBody] UpdateOrderAddressModel model)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        var user = UserHelper.GetCurrentUser(User);
        // Any UpdatedBy or UpdatedByUserName sent in the body is replaced here, so the audit
        // fields always reflect the token's user.
        model.UpdatedBy = user.UserId;
        model.UpdatedByUserName = user.UserName;

        // A missing user id or name in the claims gives a 400 before the service is touched.
        if (model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
        {
            return BadRequest("Không xác định được người dùng");
        }

        var result = await _orderAddressService.Update(model);
       
        return Ok(result);
    }

    [HttpPut("UpdateCoord")]
    [Authorize(Roles = "OrderAddress.Update")]
    public async Task<IActionResult> UpdateCoord([FromBody] UpdateOrderAddressCoordModel model)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        var user = UserHelper.GetCurrentUser(User);
        model.UpdatedBy = user.UserId;
        model.UpdatedByUserName = user.UserName;

        if (model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
        {
            return BadRequest("Không xác định được người dùng");
        }

        var result = await _orderAddressService.UpdateCoord(model);
        return Ok(result);
    }


    [HttpPost("ResolveMapLink")]
    [Authorize(Roles = "OrderAddress.Update,CustomerAddress.CreateOrUpdate")]
    public async Task<IActionResult> ResolveMapLink([FromBody] ResolveMapLinkModel model)
    {
        // A missing body makes model null, so the service receives a null Url.
        var result = await _orderAddressService.ResolveMapLink(model?.Url);
        return Ok(result);
    }
}
