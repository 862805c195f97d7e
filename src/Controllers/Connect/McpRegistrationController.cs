using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Soldevel.BackEnd.Infrastructures.Mcp.Auth;
using Soldevel.BackEnd.Infrastructures.Networking;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

namespace Soldevel.BackEnd.Controllers.Connect
{
    /// <summary>
    /// Đăng ký client OAuth động cho connector MCP (RFC 7591, kế hoạch §7.4d):
    /// Claude.ai/ChatGPT tự đăng ký client trước khi ủy quyền.
    /// Anonymous + giới hạn tần suất; đăng ký bị từ chối trả lỗi kèm lý do.
    /// </summary>
    [ApiController]
    [Route("connect")]
    [AllowAnonymous]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class McpRegistrationController : ControllerBase
    {
        private readonly IMcpClientRegistrationService _service;

        public McpRegistrationController(IMcpClientRegistrationService service)
        {
            _service = service;
        }

        [HttpPost("register")]
        [Consumes("application/json")]
        [EnableRateLimiting("anonymous")]
        public async Task<IActionResult> Register(
            [FromBody] McpClientRegistrationRequest request,
            CancellationToken cancellationToken)
        {
            var outcome = await _service.RegisterAsync(
                request, ClientIpResolver.Resolve(HttpContext)?.ToString(), cancellationToken);

            if (!outcome.Success)
            {
                return BadRequest(new McpClientRegistrationError
                {
                    Error = outcome.Error ?? "invalid_client_metadata",
                    ErrorDescription = outcome.ErrorDescription
                });
            }

            // On success the response is 201 Created with the registration body, as dynamic
            // registration expects.
            return StatusCode(StatusCodes.Status201Created, outcome.Response);
        }
    }
}
