/*
 * Exposes preview and apply endpoints for bulk bid changes, both restricted to Ads.Publish. Each
 * action rejects a null body, then hands the model and the caller's id and name to
 * IAdsBulkBidService. It returns 400 when the service marks the result Rejected and 200 otherwise,
 * with the same result object as the body either way. Unexpected exceptions are logged with the
 * row count and level, and the client gets a fixed message instead of the exception text.
 */
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Ads;
using Soldevel.BackEnd.Infrastructures.Services.Ads;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Ads;

[Route("api/ads/bulk-bid")]
[ApiController]
[Authorize]
public class AdsBulkBidController : ControllerBase
{
    private readonly IAdsBulkBidService _bulkBidService;
    private readonly ILogger<AdsBulkBidController> _logger;

    public AdsBulkBidController(
        IAdsBulkBidService bulkBidService,
        ILogger<AdsBulkBidController> logger)
    {
        _bulkBidService = bulkBidService;
        _logger = logger;
    }

    /// <summary>
    /// Xem trước đổi giá thầu hàng loạt.
    /// </summary>
    [HttpPost("preview")]
    [Authorize(Roles = "Ads.Publish")]
    public async Task<IActionResult> Preview([FromBody] AdsBulkBidModel model)
    {
        try
        {
            if (model == null)
            {
                return BadRequest(new { error = "Thiếu dữ liệu." });
            }

            var current = UserHelper.GetCurrentUser(User);
            // The fourth argument is passed as default, so nothing from this request is forwarded
            // to the service through it.
            var result = await _bulkBidService.PreviewAsync(
                model,
                current.UserId,
                current.UserName,
                default);
            return result.Rejected ? BadRequest(result) : Ok(result);
        }
        catch (Exception ex)
        {
            // Null-conditional access keeps the log call itself from throwing. A model with three
            // EntityIds logs a Count of 3 alongside its Level.
            _logger.LogError(ex,
                "Xem trước đổi giá thầu hàng loạt thất bại ({Count} dòng, cấp {Level})",
                model?.EntityIds?.Count, model?.Level);
            return BadRequest(new { error = "Không xem trước được lô đổi giá thầu." });
        }
    }

    /// <summary>
    /// Đổi giá thầu hàng loạt cho các mục đã chọn.
    /// </summary>
    [HttpPost("apply")]
    [Authorize(Roles = "Ads.Publish")]
    public async Task<IActionResult> Apply([FromBody] AdsBulkBidModel model)
    {
        try
        {
            if (model == null)
            {
                return BadRequest(new { error = "Thiếu dữ liệu." });
            }

            var current = UserHelper.GetCurrentUser(User);
            var result = await _bulkBidService.ApplyAsync(
                model,
                current.UserId,
                current.UserName,
                default);
            // Same split as Preview: a Rejected result still carries its details to the client,
            // just under a 400 status.
            return result.Rejected ? BadRequest(result) : Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Đổi giá thầu hàng loạt thất bại ({Count} dòng, cấp {Level})",
                model?.EntityIds?.Count, model?.Level);
            return BadRequest(new { error = "Không đổi được giá thầu cho lô đã chọn." });
        }
    }
}
