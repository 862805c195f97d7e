/*
 * Exposes HTTP endpoints under api/Role for searching, reading, creating, updating and deleting
 * roles and for setting roles through SetRoleModel. Each action needs its own role claim besides
 * login and forwards to IRoleService. Actions that need the caller read it from the request's
 * claims through UserHelper. When no caller is found, they answer 200 with an empty list or an
 * error BaseResult rather than an error status, so clients must inspect the Result field.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Identity;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Itentity;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Users;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Identity;

[Route("api/[controller]")]
[ApiController]
[Authorize]
public class RoleController : ControllerBase
{
    private readonly IRoleService _roleService;

    public RoleController(IRoleService roleService)
    {
        _roleService = roleService;
    }

    #region ✅ Search

    [HttpPost("Search")]
    [Authorize(Roles = "Role.Search")]
    public async Task<IActionResult> Search(SmartTableParam param)
    {
        var result = await _roleService.SearchAsync(param);
        return Ok(result);
    }

    #endregion

    #region ✅ Get tất cả vai trò hiện có

    [HttpGet("GetRoles")]
    [Authorize(Roles = "Role.GetRoles")]
    public async Task<IActionResult> GetRoles()
    {
        // Starts empty so a request with no resolvable user still receives a JSON list.
        var result = new List<RoleItem>();
        var currentUser = UserHelper.GetCurrentUser(User);
        if (currentUser is null)
            return Ok(result);
        // Roles are fetched by the calling user's id, so the returned set depends on who asks.
        result = await _roleService.GetRolesAsync(currentUser.UserId);
        return Ok(result);
    }

    #endregion

    #region ✅ Get by Id

    [HttpGet("GetById")]
    [Authorize(Roles = "Role.GetById")]
    public async Task<IActionResult> GetById(int roleId)
    {
        var result = await _roleService.GetByIdAsync(roleId);
        return Ok(result);
    }

    #endregion
    #region ✅ Create or Update

    [HttpPost("CreateOrUpdate")]
    [Authorize(Roles = "Role.CreateOrUpdate")]
    public async Task<IActionResult> CreateOrUpdate([FromBody] RoleModel model)
    {
        var result = new BaseResult();
        var currentUser = UserHelper.GetCurrentUser(User);
        if (currentUser is null)
        {
            result.Result = Result.Error;
            result.Message = "Không xác định được người dùng";
            return Ok(result);
        }

        // Audit fields come from the caller's claims and overwrite any sent in the body.
        model.UpdatedBy = currentUser.UserId;
        model.UpdatedByUserName = currentUser.UserName;
        result = await _roleService.CreateOrUpdateAsync(model);
        return Ok(result);
    }

    #endregion

    #region ✅ Delete

    [HttpDelete("Delete")]
    [Authorize(Roles = "Role.Delete")]
    public async Task<IActionResult> Delete(int roleId)
    {
        var result = new BaseResult();
        // The service's BaseResult, success or failure, is returned with 200.
        result = await _roleService.DeleteAsync(roleId);
        return Ok(result);
    }

    #endregion
    #region ✅ Set Role cho User

    [HttpPut("SetRole")]
    [Authorize(Roles = "Role.SetRole")]
    public async Task<IActionResult> SetRole(SetRoleModel model)
    {
        var result = new BaseResult();
        var currentUser = UserHelper.GetCurrentUser(User);
        if (currentUser is null)
        {
            result.Result = Result.Error;
            result.Message = "Không xác định được người dùng";
            return Ok(result);
        }

        model.UpdatedBy = currentUser.UserId;
        model.UpdatedByUserName = currentUser.UserName;

        // An Id of zero or less is rejected before the service is called, using the same
        // 200-plus-error shape as the missing-user case.
        if (model.Id <= 0)
        {
            result.Result = Result.Error;
            result.Message = "Mã người dùng không hợp lệ";
            return Ok(result);
        }

        result = await _roleService.SetRoleAsync(model);
        return Ok(result);
    }

    #endregion
}
