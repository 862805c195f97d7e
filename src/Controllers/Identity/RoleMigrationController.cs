/*
 * Exposes the steps of a role migration as HTTP endpoints: a status check, two previews, and
 * actions calling the service's create-roles, create-permission-groups, user-migration and
 * full-run operations. Each action needs both the Founder role from the class attribute and its
 * own action role, because ASP.NET Core requires every stacked Authorize attribute to pass. Write
 * actions turn service exceptions into 400 replies with a success flag and message. The counts in
 * their 200 replies come from the lists or numbers the service returns.
 */
using System;
using System.Threading.Tasks;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Identity;

[Route("api/[controller]")]
[ApiController]
[Authorize(Roles = "Founder")]
public class RoleMigrationController : ControllerBase
{
    private readonly IRoleMigrationService _migrationService;

    public RoleMigrationController(IRoleMigrationService migrationService)
    {
        _migrationService = migrationService;
    }

    #region ✅ API Kiểm tra trạng thái migration

    [HttpGet("status")]
    [Authorize(Roles = "RoleMigration.GetMigrationStatus")]
    public async Task<IActionResult> GetMigrationStatus()
    {
        // The flag is wrapped as { isCompleted } so the JSON has a named field rather than a bare
        // boolean.
        var isCompleted = await _migrationService.IsMigrationCompletedAsync();
        return Ok(new { isCompleted });
    }
    #endregion

    #region ✅ API Xem trước roles sẽ tạo

    [HttpGet("preview-roles")]
    [Authorize(Roles = "RoleMigration.PreviewNewRoles")]
    public IActionResult PreviewNewRoles()
    {
        // The service call here is synchronous, so this action returns IActionResult rather than a
        // Task.
        var newRoles = _migrationService.GetNewRolesToCreate();
        return Ok(newRoles);
    }

    #endregion

    #region ✅ API Xem mapping cũ sang mới

    [HttpGet("preview-mapping")]
    [Authorize(Roles = "RoleMigration.PreviewRoleMapping")]
    public IActionResult PreviewRoleMapping()
    {
        var mapping = _migrationService.GetOldRoleToPermissionMapping();
        return Ok(mapping);
    }

    #endregion
    #region ✅ API Tạo roles mới

    [HttpPost("create-roles")]
    [Authorize(Roles = "RoleMigration.CreateNewRoles")]
    public async Task<IActionResult> CreateNewRoles()
    {
        try
        {
            // The message embeds createdRoles.Count, and the same list is returned so callers can
            // see what was made.
            var createdRoles = await _migrationService.CreateNewRolesAsync();
            return Ok(new
            {
                success = true,
                message = $"Đã tạo {createdRoles.Count} roles mới",
                createdRoles = createdRoles
            });
        }
        catch (Exception ex)
        {
            return BadRequest(new { success = false, message = ex.Message });
        }
    }

    #endregion

    #region ✅ API Tạo permissions mặc định

    [HttpPost("create-permissions")]
    [Authorize(Roles = "RoleMigration.CreateDefaultPermissions")]
    public async Task<IActionResult> CreateDefaultPermissions()
    {
        try
        {
            // Same pattern as CreateNewRoles: the count goes into the message and the returned
            // list is echoed back.
            var createdPermissions = await _migrationService.CreateDefaultPermissionGroupsAsync();
            return Ok(new
            {
                success = true,
                message = $"Đã tạo {createdPermissions.Count} Permission Groups",
                createdPermissions = createdPermissions
            });
        }
        catch (Exception ex)
        {
            return BadRequest(new { success = false, message = ex.Message });
        }
    }

    #endregion

    #region ✅ API Migration users

    [HttpPost("migrate-users")]
    [Authorize(Roles = "RoleMigration.MigrateUsers")]
    public async Task<IActionResult> MigrateUsers()
    {
        try
        {
            // migratedCount is a number from the service, echoed both in the message and in its
            // own field.
            var migratedCount = await _migrationService.MigrateUsersToPermissionGroupsAsync();
            return Ok(new
            {
                success = true,
                message = $"Đã migration {migratedCount} users",
                migratedCount = migratedCount
            });
        }
        catch (Exception ex)
        {
            return BadRequest(new { success = false, message = ex.Message });
        }
    }

    #endregion
    #region ✅ API Chạy toàn bộ migration

    [HttpPost("run-full-migration")]
    [Authorize(Roles = "RoleMigration.RunFullMigration")]
    public async Task<IActionResult> RunFullMigration()
    {
        try
        {
            var result = await _migrationService.RunFullMigrationAsync();
            // The service reports failure through result.Success instead of throwing. Failure
            // answers 400 with the service's Errors; success answers 200 with the created roles,
            // created permissions and migrated-user figures.
            if (result.Success)
            {
                return Ok(new
                {
                    success = true,
                    message = result.Message,
                    createdRoles = result.CreatedRoles,
                    createdPermissions = result.CreatedPermissions,
                    migratedUsers = result.MigratedUsers
                });
            }
            else
            {
                return BadRequest(new
                {
                    success = false,
                    message = result.Message,
                    errors = result.Errors
                });
            }
        }
        catch (Exception ex)
        {
            // Exceptions thrown outside that result path also become 400, but with only a message
            // and no errors field.
            return BadRequest(new { success = false, message = ex.Message });
        }
    }

    #endregion
}
