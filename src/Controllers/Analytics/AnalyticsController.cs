/*
 * Serves a single read-only deployment readiness check, limited to the Founder role, that returns
 * whatever IAnalyticsDeployCheckService reports.
 */
using Soldevel.BackEnd.Infrastructures.Services.Analytics;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Analytics;

[Route("api/[controller]")]
[ApiController]
[Authorize]
public class AnalyticsController : ControllerBase
{
    private readonly IAnalyticsDeployCheckService _deployCheck;

    public AnalyticsController(IAnalyticsDeployCheckService deployCheck)
    {
        _deployCheck = deployCheck;
    }

    /// <summary>
    /// Readiness check for the analytics deployment; read-only.
    /// </summary>
    [HttpGet("DeployCheck")]
    [Authorize(Roles = "Founder")]
    public async Task<IActionResult> DeployCheck(CancellationToken cancellationToken)
    {
        // The request's cancellation token is forwarded. With no try/catch here, service
        // exceptions propagate to the framework's error handling.
        var result = await _deployCheck.CheckAsync(cancellationToken);
        return Ok(result);
    }
}
