/*
 * Exposes HTTP endpoints under api/Permission for listing, searching, creating, updating and
 * deleting permissions, linking them to roles, and assigning or removing them for users. Each
 * action needs its own role claim on top of the class-level login requirement. Most actions pass
 * straight through to IPermissionService. Listing, assigning and removing also check scope for
 * callers whose roles include none of Founder, Admin or Co-Founder. Such callers are limited to
 * the permission ids in the Agency_AllowedPermissionIds config value and, for assign and remove,
 * to target users in the caller's agency or one of its descendants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Itentity;
using Soldevel.BackEnd.Infrastructures.Services;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Identity;

[Route("api/[controller]")]
[ApiController]
[Authorize]
public class PermissionController : ControllerBase
{
    /// <summary>
    /// Injected services: _roleResolver supplies the caller's role names for the privileged-role
    /// test, and _userService with _agencyService resolve agencies for the scope check.
    /// </summary>
    private readonly IPermissionService _permissionService;
    private readonly IAppConfigService _appConfigService;
    private readonly IUserRoleResolver _roleResolver;
    private readonly IUserService _userService;
    private readonly Soldevel.BackEnd.Infrastructures.Services.Categories.IAgencyService _agencyService;

    public PermissionController(
        IPermissionService permissionService,
        IAppConfigService appConfigService,
        IUserRoleResolver roleResolver,
        IUserService userService,
        Soldevel.BackEnd.Infrastructures.Services.Categories.IAgencyService agencyService)
    {
        _permissionService = permissionService;
        _appConfigService = appConfigService;
        _roleResolver = roleResolver;
        _userService = userService;
        _agencyService = agencyService;
    }

    [HttpGet("GetPermissions")]
    [Authorize(Roles = "Permission.Search")]
    public async Task<IActionResult> GetPermissions()
    {
        // Starts with every permission; the list is narrowed below only for callers outside the
        // three privileged roles.
        var roles = await _permissionService.GetAllPermissionsAsync();
        var currentUser = UserHelper.GetCurrentUser(User);
        var currentRoles = await _roleResolver.GetRolesAsync(currentUser.UserId);

        // Holding any one of Founder, Admin or Co-Founder skips all filtering; the same three-role
        // test is repeated in AssignToUser and RemoveFromUser, so a change here should be mirrored
        // there.
        if (!(currentRoles.Contains("Founder") || currentRoles.Contains("Admin") || currentRoles.Contains("Co-Founder")))
        {
            var configValue = await _appConfigService.GetConfigValueAsync("Agency_AllowedPermissionIds");
            // A missing or empty config value becomes an empty string, which splits to no ids; the
            // filter then drops every permission, so a restricted caller gets an empty list.
            if (string.IsNullOrEmpty(configValue)) configValue = "";
            // Parses a comma-separated id list, e.g. " 3, 7,,12" gives [3, 7, 12]: empty entries
            // are dropped and each entry is trimmed. A non-numeric entry makes int.Parse throw a
            // FormatException out of this action.
            var allowedRoles = configValue.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => int.Parse(s.Trim())).ToList();
            // Keeps only permissions whose Id appears in the allowed list.
            roles = roles.Where(r => allowedRoles.Contains(r.Id)).ToList();
        }

        return Ok(roles);
    }

    [HttpDelete("{id}")]
    [Authorize(Roles = "Permission.Delete")]
    public async Task<IActionResult> Delete(int id)
    {
        try
        {
            // The service reports false when nothing was deleted, which becomes 404; exceptions
            // become 400 carrying the exception message.
            var result = await _permissionService.DeletePermissionAsync(id);
            if (!result)
            {
                return NotFound();
            }

            return Ok(new { success = true, message = "Permission đã được xóa thành công" });
        }
        catch (Exception ex)
        {
            return BadRequest(new { success = false, message = ex.Message });
        }
    }

    [HttpPost("Assign")]
    [Authorize(Roles = "Permission.AssignToUser")]
    public async Task<IActionResult> AssignToUser([FromBody] AssignPermissionRequest request)
    {
        try
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            var currentRoles = await _roleResolver.GetRolesAsync(currentUser.UserId);

            // Privileged callers skip all three checks below and go straight to the assignment.
            if (!(currentRoles.Contains("Founder") || currentRoles.Contains("Admin") || currentRoles.Contains("Co-Founder")))
            {
                // Checks run in order: the target user exists, the target's agency is inside the
                // caller's agency subtree, then the permission id is in the configured allow-list.
                // The first failure returns 400 with an error BaseResult.
                var targetUser = await _userService.GetStaffModelByIdAsync(request.UserId);
                
                if (targetUser == null) 
                    return BadRequest(new Lada.Framework.DTO.BaseResult { Result = Lada.Framework.DTO.Result.Error, Message = "Không tìm thấy người dùng" });
                
                var agencyIdInt = await _userService.GetAgencyIdByIdAsync(currentUser.UserId);
                // Example: if the caller's agency is 5 and its descendants are 8 and 9, only users
                // in agencies 5, 8 or 9 pass; a null result rejects the request.
                var allowedAgencyIds = await _agencyService.GetAgencyWithDescendantIdsAsync(agencyIdInt);
                
                if (allowedAgencyIds == null || !allowedAgencyIds.Contains(targetUser.AgencyId))
                    return BadRequest(new Lada.Framework.DTO.BaseResult { Result = Lada.Framework.DTO.Result.Error, Message = "Bạn không có quyền gán vai trò cho người dùng này" });

                var configValue = await _appConfigService.GetConfigValueAsync("Agency_AllowedPermissionIds");
                if (string.IsNullOrEmpty(configValue)) configValue = "";
                
                // Same parsing as in GetPermissions, but here a bad entry is caught below and
                // returned as 400; an empty config rejects every permission id.
                var allowedRoles = configValue.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => int.Parse(s.Trim())).ToList();
                if (!allowedRoles.Contains(request.PermissionId))
                    return BadRequest(new Lada.Framework.DTO.BaseResult { Result = Lada.Framework.DTO.Result.Error, Message = "Vai trò không hợp lệ đối với Quản lý chi nhánh." });
            }

            // Reached by a privileged caller or after all scope checks pass; the service's result
            // is returned unchanged with 200.
            var result = await _permissionService.AssignPermissionToUserAsync(request.UserId, request.PermissionId);
            return Ok(result);
        }
        catch (Exception ex)
        {
            // Errors, including those thrown by the service, return 400 in the BaseResult shape,
            // unlike the anonymous success/message shape RemoveFromUser uses.
            return BadRequest(new Lada.Framework.DTO.BaseResult { Result = Lada.Framework.DTO.Result.Error, Message = ex.Message });
        }
    }

    [HttpPost("remove")]
    [Authorize(Roles = "Permission.RemoveFromUser")]
    public async Task<IActionResult> RemoveFromUser([FromBody] RemovePermissionRequest request)
    {
        try
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            var currentRoles = await _roleResolver.GetRolesAsync(currentUser.UserId);

            // Same privileged-role test and agency-subtree check as AssignToUser, but with no
            // permission-id allow-list, since the request carries no permission id.
            if (!(currentRoles.Contains("Founder") || currentRoles.Contains("Admin") || currentRoles.Contains("Co-Founder")))
            {
                var targetUser = await _userService.GetStaffModelByIdAsync(request.UserId);

                if (targetUser == null)
                    return BadRequest(new { success = false, message = "Không tìm thấy người dùng" });

                var agencyIdInt = await _userService.GetAgencyIdByIdAsync(currentUser.UserId);
                var allowedAgencyIds = await _agencyService.GetAgencyWithDescendantIdsAsync(agencyIdInt);

                if (allowedAgencyIds == null || !allowedAgencyIds.Contains(targetUser.AgencyId))
                    return BadRequest(new { success = false, message = "Bạn không có quyền xóa vai trò của người dùng này" });
            }

            // Only the user id is passed; the service reports false when removal fails, which is
            // answered with 400.
            var result = await _permissionService.RemovePermissionFromUserAsync(request.UserId);
            if (!result)
            {
                return BadRequest(new { success = false, message = "Không thể xóa Permission khỏi User" });
            }

            return Ok(new { success = true, message = "Permission đã được xóa khỏi User thành công" });
        }
        catch (Exception ex)
        {
            return BadRequest(new { success = false, message = ex.Message });
        }
    }

    [HttpGet("{id}/roles")]
    [Authorize(Roles = "Permission.GetRoles")]
    public async Task<IActionResult> GetRoles(int id)
    {
        // Returns the roles linked to the given permission id, with no agency scope filtering.
        var roles = await _permissionService.GetRolesInPermissionAsync(id);
        return Ok(roles);
    }

    [HttpPost("search")]
    [Authorize(Roles = "Permission.Search")]
    public async Task<IActionResult> Search([FromBody] SmartTableParam param)
    {
        // Unlike GetPermissions, results here are not narrowed by Agency_AllowedPermissionIds for
        // restricted callers.
        var result = await _permissionService.SearchAsync(param);
        return Ok(result);
    }

    [HttpGet("available-roles")]
    [Authorize(Roles = "Permission.GetAvailableRoles")]
    public async Task<IActionResult> GetAvailableRoles()
    {
        var roles = await _permissionService.GetAllAvailableRolesAsync();
        return Ok(roles);
    }
    
    [HttpPost("CreateOrUpdate")]
    [Authorize(Roles = "Permission.CreateOrUpdate")]
    public async Task<IActionResult> CreateOrUpdate([FromBody] PermissionModel permissionModel)
    {
        if (!ModelState.IsValid)
            return BadRequest(ModelState);

        var currentUser = UserHelper.GetCurrentUser(User);
        // Audit fields are taken from the caller's claims, overwriting any values sent in the
        // body.
        permissionModel.UpdatedBy = currentUser.UserId;
        permissionModel.UpdatedByUserName = currentUser.UserName;
        
        // Rejects the request when the claims yield no positive user id or an empty user name.
        if (permissionModel.UpdatedBy <= 0 || string.IsNullOrEmpty(permissionModel.UpdatedByUserName))
            return BadRequest("Không xác định được người dùng");
        
        var result = await _permissionService.CreateOrUpdate(permissionModel);
        return Ok(result);
    }

    [HttpGet("GetById")]
    [Authorize(Roles = "Permission.GetById")]
    public async Task<IActionResult> GetById(int id)
    {
        var result = await _permissionService.GetById(id);
        return Ok(result);
    }

    [HttpPut("UpdateRoles")]
    [Authorize(Roles = "Permission.UpdateRoles")]
    public async Task<IActionResult> UpdatePermissionRoles([FromBody] PermissionRoleModel model)
    {
        if (!ModelState.IsValid)
            return BadRequest(ModelState);

        try
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            // Stamps the caller as creator, overwriting body values, before the service applies
            // the new permission-role links.
            model.CreatedBy = currentUser.UserId;
            model.CreatedByUserName = currentUser.UserName;
            
            var result = await _permissionService.UpdatePermissionRoles(model);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest( new{success=false,message=ex.Message});
        }
    }
}

// Request Models
public class CreatePermissionRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// Defaults to an empty list, so a body without RoleIds binds to no roles rather than null.
    /// </summary>
    public List<int> RoleIds { get; set; } = new();
}

public class UpdatePermissionRequest
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public List<int> RoleIds { get; set; } = new();
}

public class AssignPermissionRequest
{
    /// <summary>
    /// Both ids bind from the JSON body of Assign; a missing field is left at 0.
    /// </summary>
    public int UserId { get; set; }
    public int PermissionId { get; set; }
}

public class RemovePermissionRequest
{
    public int UserId { get; set; }
}
