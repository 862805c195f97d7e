/*
 * Manages promotion programs via IPromotionProgramService, plus a usage-log search served by
 * IPromotionValidationService. A null lookup becomes a 404. Changes record the current user,
 * either on the model or, for status changes, as separate arguments.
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
public class PromotionProgramController : ControllerBase
{
    private readonly IPromotionProgramService _service;
    /// <summary>
    /// Used only by GetUsageLogs; the other actions never touch it.
    /// </summary>
    private readonly IPromotionValidationService _validationService;

    public PromotionProgramController(IPromotionProgramService service, IPromotionValidationService validationService)
    {
        _service = service;
        _validationService = validationService;
    }

    [HttpPost("Search")]
    public async Task<IActionResult> Search([FromBody] SmartTableParam param)
    {
        var result = await _service.Search(param);
        return Ok(result);
    }

    /// <summary>
    /// The route is just the id, as in GET api/PromotionProgram/12, so it shares its path with
    /// Delete and differs only by HTTP verb.
    /// </summary>
    [HttpGet("{id}")]
    public async Task<IActionResult> GetById(int id)
    {
        var result = await _service.GetById(id);
        if (result == null)
        {
            return NotFound("Không tìm thấy chương trình khuyến mãi");
        }
        return Ok(result);
    }

    [HttpPost("CreateOrUpdate")]
    public async Task<IActionResult> CreateOrUpdate([FromBody] PromotionProgramModel model)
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

    [HttpPost("ChangeStatus")]
    public async Task<IActionResult> ChangeStatus([FromBody] ChangeStatusModel model)
    {
        var user = UserHelper.GetCurrentUser(User);
        // User id and name are passed as arguments because ChangeStatusModel has no audit fields
        // to carry them.
        var result = await _service.ChangeStatus(model.Id, model.Status, user.UserId, user.UserName);
        return Ok(result);
    }

    [HttpPost("UsageLogs")]
    public async Task<IActionResult> GetUsageLogs([FromBody] SmartTableParam param, [FromQuery] int? promotionProgramId = null)
    {
        var result = await _validationService.GetUsageLogs(param, promotionProgramId);
        return Ok(result);
    }
}

/// <summary>
/// ChangeStatus body, a separate type from ChangeCodeStatusModel because it holds a PromotionStatus
/// rather than a PromotionCodeStatus.
/// </summary>
public class ChangeStatusModel
{
    public int Id { get; set; }
    public Lada.Framework.Data.Enums.PromotionStatus Status { get; set; }
}
