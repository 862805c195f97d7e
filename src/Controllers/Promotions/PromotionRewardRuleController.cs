/*
 * Lists, creates or updates, and deletes the reward rules of promotion programs through
 * IPromotionRewardRuleService, returning each result with 200 OK.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Promotions;
using Soldevel.BackEnd.Infrastructures.Services.Promotions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Promotions;

[Route("api/[controller]")]
[ApiController]
[Authorize]
public class PromotionRewardRuleController : ControllerBase
{
    private readonly IPromotionRewardRuleService _ruleService;

    public PromotionRewardRuleController(IPromotionRewardRuleService ruleService)
    {
        _ruleService = ruleService;
    }

    /// <summary>
    /// programId is read from the path, as in api/PromotionRewardRule/ByProgram/3.
    /// </summary>
    [HttpGet("ByProgram/{programId}")]
    public async Task<IActionResult> GetByProgramId(int programId)
    {
        var result = await _ruleService.GetByProgramId(programId);
        return Ok(result);
    }

    [HttpPost("CreateOrUpdate")]
    public async Task<IActionResult> CreateOrUpdate([FromBody] PromotionRewardRuleModel model)
    {
        // Unlike the other promotion controllers, no user is stamped on the model before saving.
        var result = await _ruleService.CreateOrUpdate(model);
        return Ok(result);
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(int id)
    {
        var result = await _ruleService.Delete(id);
        return Ok(result);
    }
}
