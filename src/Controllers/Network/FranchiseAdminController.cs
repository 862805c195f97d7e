/*
 * Returns navigation flags for the franchise admin area: it takes the current user's id, fetches
 * that user's roles through IUserRoleResolver, and has FranchiseAdminNavPermissions.Resolve map
 * them to FranchiseAdminNavFlags.
 */
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Network;

[Route("api/FranchiseAdmin")]
[ApiController]
[Authorize]
public class FranchiseAdminController : ControllerBase
{
    private readonly IUserRoleResolver _roleResolver;

    public FranchiseAdminController(IUserRoleResolver roleResolver)
    {
        _roleResolver = roleResolver;
    }

    [HttpGet("nav-permissions")]
    public async Task<ActionResult<FranchiseAdminNavFlags>> GetNavPermissions()
    {
        var userId = UserHelper.GetCurrentUser(User).UserId;
        var roles = await _roleResolver.GetRolesAsync(userId);
        return Ok(FranchiseAdminNavPermissions.Resolve(roles));
    }
}
