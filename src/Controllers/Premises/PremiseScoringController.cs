/*
 * Manages the criteria used for premise scoring through IPremiseScoringService: search, single
 * lookup, create-or-update, delete, and a list of active criteria, each result returned with 200
 * OK. Only create-or-update records who made the change, copying the current user's id and name
 * onto the model before the call.
 */
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Premises;
using Soldevel.BackEnd.Infrastructures.Services.Premises;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Premises;

[Route("api/[controller]")]
[ApiController]
[Authorize]
public class PremiseScoringController : ControllerBase
{
    private readonly IPremiseScoringService _service;

    public PremiseScoringController(IPremiseScoringService service)
    {
        _service = service;
    }

    /// <summary>
    /// SmartTableParam is posted in the body, which is why this read uses POST rather than GET.
    /// </summary>
    [HttpPost("SearchCriteria")]
    [Authorize(Roles = "PremiseScoring.SearchCriteria")]
    public async Task<IActionResult> SearchCriteria([FromBody] SmartTableParam param)
    {
        var result = await _service.SearchCriteria(param);
        return Ok(result);
    }

    [HttpGet("GetCriteriaById/{id}")]
    [Authorize(Roles = "PremiseScoring.GetCriteriaById")]
    public async Task<IActionResult> GetCriteriaById(int id)
    {
        var result = await _service.GetCriteriaById(id);
        return Ok(result);
    }

    [HttpPost("CreateOrUpdateCriteria")]
    [Authorize(Roles = "PremiseScoring.CreateOrUpdateCriteria")]
    public async Task<IActionResult> CreateOrUpdateCriteria([FromBody] PremiseScoringCriteriaModel model)
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        // Body values for the audit fields are overwritten, so clients cannot set the author.
        model.UpdatedBy = currentUser.UserId;
        model.UpdatedByUserName = currentUser.UserName;
        var result = await _service.CreateOrUpdateCriteria(model);
        return Ok(result);
    }

    [HttpDelete("DeleteCriteria/{id}")]
    [Authorize(Roles = "PremiseScoring.DeleteCriteria")]
    public async Task<IActionResult> DeleteCriteria(int id)
    {
        var result = await _service.DeleteCriteria(id);
        return Ok(result);
    }

    /// <summary>
    /// Takes no input, so which criteria count as active is left entirely to the service.
    /// </summary>
    [HttpGet("GetAllActiveCriteria")]
    [Authorize(Roles = "PremiseScoring.GetAllActiveCriteria")]
    public async Task<IActionResult> GetAllActiveCriteria()
    {
        var result = await _service.GetAllActiveCriteria();
        return Ok(result);
    }
}
