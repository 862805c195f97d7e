/*
 * Exposes ad creatives over HTTP under api/ads/creative: search, lookup, save and delete,
 * per-platform limits and validation, and drafting a creative from marketing content or from a
 * posted item. Each action passes its input to the injected IAdsCreativeService and wraps the
 * outcome. Success becomes 200 with the service result, and any exception becomes 400 carrying
 * only the exception message. Writes pass the caller's id and name from UserHelper to the service,
 * while reads and the two checking endpoints pass no user.
 */
using Soldevel.BackEnd.Infrastructures.Services.Ads;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Ads;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Ads;

/// <summary>
/// The class-level Authorize requires a signed-in user, and each action's Roles attribute is
/// checked in addition to it, so both must pass.
/// </summary>
[Route("api/ads/creative")]
[ApiController]
[Authorize]
public class AdsCreativeController(IAdsCreativeService creativeService) : ControllerBase
{
    private readonly IAdsCreativeService _creativeService = creativeService;

    [HttpPost("search")]
    [Authorize(Roles = "Ads.Search")]
    public async Task<IActionResult> Search([FromBody] SmartTableParam param)
    {
        try
        {
            var result = await _creativeService.SearchAsync(param);
            return Ok(result);
        }
        catch (Exception exc)
        {
            // Every exception type ends up here as a 400 with the raw message, including errors
            // the service throws for missing records.
            return BadRequest(new { message = exc.Message });
        }
    }

    [HttpGet("{id:guid}")]
    [Authorize(Roles = "Ads.Search")]
    public async Task<IActionResult> GetById(Guid id)
    {
        try
        {
            var item = await _creativeService.GetByIdAsync(id);
            // A null from the service is the only path to 404; errors the service throws still
            // reach the catch and become 400.
            if (item == null)
            {
                return NotFound(new { message = "Không tìm thấy mẫu quảng cáo." });
            }
            return Ok(item);
        }
        catch (Exception exc)
        {
            return BadRequest(new { message = exc.Message });
        }
    }

    /// <summary>
    /// The comma in Roles means either Ads.Create or Ads.Update is enough. One endpoint serves both
    /// cases, and the choice between inserting and updating is left to the service.
    /// </summary>
    [HttpPost("create-or-update")]
    [Authorize(Roles = "Ads.Create,Ads.Update")]
    public async Task<IActionResult> CreateOrUpdate([FromBody] AdsCreativeModel model)
    {
        try
        {
            var user = UserHelper.GetCurrentUser(User);
            var result = await _creativeService.CreateOrUpdateAsync(model, user.UserId, user.UserName);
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
            var result = await _creativeService.DeleteAsync(id, user.UserId, user.UserName);
            return Ok(result);
        }
        catch (Exception exc)
        {
            return BadRequest(new { message = exc.Message });
        }
    }

    /* Giới hạn nội dung theo nền tảng — cho UI hiển thị số ký tự tức thì. */
    [HttpGet("limits/{platform:int}")]
    [Authorize(Roles = "Ads.Search")]
    public IActionResult GetLimits(int platform)
    {
        try
        {
            // The route only guarantees an integer, which is cast straight to AdsPlatform, so the
            // client must send the enum's numeric value. This call is synchronous and returns
            // whatever the service reports for that platform.
            return Ok(_creativeService.GetLimits((AdsPlatform)platform));
        }
        catch (Exception exc)
        {
            return BadRequest(new { message = exc.Message });
        }
    }

    [HttpPost("validate")]
    [Authorize(Roles = "Ads.Search")]
    public IActionResult Validate([FromBody] AdsCreativeModel model, [FromQuery] AdsPlatform platform = AdsPlatform.Facebook)
    {
        try
        {
            return Ok(_creativeService.Validate(model, platform));
        }
        catch (Exception exc)
        {
            return BadRequest(new { message = exc.Message });
        }
    }

    /* Soạn quảng cáo từ nội dung marketing. */
    [HttpPost("from-marketing-content/{id:guid}")]
    [Authorize(Roles = "Ads.Create")]
    public async Task<IActionResult> CreateFromMarketingContent(Guid id, [FromBody] AdsCreativeFromContentModel model)
    {
        try
        {
            var user = UserHelper.GetCurrentUser(User);
            var result = await _creativeService.CreateFromMarketingContentAsync(id, model, user.UserId, user.UserName);
            return Ok(result);
        }
        catch (Exception exc)
        {
            return BadRequest(new { message = exc.Message });
        }
    }

    /* Soạn quảng cáo từ một bài đã đăng mà không cần bản nháp marketing. */
    [HttpPost("from-post/{id:int}")]
    [Authorize(Roles = "Ads.Create")]
    public async Task<IActionResult> CreateFromPost(int id, [FromBody] AdsCreativeFromContentModel model)
    {
        try
        {
            var user = UserHelper.GetCurrentUser(User);
            var result = await _creativeService.CreateFromPostAsync(id, model, user.UserId, user.UserName);
            return Ok(result);
        }
        catch (Exception exc)
        {
            return BadRequest(new { message = exc.Message });
        }
    }
}
