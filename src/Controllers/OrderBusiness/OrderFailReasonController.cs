/*
 * Exposes HTTP endpoints under api/OrderFailReason for searching, reading, saving and deleting
 * order fail reasons, and hands all the work to IOrderFailReasonService. Every action needs a
 * login and also its own role. The two write actions first resolve the caller and stamp the
 * caller's id and user name onto the posted model, then call the service. Service results go back
 * unchanged in a 200 response.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.OrderBusiness;
using Soldevel.BackEnd.Infrastructures.Services.OrderBusiness;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.DTO.SmartTable;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.OrderBusiness;

[Route("api/[controller]")]
[ApiController]
[Authorize]
public class OrderFailReasonController : ControllerBase
{
    private readonly IOrderFailReasonService _service;

    public OrderFailReasonController(IOrderFailReasonService service)
    {
        _service = service;
    }

    [HttpPost("Search")]
    [Authorize(Roles = "OrderFailReason.Search")]
    public async Task<IActionResult> Search([FromBody] SmartTableParam param)
    {
        var result = await _service.Search(param);
        return Ok(result);
    }

    [HttpGet("GetById/{id}")]
    [Authorize(Roles = "OrderFailReason.GetById")]
    public async Task<IActionResult> GetById(int id)
    {
        var item = await _service.GetById(id);
        // A missing record gets a 400 response with a message, not a 404.
        if (item == null)
            return BadRequest("Không tìm thấy bản ghi");
        return Ok(item);
    }

    [HttpPost("CreateOrUpdate")]
    [Authorize(Roles = "OrderFailReason.CreateOrUpdate")]
    public async Task<IActionResult> CreateOrUpdate([FromBody] OrderFailReasonModel model)
    {
        var current = UserHelper.GetCurrentUser(User);
        if (current == null)
            return BadRequest("Không có người dùng");
        // A resolved user whose id is zero or negative is rejected before anything is written.
        if (current.UserId <= 0)
            return BadRequest("Không xác định được người dùng");
        // Both audit fields are overwritten from the authenticated user, so any values sent in the
        // body are ignored.
        model.UpdatedBy = current.UserId;
        model.UpdatedByUserName = current.UserName;

        var result = await _service.CreateOrUpdate(model);
        return Ok(result);
    }

    [HttpPost("Delete")]
    [Authorize(Roles = "OrderFailReason.Delete")]
    public async Task<IActionResult> Delete([FromBody] OrderFailReasonModel model)
    {
        var current = UserHelper.GetCurrentUser(User);
        if (current == null)
            return BadRequest("Không có người dùng");
        if (current.UserId <= 0)
            return BadRequest("Không xác định được người dùng");
        // Delete gets the full posted model, stamped the same way as CreateOrUpdate, rather than
        // just an id.
        model.UpdatedBy = current.UserId;
        model.UpdatedByUserName = current.UserName;

        var result = await _service.Delete(model);
        return Ok(result);
    }
}
