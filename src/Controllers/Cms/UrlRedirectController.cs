/*
 * Manages URL redirect rules: viewing actions need UrlRedirect.View and changing actions need
 * UrlRedirect.Manage. Search logs failures and returns 400 with the message, and get-by-id turns a
 * missing rule into 404. Create-or-update and delete first resolve the current user. If no valid
 * id and name are found, they answer 200 with a Result.Error state and a re-login message instead
 * of calling the service, so clients must read the state field, not only the status code.
 */
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.Services.Cms;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Cms;

[Route("api/url-redirect")]
[ApiController]
[Authorize]
public class UrlRedirectController : ControllerBase
{
    private readonly IUrlRedirectService _service;
    private readonly ILogger<UrlRedirectController> _logger;

    public UrlRedirectController(IUrlRedirectService service, ILogger<UrlRedirectController> logger)
    {
        _service = service;
        _logger = logger;
    }

    [HttpPost("search")]
    [Authorize(Roles = "UrlRedirect.View")]
    public async Task<IActionResult> Search([FromBody] SmartTableParam param)
    {
        try
        {
            var pagedTable = await _service.Search(param);
            return Ok(pagedTable);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "UrlRedirect.Search: lỗi khi đọc danh sách luật chuyển hướng.");
            return BadRequest(new { error = ex.Message });
        }
    }

    [HttpGet("get-by-id")]
    [Authorize(Roles = "UrlRedirect.View")]
    public async Task<IActionResult> GetById([FromQuery] int id)
    {
        var model = await _service.GetById(id);
        if (model == null)
        {
            return NotFound();
        }

        return Ok(model);
    }

    [HttpPost("create-or-update")]
    [Authorize(Roles = "UrlRedirect.Manage")]
    public async Task<IActionResult> CreateOrUpdate([FromBody] UrlRedirectModel model)
    {
        if (model == null)
        {
            return BadRequest(new { error = "Không nhận được dữ liệu form." });
        }

        var current = UserHelper.GetCurrentUser(User);
        // The audit fields are overwritten from the caller's identity, so any UpdatedBy values
        // sent in the form are ignored.
        model.UpdatedBy = current.UserId;
        model.UpdatedByUserName = current.UserName;

        // Example: a user id of 0 or an empty user name fails this check, and the message echoes
        // both values, such as "(0 - )".
        if (model.UpdatedBy is null or <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
        {
            return Ok(new
            {
                state = Result.Error,
                message = $"Không xác định được người dùng ({current.UserId} - {current.UserName}). " +
                          "Hãy đăng nhập lại."
            });
        }

        var result = await _service.CreateOrUpdate(model);
        return Ok(result);
    }

    [HttpDelete("delete")]
    [Authorize(Roles = "UrlRedirect.Manage")]
    public async Task<IActionResult> Delete([FromQuery] int id)
    {
        var current = UserHelper.GetCurrentUser(User);
        // Same identity check as CreateOrUpdate, but applied to the current user directly, since
        // there is no model to fill.
        if (current.UserId <= 0 || string.IsNullOrEmpty(current.UserName))
        {
            return Ok(new
            {
                state = Result.Error,
                message = "Không xác định được người dùng. Hãy đăng nhập lại."
            });
        }

        var result = await _service.Delete(id, current.UserId, current.UserName);
        return Ok(result);
    }
}
