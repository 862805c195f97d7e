/*
 * Serves the current user's notifications, read state, notification preferences and push device
 * tokens. Every action takes the user id from the claims through UserHelper and passes it to the
 * notification service along with the request data, so the service receives the caller's id for
 * each call. None of the actions catch exceptions, so failures go to the ASP.NET Core pipeline.
 * Write actions answer with a fixed success body once the service call returns.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Notifications;
using Soldevel.BackEnd.Infrastructures.Services.Notifications;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Systems;

[Route("api/[controller]")]
[ApiController]
[Authorize]
public class NotificationController : ControllerBase
{
    private readonly INotificationService _notificationService;

    public NotificationController(INotificationService notificationService)
    {
        _notificationService = notificationService;
    }

    /// <summary>
    /// The filter is bound from the query string and passed to the service as it is.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetNotifications([FromQuery] NotificationFilter filter)
    {
        var user = UserHelper.GetCurrentUser(User);
        var result = await _notificationService.GetUserNotificationsAsync(user.UserId, filter);
        return Ok(result);
    }

    [HttpGet("UnreadCount")]
    public async Task<IActionResult> GetUnreadCount()
    {
        var user = UserHelper.GetCurrentUser(User);
        var count = await _notificationService.GetUnreadCountAsync(user.UserId);
        return Ok(new { count });
    }

    /// <summary>
    /// Because the id parameter is a Guid, an id that cannot be parsed fails model binding, and
    /// ApiController then returns an automatic 400 before this action runs.
    /// </summary>
    [HttpPut("{id}/Read")]
    public async Task<IActionResult> MarkAsRead(Guid id)
    {
        var user = UserHelper.GetCurrentUser(User);
        // The caller's id is passed alongside the notification id, so the service receives both
        // the owner and the target.
        await _notificationService.MarkAsReadAsync(user.UserId, id);
        return Ok(new { success = true });
    }

    [HttpPut("MarkAllRead")]
    public async Task<IActionResult> MarkAllRead()
    {
        var user = UserHelper.GetCurrentUser(User);
        await _notificationService.MarkAllAsReadAsync(user.UserId);
        return Ok(new { success = true });
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(Guid id)
    {
        var user = UserHelper.GetCurrentUser(User);
        await _notificationService.DeleteAsync(user.UserId, id);
        return Ok(new { success = true });
    }

    [HttpGet("Preferences")]
    public async Task<IActionResult> GetPreferences()
    {
        var user = UserHelper.GetCurrentUser(User);
        var prefs = await _notificationService.GetPreferencesAsync(user.UserId);
        return Ok(prefs);
    }

    [HttpPut("Preferences")]
    public async Task<IActionResult> UpdatePreferences([FromBody] List<UpdatePreferenceModel> preferences)
    {
        // The whole list is handed to the service in one call. Its contents are not checked here.
        var user = UserHelper.GetCurrentUser(User);
        await _notificationService.UpdatePreferencesAsync(user.UserId, preferences);
        return Ok(new { success = true });
    }

    [HttpPost("DeviceToken")]
    public async Task<IActionResult> RegisterDeviceToken([FromBody] RegisterDeviceTokenModel model)
    {
        // ApiController normally rejects an invalid body with a 400 before the action runs. This
        // check returns the same ModelState if that automatic response is turned off.
        if (!ModelState.IsValid)
            return BadRequest(ModelState);

        var user = UserHelper.GetCurrentUser(User);
        await _notificationService.RegisterDeviceTokenAsync(user.UserId, model);
        return Ok(new { success = true });
    }

    /// <summary>
    /// Device tokens are addressed by an int id, unlike notifications, which use a Guid.
    /// </summary>
    [HttpDelete("DeviceToken/{id}")]
    public async Task<IActionResult> RemoveDeviceToken(int id)
    {
        var user = UserHelper.GetCurrentUser(User);
        await _notificationService.RemoveDeviceTokenAsync(user.UserId, id);
        return Ok(new { success = true });
    }
}
