/*
 * Handles promotion codes through IPromotionCodeService: search, lookup, create-or-update, delete,
 * bulk generation and status change. Beyond the class-level [Authorize] the actions name no roles,
 * so any authenticated caller reaches them. Create-or-update and generation stamp the current user
 * onto the model first, while status changes and deletes send no user.
 */
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Promotions;
using Soldevel.BackEnd.Infrastructures.Services.Promotions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Promotions;

[Route("api/[controller]")]
[ApiController]
[Authorize]
public class PromotionCodeController : ControllerBase
{
    private readonly IPromotionCodeService _service;

    public PromotionCodeController(IPromotionCodeService service)
    {
        _service = service;
    }

    [HttpPost("Search")]
    public async Task<IActionResult> Search([FromBody] SmartTableParam param, [FromQuery] int? promotionProgramId = null)
    {
        var result = await _service.Search(param, promotionProgramId);
        return Ok(result);
    }

    [HttpGet("{id}")]
    public async Task<IActionResult> GetById(int id)
    {
        var result = await _service.GetById(id);
        // A null from the service becomes a 404 with a fixed message instead of a 200 with an
        // empty body.
        if (result == null)
        {
            return NotFound("Không tìm thấy mã khuyến mãi");
        }
        return Ok(result);
    }

    [HttpPost("CreateOrUpdate")]
    public async Task<IActionResult> CreateOrUpdate([FromBody] PromotionCodeModel model)
    {
        var user = UserHelper.GetCurrentUser(User);
        model.UpdatedBy = user.UserId;
        model.UpdatedByUserName = user.UserName;
        
        var result = await _service.CreateOrUpdate(model);
        return Ok(result);
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(int id)
    {
        var result = await _service.Delete(id);
        return Ok(result);
    }

    [HttpPost("GenerateCodes")]
    public async Task<IActionResult> GenerateCodes([FromBody] GenerateCodesModel model)
    {
        var user = UserHelper.GetCurrentUser(User);
        model.UpdatedBy = user.UserId;
        model.UpdatedByUserName = user.UserName;

        var result = await _service.GenerateCodes(model);
        return Ok(result);
    }

    [HttpPost("ChangeStatus")]
    public async Task<IActionResult> ChangeStatus([FromBody] ChangeCodeStatusModel model)
    {
        // Only Id and Status are unpacked from the model, so the service sees no user.
        var result = await _service.ChangeStatus(model.Id, model.Status);
        return Ok(result);
    }
}

/// <summary>
/// Request body for ChangeStatus, declared beside the controller in the same namespace.
/// </summary>
public class ChangeCodeStatusModel
{
    public int Id { get; set; }
    public Lada.Framework.Data.Enums.PromotionCodeStatus Status { get; set; }
}
