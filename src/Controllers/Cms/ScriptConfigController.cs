/*
 * Exposes search, read, save and delete endpoints for script configuration records through
 * IScriptConfigService, each behind its own "ScriptConfig.*" role. Its replies differ from the
 * sibling controllers: a missing record gives a 404, and both a failed identity check and a delete
 * reply with anonymous Success objects.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.Services.Cms;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Cms;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class ScriptConfigController : ControllerBase
{
    private readonly IScriptConfigService _service;

    public ScriptConfigController(IScriptConfigService service)
    {
        _service = service;
    }

    [HttpPost("Search")]
    [Authorize(Roles = "ScriptConfig.Search")]
    public async Task<IActionResult> Search([FromBody] SmartTableParam param)
    {
        var result = await _service.Search(param);
        return Ok(result);
    }

    [HttpGet("GetById")]
    [Authorize(Roles = "ScriptConfig.GetById")]
    public async Task<IActionResult> GetById(int id)
    {
        var result = await _service.GetByIdAsync(id);
        // A null from GetByIdAsync turns into a 404 instead of a 200 with an empty body.
        return result == null
            ? NotFound()
            : Ok(result);
    }

    [HttpPost("CreateOrUpdate")]
    [Authorize(Roles = "ScriptConfig.CreateOrUpdate")]
    public async Task<IActionResult> CreateOrUpdate([FromBody] ScriptConfigModel model)
    {
        var result = new Infrastructures.DTO.Results.Cms.ScriptConfigResult();
        var user = UserHelper.GetCurrentUser(User);
        model.UpdatedBy = user.UserId;
        model.UpdatedByUserName = user.UserName;

        // UpdatedBy is tested for null before the range check. A failure is reported as a 200 with
        // Success false plus the id and name that were found.
        if (model.UpdatedBy == null || model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
        {
            return Ok(new { Success = false, Message = $"Không xác định được người dùng {user.UserId} - {user.UserName}" });
        }

        result = await _service.CreateOrUpdate(model);
        return Ok(result);
    }

    [HttpDelete("Delete")]
    [Authorize(Roles = "ScriptConfig.Delete")]
    public async Task<IActionResult> Delete(int id)
    {
        // A fixed Success true is sent once DeleteAsync completes; if it throws, the exception
        // propagates instead.
        await _service.DeleteAsync(id);
        return Ok(new { Success = true });
    }
}
