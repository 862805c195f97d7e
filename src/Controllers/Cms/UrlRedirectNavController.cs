/*
 * Tells the menu whether to show the URL redirect entries for the current user. The endpoint
 * resolves the user's roles through IUserRoleResolver rather than reading role claims. It then
 * passes them to the static UrlRedirectNavPermissions.Resolve, which maps them to view and manage
 * flags. The endpoint needs only authentication and shares the api/url-redirect prefix with the
 * redirect management controller.
 */
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Cms;

[Route("api/url-redirect")]
[ApiController]
[Authorize]
public class UrlRedirectNavController : ControllerBase
{
    private readonly IUserRoleResolver _roleResolver;

    public UrlRedirectNavController(IUserRoleResolver roleResolver)
    {
        _roleResolver = roleResolver;
    }

    /// <summary>
    /// Xem / Quản trị Chuyển hướng URL cho menu-list. Để ngoài claims.
    /// </summary>
    [HttpGet("nav-permissions")]
    public async Task<IActionResult> GetNavPermissions()
    {
        var current = UserHelper.GetCurrentUser(User);
        var roles = await _roleResolver.GetRolesAsync(current.UserId);
        var flags = UrlRedirectNavPermissions.Resolve(roles);
        return Ok(new { canView = flags.CanView, canManage = flags.CanManage });
    }
}

/// <summary>Suy ra menu Chuyển hướng URL từ danh sách role (pure function).</summary>
public static class UrlRedirectNavPermissions
{
    private const string Founder = "Founder";
    private const string View = "UrlRedirect.View";
    private const string Manage = "UrlRedirect.Manage";

    public static UrlRedirectNavFlags Resolve(IEnumerable<string> roles)
    {
        if (roles == null)
        {
            return new UrlRedirectNavFlags(CanView: false, CanManage: false);
        }

        // Ordinal comparison is case-sensitive, so "urlredirect.view" does not match, and
        // duplicate roles collapse in the set.
        var set = new HashSet<string>(roles, StringComparer.Ordinal);
        if (set.Count == 0)
        {
            return new UrlRedirectNavFlags(CanView: false, CanManage: false);
        }

        // Founder grants both flags; otherwise each flag needs its own role. For example,
        // ["UrlRedirect.View"] gives CanView true and CanManage false.
        var isFounder = set.Contains(Founder);
        var canView = isFounder || set.Contains(View);
        var canManage = isFounder || set.Contains(Manage);
        return new UrlRedirectNavFlags(canView, canManage);
    }
}

public sealed record UrlRedirectNavFlags(bool CanView, bool CanManage);
