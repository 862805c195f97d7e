/*
 * Exposes the franchise business plan over HTTP through four endpoints: a nav-permissions check
 * with no role filter, a read, an update and a preview. The read, update and preview endpoints
 * must first pass their role attributes. They then hand the request, with an actor built from the
 * current user, to the business plan service. This controller maps what the service returns to
 * status codes: null or IsForbidden becomes 403, a Success result 200, and anything else 400.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Network;

[Route("api/FranchiseBusinessPlan")]
[ApiController]
[Authorize]
public class FranchiseBusinessPlanController : ControllerBase
{
    /// <summary>
    /// Comma-separated roles in an Authorize attribute mean any one of them is enough, so an
    /// export-only user can read and preview but not update.
    /// </summary>
    private const string ViewRoles = "FranchisePrice.Export,FranchisePrice.Manage";
    private readonly IFranchiseBusinessPlanService _service;
    private readonly IUserRoleResolver _roleResolver;

    public FranchiseBusinessPlanController(
        IFranchiseBusinessPlanService service,
        IUserRoleResolver roleResolver)
    {
        _service = service;
        _roleResolver = roleResolver;
    }

    /// <summary>
    /// Carries no Roles filter, only the class-level Authorize, so any signed-in user gets the
    /// flags; it resolves them with ResolvePlan where the tier controller uses ResolveTier.
    /// </summary>
    [HttpGet("nav-permissions")]
    public async Task<IActionResult> GetNavPermissions()
    {
        int userId = UserHelper.GetCurrentUser(User).UserId;
        List<string> roles = await _roleResolver.GetRolesAsync(userId);
        FranchisePackageTierNavFlags flags = FranchisePriceNavPermissions.ResolvePlan(roles);
        return Ok(new { canView = flags.CanView, canManage = flags.CanManage });
    }

    [HttpGet("get")]
    [Authorize(Roles = ViewRoles)]
    public async Task<ActionResult<Infrastructures.DTO.Items.Network.FranchiseBusinessPlanItem>> Get()
    {
        Infrastructures.DTO.Items.Network.FranchiseBusinessPlanItem? result =
            await _service.GetAsync(Actor());
        // A null from the service is answered with 403 and a Forbidden result body, not with 404.
        return result == null
            ? StatusCode(StatusCodes.Status403Forbidden,
                Infrastructures.DTO.Items.Network.FranchiseBusinessPlanSaveResult.Forbidden())
            : Ok(result);
    }

    [HttpPost("update")]
    [Authorize(Roles = "FranchisePrice.Manage")]
    public async Task<ActionResult<Infrastructures.DTO.Items.Network.FranchiseBusinessPlanSaveResult>> Update(
        [FromBody] FranchiseBusinessPlanUpdateModel model)
    {
        Infrastructures.DTO.Items.Network.FranchiseBusinessPlanSaveResult result =
            await _service.UpdateAsync(model, Actor());
        // Checked before Result, so a forbidden outcome returns 403 whatever its Result value is.
        if (result.IsForbidden)
        {
            return StatusCode(StatusCodes.Status403Forbidden, result);
        }

        return result.Result == Lada.Framework.DTO.Result.Success ? Ok(result) : BadRequest(result);
    }

    [HttpPost("preview")]
    [Authorize(Roles = ViewRoles)]
    public async Task<ActionResult<Infrastructures.DTO.Items.Network.FranchiseBusinessPlanPreviewResult>> Preview(
        [FromBody] FranchiseBusinessPlanPreviewModel model)
    {
        Infrastructures.DTO.Items.Network.FranchiseBusinessPlanPreviewResult result =
            await _service.PreviewAsync(model, Actor());
        if (result.IsForbidden)
        {
            return StatusCode(StatusCodes.Status403Forbidden, result);
        }

        return result.Result == Lada.Framework.DTO.Result.Success ? Ok(result) : BadRequest(result);
    }

    private FranchisePriceActor Actor()
    {
        CurrentUser user = UserHelper.GetCurrentUser(User);
        // A missing user name becomes an empty string, so the actor never carries null.
        return new FranchisePriceActor(user.UserId, user.UserName ?? string.Empty);
    }
}
