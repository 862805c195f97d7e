/*
 * Lists blocked items for the ads module and lets users dismiss or restore them, delegating each
 * step to IAdsIssueService. Exceptions are logged in full, and the client receives a fixed message
 * instead of the exception text. Dismiss and undismiss also map the service's own Result field to
 * either 200 or 400.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Ads;
using Soldevel.BackEnd.Infrastructures.Services.Ads;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Controllers.Ads;

/* Cổng "Cần xử lý": liệt kê việc bị chặn, cho bỏ qua và hiện lại. */
[Route("api/ads/issue")]
[ApiController]
[Authorize]
public class AdsIssueController(IAdsIssueService issueService, ILogger<AdsIssueController> logger) : ControllerBase
{
    private readonly IAdsIssueService _issueService = issueService;
    private readonly ILogger<AdsIssueController> _logger = logger;

    [HttpGet("list")]
    [Authorize(Roles = "Ads.Search")]
    public async Task<IActionResult> List([FromQuery] AdsPlatform? platform = null, [FromQuery] int? adsAccountId = null)
    {
        try
        {
            var result = await _issueService.ListAsync(platform, adsAccountId);
            return Ok(result);
        }
        catch (Exception exc)
        {
            _logger.LogError(exc, "Không liệt kê được việc cần xử lý của phân hệ quảng cáo");
            return BadRequest(new { message = "Không đọc được danh sách việc cần xử lý." });
        }
    }

    [HttpPost("dismiss")]
    [Authorize(Roles = "Ads.Update")]
    public async Task<IActionResult> Dismiss([FromBody] AdsIssueDismissModel model)
    {
        try
        {
            // A null model returns 400 before the current user is read or the service is called.
            if (model == null)
            {
                return BadRequest(new { message = "Thiếu dữ liệu." });
            }
            var user = UserHelper.GetCurrentUser(User);
            var result = await _issueService.DismissAsync(model, user.UserId, user.UserName);
            // A non-success Result is returned as 400 but still carries the full service response,
            // so the client sees the same payload shape on success and on a rejected request.
            return result.Result == Lada.Framework.DTO.Result.Success ? Ok(result) : BadRequest(result);
        }
        catch (Exception exc)
        {
            // The issue type is recorded as a structured log property, while the client sees only
            // the generic message below.
            _logger.LogError(exc, "Không bỏ qua được việc cần xử lý loại {IssueType}", model?.Type);
            return BadRequest(new { message = "Không bỏ qua được các mục đã chọn." });
        }
    }

    [HttpPost("undismiss")]
    [Authorize(Roles = "Ads.Update")]
    public async Task<IActionResult> Undismiss([FromBody] AdsIssueUndismissModel model)
    {
        try
        {
            if (model == null)
            {
                return BadRequest(new { message = "Thiếu dữ liệu." });
            }
            var user = UserHelper.GetCurrentUser(User);
            var result = await _issueService.UndismissAsync(model, user.UserId, user.UserName);
            // Undismiss follows the same Result mapping as Dismiss.
            return result.Result == Lada.Framework.DTO.Result.Success ? Ok(result) : BadRequest(result);
        }
        catch (Exception exc)
        {
            _logger.LogError(exc, "Không hiện lại được việc cần xử lý loại {IssueType}", model?.Type);
            return BadRequest(new { message = "Không hiện lại được các mục đã chọn." });
        }
    }
}
