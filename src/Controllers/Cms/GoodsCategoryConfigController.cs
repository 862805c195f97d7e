/*
 * Exposes endpoints for goods category configuration records. Each one passes its input straight
 * to IGoodsCategoryConfigService and wraps the result in a 200 response. Every action requires an
 * authenticated caller. Search, read, save and delete also require a matching
 * "GoodsCategoryConfig.*" role. The lookups by category and for active records require only
 * authentication. The controller keeps no state apart from the injected service.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.Services.Cms;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Cms;

[Route("api/[controller]")]
[ApiController]
[Authorize]
public class GoodsCategoryConfigController : ControllerBase
{
    #region methods

    private readonly IGoodsCategoryConfigService _service;

    public GoodsCategoryConfigController(IGoodsCategoryConfigService service)
    {
        _service = service;
    }

    [HttpPost("Search")]
    [Authorize(Roles = "GoodsCategoryConfig.Search")]
    public async Task<IActionResult> Search([FromBody] SmartTableParam param)
    {
        var result = await _service.Search(param);
        return Ok(result);
    }

    [HttpGet("GetById/{id}")]
    [Authorize(Roles = "GoodsCategoryConfig.GetById")]
    public async Task<IActionResult> GetById(int id)
    {
        var result = await _service.GetById(id);
        return Ok(result);
    }

    [HttpPost("CreateOrUpdate")]
    [Authorize(Roles = "GoodsCategoryConfig.CreateOrUpdate")]
    public async Task<IActionResult> CreateOrUpdate([FromBody] GoodsCategoryConfigModel model)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        // The editor's id and name come from the caller's claims and overwrite any UpdatedBy
        // values sent in the body.
        var user = UserHelper.GetCurrentUser(User);
        model.UpdatedBy = user.UserId;
        model.UpdatedByUserName = user.UserName;

        // If the claims give no positive id or no name, the save is refused with a 200 that
        // carries a failed BaseResult, not a 400, so callers must check Result. The message means
        // "Could not determine the user" and is followed by the id and name found.
        if (model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
        {
            return Ok(new BaseResult { Result = Result.Fail, Message = $"Không xác định được người dùng {user.UserId} - {user.UserName}" });
        }

        var result = await _service.CreateOrUpdate(model);
        return Ok(result);
    }

    [HttpDelete("Delete/{id}")]
    [Authorize(Roles = "GoodsCategoryConfig.Delete")]
    public async Task<IActionResult> Delete(int id)
    {
        var result = await _service.Delete(id);
        return Ok(result);
    }

    /// <summary>
    /// There is no role attribute here, so any authenticated user can read configurations by
    /// category id.
    /// </summary>
    [HttpGet("GetByCategoryId/{categoryId}")]
    public async Task<IActionResult> GetByCategoryId(int categoryId)
    {
        var result = await _service.GetByCategoryId(categoryId);
        return Ok(result);
    }

    [HttpGet("GetAllActive")]
    public async Task<IActionResult> GetAllActive()
    {
        var result = await _service.GetAllActive();
        return Ok(result);
    }

    #endregion methods
}
