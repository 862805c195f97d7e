/*
 * Serves menu permission flags for the content store and a deploy check. It derives from
 * ControllerBase directly, not from ContentStoreControllerBase, so it has no Actor or FromResult
 * helpers. NavPermissions is open to any authenticated user. DeployCheck is limited to the Founder
 * role.
 */
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.Services.ContentStore;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.ContentStore;

[Route("api/[controller]")]
[ApiController]
[Authorize]
public class ContentStoreController : ControllerBase
{
    private readonly IUserRoleResolver _roleResolver;
    private readonly IContentDeployCheckService _deployCheck;

    public ContentStoreController(
        IUserRoleResolver roleResolver,
        IContentDeployCheckService deployCheck)
    {
        _roleResolver = roleResolver;
        _deployCheck = deployCheck;
    }

    /// <summary>
    /// Quyền hiển thị menu Kho nội dung.
    /// </summary>
    [HttpGet("NavPermissions")]
    public async Task<IActionResult> NavPermissions()
    {
        // Roles are loaded by user id through the resolver rather than read from the token, and
        // ContentStoreNavPermissions.Resolve turns them into the flags the client uses to show or
        // hide menu items.
        var currentUser = UserHelper.GetCurrentUser(User);
        var roles = await _roleResolver.GetRolesAsync(currentUser.UserId);
        var flags = ContentStoreNavPermissions.Resolve(roles);
        return Ok(flags);
    }

    /// <summary>
    /// Kiểm tra deploy kho nội dung (Founder).
    /// </summary>
    [HttpGet("DeployCheck")]
    [Authorize(Roles = "Founder")]
    public async Task<IActionResult> DeployCheck(CancellationToken cancellationToken)
    {
        // Receives the whole HttpContext plus the request's cancellation token, which ASP.NET Core
        // signals when the client aborts the request.
        var result = await _deployCheck.Kiem(HttpContext, cancellationToken);
        return Ok(result);
    }
}
