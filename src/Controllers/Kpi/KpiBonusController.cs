/*
 * Exposes KPI bonus management at api/KpiBonus in three groups: bonus policies, settings that
 * assign those policies, and a calculation engine that previews or generates bonuses. Each action
 * is a thin pass-through. Where needed it resolves the caller with UserHelper.GetCurrentUser, then
 * awaits one call on the matching injected service and returns the result as 200 OK. Only the two
 * by-id lookups turn a null result into 404. Requests share no state except the three service
 * references set in the constructor.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Kpi;
using Soldevel.BackEnd.Infrastructures.Services.Kpi;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Kpi;

/// <summary>
/// [controller] resolves to KpiBonus. The class-level Authorize requires an authenticated caller,
/// and each action's own role attribute must also be satisfied on top of it.
/// </summary>
[Route("api/[controller]")]
[ApiController]
[Authorize]
public class KpiBonusController : ControllerBase
{
    private readonly IKpiBonusPolicyService _policyService;
    private readonly IKpiBonusSettingService _settingService;
    private readonly IKpiBonusEngineService _engineService;

    public KpiBonusController(
        IKpiBonusPolicyService policyService,
        IKpiBonusSettingService settingService,
        IKpiBonusEngineService engineService)
    {
        _policyService = policyService;
        _settingService = settingService;
        _engineService = engineService;
    }

    #region Policy (chính sách thưởng)

    [HttpPost("SearchPolicy")]
    [Authorize(Roles = "KpiBonusPolicy.Search")]
    public async Task<IActionResult> SearchPolicy([FromBody] SmartTableParam param)
    {
        var result = await _policyService.Search(param);
        return Ok(result);
    }

    [HttpGet("GetPolicyById/{id}")]
    [Authorize(Roles = "KpiBonusPolicy.Search")]
    public async Task<IActionResult> GetPolicyById(int id)
    {
        var result = await _policyService.GetById(id);
        // A missing policy is reported as 404 here rather than as an OK response with an empty
        // body.
        if (result == null)
        {
            return NotFound();
        }

        return Ok(result);
    }

    [HttpGet("GetActivePolicies")]
    [Authorize(Roles = "KpiBonusPolicy.Search")]
    public async Task<IActionResult> GetActivePolicies()
    {
        var result = await _policyService.GetActiveAsync();
        return Ok(result);
    }

    [HttpPost("CreateOrUpdatePolicy")]
    [Authorize(Roles = "KpiBonusPolicy.CreateOrUpdate")]
    public async Task<IActionResult> CreateOrUpdatePolicy([FromBody] KpiBonusPolicyModel model)
    {
        // Policy writes pass the resolved user to the service, while the policy read actions above
        // do not.
        var user = UserHelper.GetCurrentUser(User);
        var result = await _policyService.CreateOrUpdate(model, user);
        return Ok(result);
    }

    [HttpDelete("DeletePolicy/{id}")]
    [Authorize(Roles = "KpiBonusPolicy.Delete")]
    public async Task<IActionResult> DeletePolicy(int id)
    {
        var user = UserHelper.GetCurrentUser(User);
        var result = await _policyService.Delete(id, user);
        return Ok(result);
    }

    #endregion

    #region Setting (gán chính sách thưởng)

    /// <summary>
    /// Setting endpoints reuse the KpiBonusPolicy role names. A role granted for a policy operation
    /// therefore also grants the matching setting operation.
    /// </summary>
    [HttpPost("SearchSetting")]
    [Authorize(Roles = "KpiBonusPolicy.Search")]
    public async Task<IActionResult> SearchSetting([FromBody] SmartTableParam param)
    {
        var user = UserHelper.GetCurrentUser(User);
        var result = await _settingService.Search(param, user);
        return Ok(result);
    }

    [HttpGet("GetSettingById/{id}")]
    [Authorize(Roles = "KpiBonusPolicy.Search")]
    public async Task<IActionResult> GetSettingById(int id)
    {
        var user = UserHelper.GetCurrentUser(User);
        var result = await _settingService.GetById(id, user);
        if (result == null)
        {
            return NotFound();
        }

        return Ok(result);
    }

    [HttpPost("CreateOrUpdateSetting")]
    [Authorize(Roles = "KpiBonusPolicy.CreateOrUpdate")]
    public async Task<IActionResult> CreateOrUpdateSetting([FromBody] KpiBonusSettingModel model)
    {
        var user = UserHelper.GetCurrentUser(User);
        var result = await _settingService.CreateOrUpdate(model, user);
        return Ok(result);
    }

    [HttpPost("BulkAssignSetting")]
    [Authorize(Roles = "KpiBonusPolicy.CreateOrUpdate")]
    public async Task<IActionResult> BulkAssignSetting([FromBody] KpiBonusSettingBulkModel model)
    {
        var user = UserHelper.GetCurrentUser(User);
        // The whole bulk request is handed to the service in a single BulkAssign call, and that
        // one result is returned. CreateOrUpdateSetting, by contrast, handles a single setting
        // model.
        var result = await _settingService.BulkAssign(model, user);
        return Ok(result);
    }

    [HttpDelete("DeleteSetting/{id}")]
    [Authorize(Roles = "KpiBonusPolicy.Delete")]
    public async Task<IActionResult> DeleteSetting(int id)
    {
        var user = UserHelper.GetCurrentUser(User);
        var result = await _settingService.Delete(id, user);
        return Ok(result);
    }

    #endregion

    #region Calculation Engine (tính thưởng)

    /// <summary>
    /// Preview needs only the Search role, while Generate below needs the CreateOrUpdate role, even
    /// though both take the same KpiBonusRunModel.
    /// </summary>
    [HttpPost("Preview")]
    [Authorize(Roles = "KpiBonusPolicy.Search")]
    public async Task<IActionResult> Preview([FromBody] KpiBonusRunModel model)
    {
        var user = UserHelper.GetCurrentUser(User);
        // The preview receives only the caller's UserId, whereas GenerateAsync in the next action
        // receives the full user object.
        var result = await _engineService.PreviewAsync(model, user.UserId);
        return Ok(result);
    }

    [HttpPost("Generate")]
    [Authorize(Roles = "KpiBonusPolicy.CreateOrUpdate")]
    public async Task<IActionResult> Generate([FromBody] KpiBonusRunModel model)
    {
        var user = UserHelper.GetCurrentUser(User);
        var result = await _engineService.GenerateAsync(model, user);
        return Ok(result);
    }

    #endregion
}
