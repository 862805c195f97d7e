/*
 * Serves ad groups under api/ads/group: paged search, detail, the ads inside a group, a summary
 * over an optional date range, and an on-demand sync. Reads go to IAdsGroupService. The sync
 * endpoint first loads the group through that service and then calls IAdsSyncService with the
 * account and campaign the group points to. Failures become 400 with the exception message.
 */
using Soldevel.BackEnd.Infrastructures.Services.Ads;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Ads;

[Route("api/ads/group")]
[ApiController]
[Authorize]
public class AdsGroupController(IAdsGroupService groupService, IAdsSyncService syncService) : ControllerBase
{
    private readonly IAdsGroupService _groupService = groupService;
    /// <summary>
    /// Only SyncAds uses this service; the other actions need only the group service.
    /// </summary>
    private readonly IAdsSyncService _syncService = syncService;

    [HttpPost("search")]
    [Authorize(Roles = "Ads.Search")]
    public async Task<IActionResult> Search([FromBody] SmartTableParam param)
    {
        try
        {
            var result = await _groupService.SearchAsync(param);
            return Ok(result);
        }
        catch (Exception exc)
        {
            return BadRequest(new { message = exc.Message });
        }
    }

    [HttpGet("{id:guid}")]
    [Authorize(Roles = "Ads.Search")]
    public async Task<IActionResult> GetDetail(Guid id)
    {
        try
        {
            var item = await _groupService.GetDetailAsync(id);
            if (item == null)
            {
                return NotFound(new { message = "Không tìm thấy nhóm quảng cáo." });
            }
            return Ok(item);
        }
        catch (Exception exc)
        {
            return BadRequest(new { message = exc.Message });
        }
    }

    [HttpGet("{id:guid}/ads")]
    [Authorize(Roles = "Ads.Search")]
    public async Task<IActionResult> GetAds(Guid id, [FromQuery] DateOnly? fromDate, [FromQuery] DateOnly? toDate)
    {
        try
        {
            var result = await _groupService.GetAdsAsync(id, fromDate, toDate);
            return Ok(result);
        }
        catch (Exception exc)
        {
            return BadRequest(new { message = exc.Message });
        }
    }

    [HttpGet("{id:guid}/summary")]
    [Authorize(Roles = "Ads.Search")]
    public async Task<IActionResult> GetSummary(Guid id, [FromQuery] DateOnly? fromDate, [FromQuery] DateOnly? toDate)
    {
        try
        {
            var result = await _groupService.GetSummaryAsync(id, fromDate, toDate);
            return Ok(result);
        }
        catch (Exception exc)
        {
            return BadRequest(new { message = exc.Message });
        }
    }

    /* Đồng bộ quảng cáo của đúng chiến dịch và TKQC mà nhóm này trỏ vào. */
    [HttpPost("{id:guid}/sync-ads")]
    [Authorize(Roles = "Ads.Search")]
    public async Task<IActionResult> SyncAds(Guid id)
    {
        try
        {
            // The detail lookup serves two purposes: it returns 404 for an unknown group, and it
            // supplies AdsAccountId and AdsCampaignId, which the sync service takes instead of the
            // group id.
            var item = await _groupService.GetDetailAsync(id);
            if (item == null)
            {
                return NotFound(new { message = "Không tìm thấy nhóm quảng cáo." });
            }
            var user = UserHelper.GetCurrentUser(User);
            // The group id itself never reaches the sync call, and the sync result is returned
            // unchanged.
            var result = await _syncService.SyncAdsAsync(item.AdsAccountId, item.AdsCampaignId, user.UserId, user.UserName);
            return Ok(result);
        }
        catch (Exception exc)
        {
            return BadRequest(new { message = exc.Message });
        }
    }
}
