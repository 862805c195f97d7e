/*
 * Serves configuration of the franchise portal assistant. It offers a permission probe any
 * signed-in user may call, plus read, save and test-question endpoints restricted to the manage
 * role. Each restricted action builds a FranchisePortalActor from the current user, delegates to
 * the assistant service, and maps the service's outcome to a status code.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Network;

[Route("api/FranchisePortalAssistant")]
[ApiController]
[Authorize]
public class FranchisePortalAssistantController : ControllerBase
{
    private readonly IFranchisePortalAssistantService _service;
    private readonly IUserRoleResolver _roleResolver;

    public FranchisePortalAssistantController(
        IFranchisePortalAssistantService service,
        IUserRoleResolver roleResolver)
    {
        _service = service;
        _roleResolver = roleResolver;
    }

    /// <summary>
    /// Only the canConfigure flag from FranchisePortalNavPermissions.ResolveContent is returned,
    /// computed from the roles resolved for the user's id.
    /// </summary>
    [HttpGet("nav-permissions")]
    public async Task<IActionResult> GetNavPermissions()
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        var roles = await _roleResolver.GetRolesAsync(currentUser.UserId);
        var content = FranchisePortalNavPermissions.ResolveContent(roles);
        return Ok(new { canConfigure = content.CanConfigure });
    }

    [HttpGet("config")]
    [Authorize(Roles = ManageRole)]
    public async Task<ActionResult<FranchisePortalAssistantConfigItem>> GetConfig()
    {
        var item = await _service.GetConfigAsync(Actor());
        // The service can still return null after the role check passes; that case is answered
        // with 403 and an Invalid result rather than 404.
        if (item == null)
            return StatusCode(StatusCodes.Status403Forbidden,
                FranchisePortalResult.Invalid("Bạn không có quyền cấu hình trợ lý."));

        return Ok(item);
    }

    [HttpPost("config")]
    [Authorize(Roles = ManageRole)]
    public async Task<ActionResult<FranchisePortalResult>> SaveConfig(
        [FromBody] FranchisePortalAssistantConfigModel model)
    {
        var result = await _service.SaveConfigAsync(model, Actor());
        // Here IsNotFound maps to 403, whereas AskTest returns 404 for the same flag.
        if (result.IsNotFound)
            return StatusCode(StatusCodes.Status403Forbidden, result);

        return result.Result != Result.Success
            ? BadRequest(result)
            : Ok(result);
    }

    [HttpPost("ask-test")]
    [Authorize(Roles = ManageRole)]
    public async Task<ActionResult<FranchisePortalAssistantTestResult>> AskTest(
        [FromBody] FranchisePortalAssistantTestModel model,
        CancellationToken cancellationToken)
    {
        // The request's cancellation token is forwarded to the service, so an aborted request can
        // cancel the test call.
        var result = await _service.AskTestAsync(model, Actor(), cancellationToken);
        if (result.IsNotFound)
            return NotFound(result);

        return result.Result != Result.Success
            ? BadRequest(result)
            : Ok(result);
    }

    /// <summary>
    /// A single role, so holders of FranchisePortal.Manage reach the config and test endpoints and
    /// holders of FranchisePortal.Sale alone do not.
    /// </summary>
    private const string ManageRole = "FranchisePortal.Manage";

    /// <summary>
    /// Same construction as in the access-code controller: a null user name becomes an empty
    /// string.
    /// </summary>
    private FranchisePortalActor Actor()
    {
        var user = UserHelper.GetCurrentUser(User);
        return new FranchisePortalActor(user.UserId, user.UserName ?? string.Empty);
    }
}
