/*
 * Manages keywords under api/ads/keyword: search, context, and lists by campaign or group, plus
 * sync from the platform, single and bulk create, delete, and a preview-then-apply step. Every
 * action forwards to IAdsKeywordService and turns any exception into a 400 with its message. The
 * caller's id and name from UserHelper are passed wherever the action syncs, writes, deletes,
 * previews or applies. Roles differ by action: Ads.Search for reading and syncing, Ads.Update for
 * create, Ads.Delete for removal, and Ads.Publish for preview and apply.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Ads;
using Soldevel.BackEnd.Infrastructures.Services.Ads;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Ads;

/// <summary>
/// The guid and other constraints on the routes below mean a malformed id does not match any route,
/// so routing answers 404 before an action runs.
/// </summary>
[Route("api/ads/keyword")]
[ApiController]
[Authorize]
public class AdsKeywordController(IAdsKeywordService keywordService) : ControllerBase
{
    private readonly IAdsKeywordService _keywordService = keywordService;

    [HttpPost("search")]
    [Authorize(Roles = "Ads.Search")]
    public async Task<IActionResult> Search([FromBody] SmartTableParam param)
    {
        try
        {
            var result = await _keywordService.SearchAsync(param);
            return Ok(result);
        }
        catch (Exception exc)
        {
            return BadRequest(new { message = exc.Message });
        }
    }

    [HttpGet("context/{campaignId:guid}")]
    [Authorize(Roles = "Ads.Search")]
    public async Task<IActionResult> GetContext(Guid campaignId, [FromQuery] Guid? groupId)
    {
        try
        {
            var result = await _keywordService.GetContextAsync(campaignId, groupId);
            return Ok(result);
        }
        catch (Exception exc)
        {
            return BadRequest(new { message = exc.Message });
        }
    }

    [HttpGet("by-campaign/{campaignId:guid}")]
    [Authorize(Roles = "Ads.Search")]
    public async Task<IActionResult> GetByCampaign(Guid campaignId)
    {
        try
        {
            var result = await _keywordService.GetByCampaignAsync(campaignId);
            return Ok(result);
        }
        catch (Exception exc)
        {
            return BadRequest(new { message = exc.Message });
        }
    }

    [HttpGet("by-group/{groupId:guid}")]
    [Authorize(Roles = "Ads.Search")]
    public async Task<IActionResult> GetByGroup(Guid groupId)
    {
        try
        {
            var result = await _keywordService.GetByGroupAsync(groupId);
            return Ok(result);
        }
        catch (Exception exc)
        {
            return BadRequest(new { message = exc.Message });
        }
    }

    /// <summary>
    /// Sync is keyed by campaign only and needs just the read role Ads.Search, the same role as the
    /// listing endpoints.
    /// </summary>
    [HttpPost("sync/{campaignId:guid}")]
    [Authorize(Roles = "Ads.Search")]
    public async Task<IActionResult> Sync(Guid campaignId)
    {
        try
        {
            var user = UserHelper.GetCurrentUser(User);
            var result = await _keywordService.SyncFromPlatformAsync(campaignId, user.UserId, user.UserName);
            return Ok(result);
        }
        catch (Exception exc)
        {
            return BadRequest(new { message = exc.Message });
        }
    }

    [HttpPost("create-or-update")]
    [Authorize(Roles = "Ads.Update")]
    public async Task<IActionResult> CreateOrUpdate([FromBody] AdsKeywordModel model)
    {
        try
        {
            var user = UserHelper.GetCurrentUser(User);
            var result = await _keywordService.CreateOrUpdateAsync(model, user.UserId, user.UserName);
            return Ok(result);
        }
        catch (Exception exc)
        {
            return BadRequest(new { message = exc.Message });
        }
    }

    /// <summary>
    /// The bulk endpoint takes a single AdsKeywordBulkModel rather than a list of single models,
    /// and it returns the service result unchanged.
    /// </summary>
    [HttpPost("create-bulk")]
    [Authorize(Roles = "Ads.Update")]
    public async Task<IActionResult> CreateBulk([FromBody] AdsKeywordBulkModel model)
    {
        try
        {
            var user = UserHelper.GetCurrentUser(User);
            var result = await _keywordService.CreateBulkAsync(model, user.UserId, user.UserName);
            return Ok(result);
        }
        catch (Exception exc)
        {
            return BadRequest(new { message = exc.Message });
        }
    }

    [HttpDelete("{id:guid}")]
    [Authorize(Roles = "Ads.Delete")]
    public async Task<IActionResult> Delete(Guid id)
    {
        try
        {
            var user = UserHelper.GetCurrentUser(User);
            var result = await _keywordService.DeleteAsync(id, user.UserId, user.UserName);
            return Ok(result);
        }
        catch (Exception exc)
        {
            return BadRequest(new { message = exc.Message });
        }
    }

    [HttpPost("preview-apply/{campaignId:guid}")]
    [Authorize(Roles = "Ads.Publish")]
    public async Task<IActionResult> PreviewApply(Guid campaignId, [FromQuery] Guid? groupId)
    {
        try
        {
            var user = UserHelper.GetCurrentUser(User);
            var result = await _keywordService.PreviewApplyAsync(campaignId, groupId, user.UserId, user.UserName);
            return Ok(result);
        }
        catch (Exception exc)
        {
            return BadRequest(new { message = exc.Message });
        }
    }

    [HttpPost("apply/{campaignId:guid}")]
    [Authorize(Roles = "Ads.Publish")]
    public async Task<IActionResult> Apply(Guid campaignId, [FromQuery] Guid? groupId)
    {
        try
        {
            var user = UserHelper.GetCurrentUser(User);
            var result = await _keywordService.ApplyToPlatformAsync(campaignId, groupId, user.UserId, user.UserName);
            return Ok(result);
        }
        catch (Exception exc)
        {
            return BadRequest(new { message = exc.Message });
        }
    }
}
