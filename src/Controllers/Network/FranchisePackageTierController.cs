/*
 * Exposes franchise package tiers over HTTP through a nav-permissions check with no role filter, a
 * list read and an update. The list and update endpoints pass an actor built from the current user
 * to the tier service. The role rules follow the business plan controller, as does the status
 * mapping: null or IsForbidden gives 403, Success gives 200, and other results give 400. Here the
 * nav flags come from ResolveTier.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Network;

[Route("api/FranchisePackageTier")]
[ApiController]
[Authorize]
public class FranchisePackageTierController : ControllerBase
{
    /// <summary>
    /// Either role grants the list, while update needs the Manage role alone.
    /// </summary>
    private const string ViewRoles = "FranchisePrice.Export,FranchisePrice.Manage";
    private readonly IFranchisePackageTierService _service;
    private readonly IUserRoleResolver _roleResolver;

    public FranchisePackageTierController(
        IFranchisePackageTierService service,
        IUserRoleResolver roleResolver)
    {
        _service = service;
        _roleResolver = roleResolver;
    }

    [HttpGet("nav-permissions")]
    public async Task<IActionResult> GetNavPermissions()
    {
        int userId = UserHelper.GetCurrentUser(User).UserId;
        List<string> roles = await _roleResolver.GetRolesAsync(userId);
        // Any signed-in user may call this, since only the class-level Authorize applies.
        FranchisePackageTierNavFlags flags = FranchisePriceNavPermissions.ResolveTier(roles);
        return Ok(new { canView = flags.CanView, canManage = flags.CanManage });
    }

    [HttpGet("list")]
    [Authorize(Roles = ViewRoles)]
    public async Task<ActionResult<Infrastructures.DTO.Items.Network.FranchisePackageTierListItem>> List()
    {
        Infrastructures.DTO.Items.Network.FranchisePackageTierListItem? result =
            await _service.GetAsync(Actor());
        // A null result is answered with 403 and a Forbidden tier result body, not with 404.
        return result == null
            ? StatusCode(StatusCodes.Status403Forbidden,
                Infrastructures.DTO.Items.Network.FranchisePackageTierResult.Forbidden())
            : Ok(result);
    }

    [HttpPost("update")]
    [Authorize(Roles = "FranchisePrice.Manage")]
    public async Task<ActionResult<Infrastructures.DTO.Items.Network.FranchisePackageTierResult>> Update(
        [FromBody] FranchisePackageTierUpdateModel model)
    {
        Infrastructures.DTO.Items.Network.FranchisePackageTierResult result =
            await _service.UpdateAsync(model, Actor());
        // Checked before Result, so a forbidden outcome returns 403 regardless of its Result
        // value.
        if (result.IsForbidden)
        {
            return StatusCode(StatusCodes.Status403Forbidden, result);
        }

        return result.Result == Lada.Framework.DTO.Result.Success ? Ok(result) : BadRequest(result);
    }

    private FranchisePriceActor Actor()
    {
        CurrentUser user = UserHelper.GetCurrentUser(User);
        // A null user name becomes an empty string in the actor.
        return new FranchisePriceActor(user.UserId, user.UserName ?? string.Empty);
    }
}
