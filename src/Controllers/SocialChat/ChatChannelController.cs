/*
 * Exposes the HTTP endpoints for managing chat channels and the staff assigned to them, and for
 * linking Zalo and Facebook accounts through OAuth. Each action reads the caller from the claims
 * principal with UserHelper, passes the request to one of two injected services, and wraps the
 * service's result in an HTTP response. Channel and OAuth work goes to the channel service, while
 * staff and assignment work goes to the staff service. The two provider callbacks are anonymous
 * and rate-limited, and they report failure with a 200 response rather than an error status. The
 * Facebook callback returns a self-closing HTML page built by CallbackPage.
 */
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using System.Text.Encodings.Web;

namespace Soldevel.BackEnd.Controllers.SocialChat;

/// <summary>
/// The class-level Authorize means every action needs an authenticated caller, except the two
/// callbacks, which opt out with AllowAnonymous.
/// </summary>
[Route("api/socialchat/channel")]
[ApiController]
[Authorize]
public class ChatChannelController : ControllerBase
{
    /// <summary>
    /// Equals the controller route plus "oauth-callback/", which is the shared prefix of the Zalo
    /// and Facebook callback routes below, so it must change whenever either route changes.
    /// </summary>
    public const string OAuthCallbackRoutePrefix = "/api/socialchat/channel/oauth-callback/";

    private readonly IChatChannelService _chatChannelService;
    /// <summary>
    /// Handles staff membership and assignment settings, while the channel service handles channels
    /// and OAuth.
    /// </summary>
    private readonly IChatChannelStaffService _channelStaffService;

    public ChatChannelController(
        IChatChannelService chatChannelService,
        IChatChannelStaffService channelStaffService)
    {
        _chatChannelService = chatChannelService;
        _channelStaffService = channelStaffService;
    }

    [HttpGet("all")]
    [Authorize(Roles = "ChatChannel.Manage,ChatDistribution.Manage,ChatConversation.ViewChannel")]
    public async Task<IActionResult> GetAll()
    {
        try
        {
            var data = await _chatChannelService.GetAllAsync();
            return Ok(data);
        }
        catch (Exception ex)
        {
            // Any exception from the service becomes a 400 whose body carries the exception
            // message, and every management action below follows this same pattern.
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpGet("{id:int}")]
    [Authorize(Roles = "ChatChannel.Manage")]
    public async Task<IActionResult> GetById(int id)
    {
        try
        {
            var data = await _chatChannelService.GetByIdAsync(id);
            // The service signals a missing channel with null, which is turned into a 404 rather
            // than a 400.
            if (data == null)
            {
                return NotFound(new { message = "Không tìm thấy kênh." });
            }

            return Ok(data);
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpGet("zalo/authorization-url")]
    [Authorize(Roles = "ChatChannel.Manage")]
    public IActionResult GetZaloAuthorizationUrl()
    {
        try
        {
            return Ok(_chatChannelService.GetZaloAuthorizationLink());
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    // Chỉ hiển thị kết quả cấp quyền.
    [HttpGet("oauth-callback/zalo")]
    [AllowAnonymous]
    [EnableRateLimiting("anonymous")]
    public async Task<IActionResult> ZaloOAuthCallback(
        [FromQuery] string? code,
        [FromQuery(Name = "oa_id")] string? oaId,
        [FromQuery] string? state,
        [FromQuery] string? error)
    {
        // A refusal from the provider is reported before the service is called, and it still
        // returns 200 with success false, so clients must read the flag rather than the status
        // code.
        if (!string.IsNullOrEmpty(error))
        {
            return Ok(new { success = false, message = "Zalo từ chối cấp quyền: " + error });
        }

        try
        {
            // A missing code is sent to the service as an empty string, but oaId and state are
            // passed on as they are and may be null.
            var result = await _chatChannelService.HandleZaloCallbackAsync(code ?? string.Empty, oaId, state);
            // The success flag is true only when the result equals Result.Success, and the
            // service's message is passed through unchanged.
            return Ok(new { success = result.Result == Result.Success, message = result.Message });
        }
        catch (Exception ex)
        {
            // Exceptions also come back as 200 with success false, unlike the management
            // endpoints, which answer with 400.
            return Ok(new { success = false, message = ex.Message });
        }
    }

    [HttpGet("facebook/authorization-url")]
    [Authorize(Roles = "ChatChannel.Manage")]
    public IActionResult GetFacebookAuthorizationUrl()
    {
        try
        {
            // The Facebook link is built with the caller's user id, whereas the Zalo link takes no
            // argument.
            var user = UserHelper.GetCurrentUser(User);
            return Ok(_chatChannelService.GetFacebookAuthorizationLink(user.UserId));
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    // Cửa sổ popup tự đóng bằng script trên trang callback.
    [HttpGet("oauth-callback/facebook")]
    [AllowAnonymous]
    [EnableRateLimiting("anonymous")]
    public async Task<IActionResult> FacebookOAuthCallback(
        [FromQuery] string? code,
        [FromQuery] string? state,
        [FromQuery] string? error,
        [FromQuery(Name = "error_description")] string? errorDescription)
    {
        if (!string.IsNullOrEmpty(error))
        {
            // The provider's description is preferred over the error code, so error=access_denied
            // with an empty description gives the reason "access_denied".
            var reason = string.IsNullOrEmpty(errorDescription) ? error : errorDescription;
            return CallbackPage(false, "Facebook không cấp quyền: " + reason);
        }

        try
        {
            // Every outcome, whether success, failure or an exception, is rendered through
            // CallbackPage, so the popup always gets a page that closes itself.
            var result = await _chatChannelService.HandleFacebookCallbackAsync(code ?? string.Empty, state);
            return CallbackPage(result.Result == Result.Success, result.Message);
        }
        catch (Exception ex)
        {
            return CallbackPage(false, ex.Message);
        }
    }

    [HttpPost("facebook/pages")]
    [Authorize(Roles = "ChatChannel.Manage")]
    public async Task<IActionResult> GetFacebookPages([FromBody] FacebookPagesLookupModel model)
    {
        try
        {
            var user = UserHelper.GetCurrentUser(User);
            // The token and state from the body are sent to the service together with the caller's
            // id, the same id that was used to build the Facebook authorization link.
            var data = await _chatChannelService.ListFacebookPagesAsync(
                model.UserAccessToken,
                model.State,
                user.UserId);
            return Ok(data);
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpPost("facebook/connect")]
    [Authorize(Roles = "ChatChannel.Manage")]
    public async Task<IActionResult> ConnectFacebookPage([FromBody] ConnectFacebookPageModel model)
    {
        try
        {
            var user = UserHelper.GetCurrentUser(User);
            // The connect call also passes the caller's user name, which is not needed for the
            // pages lookup.
            var result = await _chatChannelService.ConnectFacebookPageAsync(
                model.UserAccessToken,
                model.State,
                model.PageId,
                user.UserId,
                user.UserName);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpPost("{id:int}/facebook/resubscribe")]
    [Authorize(Roles = "ChatChannel.Manage")]
    public async Task<IActionResult> ResubscribeFacebookPage(int id)
    {
        try
        {
            var result = await _chatChannelService.ResubscribeFacebookPageAsync(id);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpPost("{id:int}/set-active")]
    [Authorize(Roles = "ChatChannel.Manage")]
    public async Task<IActionResult> SetActive(int id, [FromQuery] bool isActive)
    {
        try
        {
            var user = UserHelper.GetCurrentUser(User);
            var result = await _chatChannelService.SetActiveAsync(id, isActive, user.UserId, user.UserName);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpDelete("{id:int}")]
    [Authorize(Roles = "ChatChannel.Manage")]
    public async Task<IActionResult> Delete(int id)
    {
        try
        {
            var user = UserHelper.GetCurrentUser(User);
            var result = await _chatChannelService.DeleteAsync(id, user.UserId, user.UserName);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpGet("{id:int}/staff")]
    [Authorize(Roles = "ChatChannel.StaffAssign")]
    public async Task<IActionResult> GetChannelStaff(int id)
    {
        try
        {
            var user = UserHelper.GetCurrentUser(User);
            // A caller who cannot configure this channel receives 200 with an empty list rather
            // than 403, so a client sees the same response as for a channel that has no staff.
            if (!await _channelStaffService.CanConfigureChannelAsync(id, user.UserId))
                return Ok(new List<Infrastructures.DTO.Items.SocialChat.ChatChannelStaffItem>());
            var data = await _channelStaffService.GetByChannelAsync(id);
            return Ok(data);
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpPost("staff")]
    [Authorize(Roles = "ChatChannel.StaffAssign")]
    public async Task<IActionResult> SaveChannelStaff([FromBody] ChatChannelStaffModel model)
    {
        try
        {
            var user = UserHelper.GetCurrentUser(User);
            // Unlike the staff read, this action does not check CanConfigureChannelAsync and calls
            // the service directly with the caller's id and name.
            var result = await _channelStaffService.SaveAsync(model, user.UserId, user.UserName);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpDelete("staff/{id:int}")]
    [Authorize(Roles = "ChatChannel.StaffAssign")]
    public async Task<IActionResult> RemoveChannelStaff(int id)
    {
        try
        {
            var user = UserHelper.GetCurrentUser(User);
            var result = await _channelStaffService.RemoveAsync(id, user.UserId, user.UserName);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpPost("assignment-settings")]
    [Authorize(Roles = "ChatChannel.StaffAssign")]
    public async Task<IActionResult> UpdateAssignmentSettings([FromBody] ChatChannelAssignmentModel model)
    {
        try
        {
            var user = UserHelper.GetCurrentUser(User);
            var result = await _channelStaffService.UpdateAssignmentSettingsAsync(model, user.UserId, user.UserName);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    /// <summary>
    /// Builds the HTML page shown in the OAuth popup, with the heading text and colour chosen by
    /// success: green #12B76A on success and red #F04438 on failure.
    /// </summary>
    private ContentResult CallbackPage(bool success, string message)
    {
        var title = success ? "Đã cấp quyền xong" : "Chưa cấp quyền được";
        var accent = success ? "#12B76A" : "#F04438";
        // Because of the $$ prefix, interpolation uses double braces, so the single braces in the
        // CSS and script stay literal. Title and message are HTML-encoded, while accent is
        // inserted raw and can only be one of the two constants above.
        var html = $$"""
<!doctype html>
<html lang="vi">
<head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width, initial-scale=1">
<title>{{HtmlEncoder.Default.Encode(title)}}</title>
<style>
body{margin:0;min-height:100vh;display:flex;align-items:center;justify-content:center;
background:#F6F8FA;color:#15171A;
font-family:system-ui,-apple-system,'Segoe UI',Roboto,sans-serif}
.hop{max-width:420px;padding:32px;border-radius:12px;background:#fff;text-align:center;
box-shadow:0 1px 3px rgba(16,24,40,.1)}
h1{margin:0 0 12px;font-size:18px;color:{{accent}}}
p{margin:0;font-size:14px;line-height:22px;color:#434A54}
.nho{margin-top:16px;font-size:12px;color:#667085}
</style>
</head>
<body>
<div class="hop">
<h1>{{HtmlEncoder.Default.Encode(title)}}</h1>
<p>{{HtmlEncoder.Default.Encode(message)}}</p>
<p class="nho">Cửa sổ này sẽ tự đóng. Nếu không, hãy đóng lại và quay về trang quản lý kênh.</p>
</div>
<script>setTimeout(function(){window.close();}, 1200);</script>
</body>
</html>
""";
        // The explicit charset keeps the Vietnamese text correctly decoded, and the script closes
        // the window after 1200 ms.
        return Content(html, "text/html; charset=utf-8");
    }
}
