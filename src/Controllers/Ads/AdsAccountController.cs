/*
 * Exposes ad-account operations over HTTP by passing each request straight to IAdsAccountService
 * and wrapping the outcome. The read actions (search, get by id, list by connection) accept
 * callers holding either Ads.Search or Ads.Connection. The two write actions, sync and
 * toggle-active, need Ads.Connection and also pass the caller's user id and name to the service.
 * Every action catches any exception and answers 400 with the exception message in an error field.
 */
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.Services.Ads;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Ads;

[Route("api/ads/account")]
[ApiController]
[Authorize]
public class AdsAccountController : ControllerBase
{
    private readonly IAdsAccountService _accountService;

    public AdsAccountController(IAdsAccountService accountService)
    {
        _accountService = accountService;
    }

    /// <summary>Search ad accounts.</summary>
    [HttpPost("search")]
    [Authorize(Roles = "Ads.Search,Ads.Connection")]
    public async Task<IActionResult> Search([FromBody] SmartTableParam param)
    {
        try
        {
            var data = await _accountService.SearchAsync(param);
            return Ok(data);
        }
        catch (Exception ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    /// <summary>
    /// The int route constraint means a non-numeric id never reaches this action. A null result
    /// from the service becomes 404 rather than 200 with an empty body.
    /// </summary>
    [HttpGet("{id:int}")]
    [Authorize(Roles = "Ads.Search,Ads.Connection")]
    public async Task<IActionResult> GetById(int id)
    {
        try
        {
            var item = await _accountService.GetByIdAsync(id);
            if (item == null)
            {
                return NotFound(new { error = "Không tìm thấy tài khoản quảng cáo." });
            }

            return Ok(item);
        }
        catch (Exception ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    /// <summary>List ad accounts under a connection.</summary>
    [HttpGet("by-connection/{connectionId:int}")]
    [Authorize(Roles = "Ads.Search,Ads.Connection")]
    public async Task<IActionResult> GetByConnection(int connectionId)
    {
        try
        {
            var data = await _accountService.GetByConnectionAsync(connectionId);
            return Ok(data);
        }
        catch (Exception ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    /// <summary>Pull ad accounts from the platform for a connection.</summary>
    [HttpPost("sync/{connectionId:int}")]
    [Authorize(Roles = "Ads.Connection")]
    public async Task<IActionResult> SyncFromPlatform(int connectionId)
    {
        try
        {
            // The current user's id and name go to the service along with the connection id, so
            // the sync is attributed to whoever triggered it.
            var current = UserHelper.GetCurrentUser(User);
            var result = await _accountService.SyncFromPlatformAsync(connectionId, current.UserId, current.UserName);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    /// <summary>
    /// Takes no body: the account id from the route and the caller's identity are the only inputs
    /// the service receives.
    /// </summary>
    [HttpPut("{id:int}/toggle-active")]
    [Authorize(Roles = "Ads.Connection")]
    public async Task<IActionResult> ToggleActive(int id)
    {
        try
        {
            var current = UserHelper.GetCurrentUser(User);
            var result = await _accountService.ToggleActiveAsync(id, current.UserId, current.UserName);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }
}
