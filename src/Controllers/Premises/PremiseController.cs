/*
 * Serves premise records through IPremiseService: paged search, lookup, create-or-update, delete,
 * status and financial changes, and media removal, each result returned with 200 OK. Actions that
 * change a record first copy UpdatedBy and UpdatedByUserName from the current user's claims onto
 * the model, so the service gets the author without the client supplying it. Deletes pass only the
 * id.
 */
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Premises;
using Soldevel.BackEnd.Infrastructures.Services.Premises;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Premises;

/// <summary>
/// Class-level [Authorize] demands an authenticated caller, and each action also requires its own
/// Premise role.
/// </summary>
[Route("api/[controller]")]
[ApiController]
[Authorize]
public class PremiseController : ControllerBase
{
    private readonly IPremiseService _service;

    public PremiseController(IPremiseService service)
    {
        _service = service;
    }

    [HttpPost("Search")]
    [Authorize(Roles = "Premise.Search")]
    public async Task<IActionResult> Search([FromBody] SmartTableParam param)
    {
        var result = await _service.Search(param);
        return Ok(result);
    }

    /// <summary>
    /// The id is a path segment, as in GetById/7, rather than a query value.
    /// </summary>
    [HttpGet("GetById/{id}")]
    [Authorize(Roles = "Premise.GetById")]
    public async Task<IActionResult> GetById(int id)
    {
        var result = await _service.GetById(id);
        return Ok(result);
    }

    /// <summary>
    /// [FromForm] binds from form fields rather than a JSON body, so clients must post form data
    /// here while ChangeStatus and UpdateFinancial take JSON.
    /// </summary>
    [HttpPost("CreateOrUpdate")]
    [Authorize(Roles = "Premise.CreateOrUpdate")]
    public async Task<IActionResult> CreateOrUpdate([FromForm] PremiseModel model)
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        model.UpdatedBy = currentUser.UserId;
        model.UpdatedByUserName = currentUser.UserName;
        var result = await _service.CreateOrUpdate(model);
        return Ok(result);
    }

    /// <summary>
    /// Only the id goes to the service, so no user is recorded for a delete at this layer.
    /// </summary>
    [HttpDelete("Delete/{id}")]
    [Authorize(Roles = "Premise.Delete")]
    public async Task<IActionResult> Delete(int id)
    {
        var result = await _service.Delete(id);
        return Ok(result);
    }

    [HttpPost("ChangeStatus")]
    [Authorize(Roles = "Premise.ChangeStatus")]
    public async Task<IActionResult> ChangeStatus([FromBody] PremiseStatusModel model)
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        model.UpdatedBy = currentUser.UserId;
        model.UpdatedByUserName = currentUser.UserName;
        var result = await _service.ChangeStatus(model);
        return Ok(result);
    }

    [HttpPost("UpdateFinancial")]
    [Authorize(Roles = "Premise.UpdateFinancial")]
    public async Task<IActionResult> UpdateFinancial([FromBody] PremiseFinancialModel model)
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        model.UpdatedBy = currentUser.UserId;
        model.UpdatedByUserName = currentUser.UserName;
        var result = await _service.UpdateFinancial(model);
        return Ok(result);
    }

    [HttpDelete("DeleteMedia/{id}")]
    [Authorize(Roles = "Premise.DeleteMedia")]
    public async Task<IActionResult> DeleteMedia(int id)
    {
        var result = await _service.DeleteMedia(id);
        return Ok(result);
    }
}
