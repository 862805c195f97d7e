/*
 * Serves the HTTP API for ad campaigns under api/ads/campaign. It covers searching and reading
 * campaigns, creating, updating and deleting them, syncing campaigns and ad groups for an ads
 * account, and sending campaigns, statuses and budgets through the publish service. Most actions
 * read the current user from the request claims with UserHelper, hand the user's id and name to
 * one service call, and return that call's result as 200. Exceptions become a 400 carrying the
 * exception message, except in the bulk status action, which logs the exception and returns a
 * fixed message instead. Pause, resume and the ad group and ad status actions all go through one
 * private helper and differ only in entity level and target status.
 */
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Ads;
using Soldevel.BackEnd.Infrastructures.Services.Ads;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Ads
{
    /// <summary>
    /// The class-level Authorize requires an authenticated caller for every action, and each
    /// action's own Authorize adds a role check on top of it, so both must pass.
    /// </summary>
    [Route("api/ads/campaign")]
    [ApiController]
    [Authorize]
    public class AdsCampaignController : ControllerBase
    {
        private readonly IAdsCampaignService _campaignService;
        private readonly IAdsSyncService _syncService;
        private readonly IAdsPublishService _publishService;
        /// <summary>
        /// Only BulkStatus uses the logger; the other actions report failures only through the 400
        /// response.
        /// </summary>
        private readonly Microsoft.Extensions.Logging.ILogger<AdsCampaignController> _logger;

        public AdsCampaignController(
            IAdsCampaignService campaignService,
            IAdsSyncService syncService,
            IAdsPublishService publishService,
            Microsoft.Extensions.Logging.ILogger<AdsCampaignController> logger)
        {
            _campaignService = campaignService;
            _syncService = syncService;
            _publishService = publishService;
            _logger = logger;
        }

        /// <summary>
        /// This is a POST so the SmartTableParam can travel in the JSON body, and the service
        /// result is returned as it comes.
        /// </summary>
        [HttpPost("search")]
        [Authorize(Roles = "Ads.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            try
            {
                var data = await _campaignService.SearchAsync(param);
                return Ok(data);
            }
            catch (Exception e)
            {
                // Any exception from the service surfaces as a 400 with the raw exception message,
                // and the same pattern repeats in the actions below.
                return BadRequest(new { message = e.Message });
            }
        }

        /// <summary>
        /// The guid constraint keeps a non-GUID id from matching this route at all. fromDate and
        /// toDate are optional query values and are passed to the service as null when they are
        /// absent.
        /// </summary>
        [HttpGet("{id:guid}")]
        [Authorize(Roles = "Ads.Search")]
        public async Task<IActionResult> GetDetail(Guid id,
            [FromQuery] DateOnly? fromDate, [FromQuery] DateOnly? toDate)
        {
            try
            {
                var data = await _campaignService.GetDetailAsync(id, fromDate, toDate);
                // A null result from the service is treated as a missing campaign and answered
                // with 404 and a fixed message, which keeps it distinct from the 400 used for
                // exceptions.
                if (data == null)
                {
                    return NotFound(new { message = "Không tìm thấy chiến dịch." });
                }
                return Ok(data);
            }
            catch (Exception e)
            {
                return BadRequest(new { message = e.Message });
            }
        }

        /// <summary>
        /// The comma-separated role list lets a caller holding either Ads.Create or Ads.Update use
        /// this single endpoint.
        /// </summary>
        [HttpPost("create-or-update")]
        [Authorize(Roles = "Ads.Create,Ads.Update")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] AdsCampaignModel model)
        {
            try
            {
                // The caller's id and name come from the request's claims principal and are passed
                // to the service together with the model.
                var user = UserHelper.GetCurrentUser(this.User);
                var data = await _campaignService.CreateOrUpdateAsync(model, user.UserId, user.UserName);
                return Ok(data);
            }
            catch (Exception e)
            {
                return BadRequest(new { message = e.Message });
            }
        }

        [HttpDelete("{id:guid}")]
        [Authorize(Roles = "Ads.Delete")]
        public async Task<IActionResult> Delete(Guid id)
        {
            try
            {
                var user = UserHelper.GetCurrentUser(this.User);
                var result = await _campaignService.DeleteAsync(id, user.UserId, user.UserName);
                return Ok(result);
            }
            catch (Exception e)
            {
                return BadRequest(new { message = e.Message });
            }
        }

        /// <summary>
        /// The sync endpoints need only the Ads.Search role, not a write role. This one calls
        /// SyncCampaignsAsync for the ads account given by the int route value, while sync-all
        /// below calls SyncAccountAsync for the same kind of account id.
        /// </summary>
        [HttpPost("sync/{adsAccountId:int}")]
        [Authorize(Roles = "Ads.Search")]
        public async Task<IActionResult> SyncCampaigns(int adsAccountId)
        {
            try
            {
                var user = UserHelper.GetCurrentUser(this.User);
                var result = await _syncService.SyncCampaignsAsync(adsAccountId, user.UserId, user.UserName);
                return Ok(result);
            }
            catch (Exception e)
            {
                return BadRequest(new { message = e.Message });
            }
        }

        [HttpPost("sync-all/{adsAccountId:int}")]
        [Authorize(Roles = "Ads.Search")]
        public async Task<IActionResult> SyncAccount(int adsAccountId)
        {
            try
            {
                var user = UserHelper.GetCurrentUser(this.User);
                var result = await _syncService.SyncAccountAsync(adsAccountId, user.UserId, user.UserName);
                return Ok(result);
            }
            catch (Exception e)
            {
                return BadRequest(new { message = e.Message });
            }
        }

        /// <summary>
        /// The campaign id comes from the route and adsAccountId comes from the query string. An
        /// absent adsAccountId binds as 0 rather than failing. SyncAdGroupsAsync receives the
        /// account id first and the campaign id second.
        /// </summary>
        [HttpPost("{id:guid}/sync-groups")]
        [Authorize(Roles = "Ads.Search")]
        public async Task<IActionResult> SyncGroups(Guid id, [FromQuery] int adsAccountId)
        {
            try
            {
                var user = UserHelper.GetCurrentUser(this.User);
                var result = await _syncService.SyncAdGroupsAsync(adsAccountId, id, user.UserId, user.UserName);
                return Ok(result);
            }
            catch (Exception e)
            {
                return BadRequest(new { message = e.Message });
            }
        }

        #region === Xem trước — ngữ cảnh nền tảng ===

        /// <summary>
        /// Returns a read-only preview from the publish service, and as in GetDetail a null result
        /// maps to 404.
        /// </summary>
        [HttpGet("{id:guid}/publish-preview")]
        [Authorize(Roles = "Ads.Search")]
        public async Task<IActionResult> GetPublishPreview(Guid id)
        {
            try
            {
                var data = await _publishService.GetPublishPreviewAsync(id);
                if (data == null)
                {
                    return NotFound(new { message = "Không tìm thấy chiến dịch." });
                }
                return Ok(data);
            }
            catch (Exception e)
            {
                return BadRequest(new { message = e.Message });
            }
        }

        #endregion

        #region === Đăng / cập nhật lên nền tảng ===

        /// <summary>
        /// Validate, Publish and PushUpdate share the same shape and the Ads.Publish role. They
        /// differ only in the publish service method they call: ValidateCampaignAsync,
        /// PublishCampaignAsync or UpdateCampaignAsync.
        /// </summary>
        [HttpPost("{id:guid}/validate")]
        [Authorize(Roles = "Ads.Publish")]
        public async Task<IActionResult> Validate(Guid id)
        {
            try
            {
                var user = UserHelper.GetCurrentUser(this.User);
                var result = await _publishService.ValidateCampaignAsync(id, user.UserId, user.UserName);
                return Ok(result);
            }
            catch (Exception e)
            {
                return BadRequest(new { message = e.Message });
            }
        }

        [HttpPost("{id:guid}/publish")]
        [Authorize(Roles = "Ads.Publish")]
        public async Task<IActionResult> Publish(Guid id)
        {
            try
            {
                var user = UserHelper.GetCurrentUser(this.User);
                var result = await _publishService.PublishCampaignAsync(id, user.UserId, user.UserName);
                return Ok(result);
            }
            catch (Exception e)
            {
                return BadRequest(new { message = e.Message });
            }
        }

        [HttpPost("{id:guid}/push-update")]
        [Authorize(Roles = "Ads.Publish")]
        public async Task<IActionResult> PushUpdate(Guid id)
        {
            try
            {
                var user = UserHelper.GetCurrentUser(this.User);
                var result = await _publishService.UpdateCampaignAsync(id, user.UserId, user.UserName);
                return Ok(result);
            }
            catch (Exception e)
            {
                return BadRequest(new { message = e.Message });
            }
        }

        /// <summary>
        /// Pause and Resume are fixed-status shortcuts at campaign level: Pause sends
        /// AdsEntityStatus.Paused and Resume sends Active, both through ChangeStatusAsync.
        /// </summary>
        [HttpPost("{id:guid}/pause")]
        [Authorize(Roles = "Ads.Publish")]
        public Task<IActionResult> Pause(Guid id)
            => this.ChangeStatusAsync(
                Lada.Framework.Data.Enums.AdsEntityLevel.Campaign,
                id,
                Lada.Framework.Data.Enums.AdsEntityStatus.Paused);

        [HttpPost("{id:guid}/resume")]
        [Authorize(Roles = "Ads.Publish")]
        public Task<IActionResult> Resume(Guid id)
            => this.ChangeStatusAsync(
                Lada.Framework.Data.Enums.AdsEntityLevel.Campaign,
                id,
                Lada.Framework.Data.Enums.AdsEntityStatus.Active);

        /// <summary>
        /// Changes the status of many campaigns in one call by passing model.Ids and model.Status
        /// to SetStatusManyAsync.
        /// </summary>
        [HttpPost("bulk-status")]
        [Authorize(Roles = "Ads.Publish")]
        public async Task<IActionResult> BulkStatus([FromBody] AdsBulkStatusModel model)
        {
            try
            {
                // Rejects a null model with 400 and a fixed message before model.Ids is read.
                if (model == null)
                {
                    return BadRequest(new { message = "Thiếu dữ liệu." });
                }
                var user = UserHelper.GetCurrentUser(this.User);
                var result = await _publishService.SetStatusManyAsync(
                    model.Ids, model.Status, user.UserId, user.UserName);
                // A result flagged Rejected still goes back with its full body, only as 400
                // instead of 200, so the client sees the service's outcome either way.
                return result.Rejected ? BadRequest(result) : Ok(result);
            }
            catch (Exception e)
            {
                // Unlike the other actions, this one logs the exception together with the batch
                // size and hides the exception text behind a fixed message. If the id list is
                // null, the count is logged as null instead of throwing.
                _logger.LogError(e, "Đổi trạng thái hàng loạt thất bại ({Count} chiến dịch)", model?.Ids?.Count);
                return BadRequest(new { message = "Không đổi được trạng thái cho lô chiến dịch." });
            }
        }

        /// <summary>
        /// The ad group and ad status actions take the target status from the query string and
        /// forward it unchanged, with AdGroup or Ad as the level.
        /// </summary>
        [HttpPost("group/{groupId:guid}/status")]
        [Authorize(Roles = "Ads.Publish")]
        public Task<IActionResult> ChangeGroupStatus(Guid groupId,
            [FromQuery] Lada.Framework.Data.Enums.AdsEntityStatus status)
            => this.ChangeStatusAsync(
                Lada.Framework.Data.Enums.AdsEntityLevel.AdGroup, groupId, status);

        [HttpPost("ad/{adId:guid}/status")]
        [Authorize(Roles = "Ads.Publish")]
        public Task<IActionResult> ChangeAdStatus(Guid adId,
            [FromQuery] Lada.Framework.Data.Enums.AdsEntityStatus status)
            => this.ChangeStatusAsync(
                Lada.Framework.Data.Enums.AdsEntityLevel.Ad, adId, status);

        /// <summary>
        /// Reads only model.DailyBudget from the body and sends it with the campaign id to
        /// SetBudgetAsync.
        /// </summary>
        [HttpPut("{id:guid}/budget")]
        [Authorize(Roles = "Ads.Publish")]
        public async Task<IActionResult> ChangeBudget(Guid id,
            [FromBody] AdsBudgetChangeModel model)
        {
            try
            {
                var user = UserHelper.GetCurrentUser(this.User);
                var result = await _publishService.SetBudgetAsync(
                    id, model.DailyBudget, user.UserId, user.UserName);
                return Ok(result);
            }
            catch (Exception e)
            {
                return BadRequest(new { message = e.Message });
            }
        }

        #endregion

        /// <summary>
        /// Holds the shared body for Pause, Resume, ChangeGroupStatus and ChangeAdStatus. It
        /// resolves the caller, forwards level, id and status to SetStatusAsync, and returns the
        /// result as 200 or the exception message as 400. Any change to the error handling here
        /// applies to all four endpoints.
        /// </summary>
        private async Task<IActionResult> ChangeStatusAsync(
            AdsEntityLevel level, Guid id,
            AdsEntityStatus status)
        {
            try
            {
                var user = UserHelper.GetCurrentUser(this.User);
                var result = await _publishService.SetStatusAsync(
                    level, id, status, user.UserId, user.UserName);
                return Ok(result);
            }
            catch (Exception e)
            {
                return BadRequest(new { message = e.Message });
            }
        }
    }
}
