using Soldevel.BackEnd.Infrastructures.Services.Ads;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Ads;

/*
 * Quyền của các thao tác/khu vực riêng ở Quảng cáo — phục vụ UI (ẩn hoặc vô hiệu hoá
 * nút / mục điều hướng).
 * → GET api/ads/nav-permissions
 */
[Route("api/ads")]
[ApiController]
[Authorize]
public class AdsNavController(
    IUserRoleResolver roleResolver
) : ControllerBase
{
    private readonly IUserRoleResolver _roleResolver = roleResolver;

    /// <summary>
    /// Has no role attribute, so any signed-in user may call it and receive flags for their own
    /// roles.
    /// </summary>
    [HttpGet("nav-permissions")]
    public async Task<IActionResult> GetNavPermissions()
    {
        var currentUserUid = UserHelper.GetCurrentUser(User);

        // Roles are resolved by user id instead of being read from the token claims.
        var roles = await _roleResolver.GetRolesAsync(currentUserUid.UserId);
        var perms = AdsNavPermissions.Resolve(roles);

        // The response is just four booleans in camelCase for the UI. The API does not use these
        // flags to allow or block any action.
        return Ok(new
        {
            canSyncMetrics = perms.CanSyncMetrics,
            canPublish = perms.CanPublish,
            canDismissIssues = perms.CanDismissIssues,
            canSyncAccounts = perms.CanSyncAccounts
        });
    }
}
