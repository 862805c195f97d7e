/*
 * Exposes authenticated endpoints under api/ads/schedule for reading, editing, pulling,
 * reconciling and pushing campaign time-slot schedules. Each action forwards to a single
 * IAdsScheduleService call, except the template listing, which returns static data. Every action
 * other than GetByCampaign and GetTemplates passes the current user's id and name to the service.
 * Failures come back as 400: most actions echo the exception message, while the bulk pull logs the
 * exception and returns a fixed message. Roles split by effect: Ads.Search for reads and single
 * reconcile, Ads.Update for slot edits, Ads.Delete for deletion, and Ads.Publish for
 * platform-facing and bulk actions.
 */
using System.Threading.Tasks;

using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Ads;
using Soldevel.BackEnd.Infrastructures.Services.Ads;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Controllers.Ads
{
    [Route("api/ads/schedule")]
    [ApiController]
    [Authorize]
    public class AdsScheduleController : ControllerBase
    {
        /// <summary>
        /// Every action except GetTemplates calls this service.
        /// </summary>
        private readonly IAdsScheduleService _scheduleService;
        /// <summary>
        /// Only SyncMany writes to this logger.
        /// </summary>
        private readonly ILogger<AdsScheduleController> _logger;

        public AdsScheduleController(IAdsScheduleService scheduleService, ILogger<AdsScheduleController> logger)
        {
            _scheduleService = scheduleService;
            _logger = logger;
        }

        /// <summary>Đọc lịch của 1 chiến dịch.</summary>
        [HttpGet("by-campaign/{campaignId:guid}")]
        [Authorize(Roles = "Ads.Search")]
        public async Task<IActionResult> GetByCampaign(Guid campaignId)
        {
            try
            {
                // This is a read-only action, so no user is resolved. The :guid route constraint
                // keeps malformed ids from ever reaching this code.
                var result = await _scheduleService.GetViewByCampaignAsync(campaignId);

                return Ok(result);
            }
            catch (Exception ex)
            {
                // Any failure becomes a 400 with the exception text as Message. Every action in
                // this controller does this except SyncMany.
                return BadRequest(new { Message = ex.Message });
            }
        }

        /// <summary>Kéo lịch hiện tại của chiến dịch từ nền tảng về lưu local.</summary>
        [HttpPost("sync/{campaignId:guid}")]
        [Authorize(Roles = "Ads.Publish")]
        public async Task<IActionResult> Sync(Guid campaignId)
        {
            try
            {
                var user = UserHelper.GetCurrentUser(User);

                var result = await _scheduleService.SyncFromPlatformAsync(campaignId, user.UserId, user.UserName);

                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { Message = ex.Message });
            }
        }

        /// <summary>Kéo lịch của nhiều chiến dịch về lưu local. Kết quả bị từ chối thì trả BadRequest.</summary>
        [HttpPost("sync-many")]
        [Authorize(Roles = "Ads.Publish")]
        public async Task<IActionResult> SyncMany([FromBody] AdsScheduleBulkSyncModel? model)
        {
            try
            {
                // Because the parameter is nullable, an empty body binds to null. It is refused
                // here, before the user lookup and the service call.
                if (model == null)
                {
                    return BadRequest(new { Message = "Thiếu dữ liệu." });
                }

                var user = UserHelper.GetCurrentUser(User);

                var result = await _scheduleService.SyncFromPlatformManyAsync(
                    model.CampaignIds, user.UserId, user.UserName);

                // A rejected result still goes back with the whole result object, only under a
                // 400, so clients read the same shape for both outcomes.
                return result.Rejected ? BadRequest(result) : Ok(result);
            }
            catch (Exception ex)
            {
                // model?.CampaignIds?.Count keeps the log call from throwing when the list is
                // null; in that case the count is logged as null. The response gives a fixed text
                // rather than ex.Message, so the exception details appear only in the log.
                _logger.LogError(ex, "Kéo lịch về hàng loạt thất bại ({Count} chiến dịch)", model?.CampaignIds?.Count);

                return BadRequest(new { Message = "Không kéo được lịch về cho lô chiến dịch." });
            }
        }

        /// <summary>Đối soát cho 1 chiến dịch: so lịch trên nền tảng với dữ liệu local để phát hiện lệch.</summary>
        [HttpPost("reconcile/{campaignId:guid}")]
        [Authorize(Roles = "Ads.Search")]
        public async Task<IActionResult> Reconcile(Guid campaignId)
        {
            try
            {
                var user = UserHelper.GetCurrentUser(User);

                // Reconciling a single campaign needs only Ads.Search, while ReconcileAll needs
                // Ads.Publish.
                var result = await _scheduleService.ReconcileCampaignAsync(campaignId, user.UserId, user.UserName);

                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { Message = ex.Message });
            }
        }

        /// <summary>Đối soát hàng loạt các chiến dịch.</summary>
        [HttpPost("reconcile-all")]
        [Authorize(Roles = "Ads.Publish")]
        public async Task<IActionResult> ReconcileAll()
        {
            try
            {
                var user = UserHelper.GetCurrentUser(User);

                // No campaign list is sent, so the service decides which campaigns are covered.
                var result = await _scheduleService.ReconcileAllAsync(user.UserId, user.UserName);

                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { Message = ex.Message });
            }
        }

        /// <summary>Tạo/sửa 1 ô lịch.</summary>
        [HttpPost("create-or-update")]
        [Authorize(Roles = "Ads.Update")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] AdsScheduleModel model)
        {
            try
            {
                var user = UserHelper.GetCurrentUser(User);

                // The service decides between create and update; the controller only adds the
                // caller's id and name to the model.
                var result = await _scheduleService.CreateOrUpdateAsync(model, user.UserId, user.UserName);

                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { Message = ex.Message });
            }
        }

        /// <summary>Xoá 1 ô lịch.</summary>
        [HttpDelete("{id:guid}")]
        [Authorize(Roles = "Ads.Delete")]
        public async Task<IActionResult> Delete(Guid id)
        {
            try
            {
                var user = UserHelper.GetCurrentUser(User);

                // This is the only action that requires the Ads.Delete role.
                var result = await _scheduleService.DeleteAsync(id, user.UserId, user.UserName);

                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { Message = ex.Message });
            }
        }

        /// <summary>Đổi tỉ lệ điều chỉnh giá thầu (bid-mod) của 1 ô lịch.</summary>
        [HttpPost("set-bid-modifier/{id:guid}")]
        [Authorize(Roles = "Ads.Publish")]
        public async Task<IActionResult> SetBidModifier(Guid id, [FromQuery] decimal? bidModifier)
        {
            try
            {
                var user = UserHelper.GetCurrentUser(User);

                // bidModifier is optional in the query, so a request without it passes null
                // through. No range is checked here.
                var result = await _scheduleService.SetBidModifierAsync(id, bidModifier, user.UserId, user.UserName);

                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { Message = ex.Message });
            }
        }

        /// <summary>Xem trước phân tích lệch (diff) giữa lịch local và lịch đang chạy trên nền tảng.</summary>
        [HttpPost("preview-apply/{campaignId:guid}")]
        [Authorize(Roles = "Ads.Publish")]
        public async Task<IActionResult> PreviewApply(Guid campaignId)
        {
            try
            {
                var user = UserHelper.GetCurrentUser(User);

                // Nothing at this layer requires PreviewApply to run before Apply; any such
                // ordering is left to the service.
                var result = await _scheduleService.PreviewApplyAsync(campaignId, user.UserId, user.UserName);

                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { Message = ex.Message });
            }
        }

        /// <summary>Đẩy lịch local lên nền tảng.</summary>
        [HttpPost("apply/{campaignId:guid}")]
        [Authorize(Roles = "Ads.Publish")]
        public async Task<IActionResult> Apply(Guid campaignId)
        {
            try
            {
                var user = UserHelper.GetCurrentUser(User);

                var result = await _scheduleService.ApplyToPlatformAsync(campaignId, user.UserId, user.UserName);

                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { Message = ex.Message });
            }
        }

        /// <summary>Danh sách mẫu lịch có sẵn.</summary>
        [HttpGet("templates")]
        [Authorize(Roles = "Ads.Search")]
        public IActionResult GetTemplates()
        {
            try
            {
                // AdSetMinutes is the fixed value 30, sent next to the template list but not
                // derived from it. Both values are static, so the try only guards the read of
                // AdsScheduleTemplates.All.
                return Ok(new { Data = AdsScheduleTemplates.All, AdSetMinutes = 30 });
            }
            catch (Exception ex)
            {
                return BadRequest(new { Message = ex.Message });
            }
        }

        /// <summary>Áp 1 mẫu lịch có sẵn vào chiến dịch.</summary>
        [HttpPost("apply-template/{campaignId:guid}")]
        [Authorize(Roles = "Ads.Publish")]
        public async Task<IActionResult> ApplyTemplate(Guid campaignId, [FromQuery] string templateKey, [FromQuery] decimal? bidModifier)
        {
            try
            {
                var user = UserHelper.GetCurrentUser(User);

                // templateKey is not checked here. A missing key arrives as null, and the service
                // decides the outcome.
                var result = await _scheduleService.ApplyTemplateAsync(campaignId, templateKey, bidModifier, user.UserId, user.UserName);

                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { Message = ex.Message });
            }
        }

        /// <summary>Áp 1 mẫu lịch vào nhiều chiến dịch, tuỳ chọn đẩy lên nền tảng hoặc chỉ kiểm tra.</summary>
        [HttpPost("apply-template-many")]
        [Authorize(Roles = "Ads.Publish")]
        public async Task<IActionResult> ApplyTemplateToMany([FromBody] AdsScheduleBulkTemplateModel? model)
        {
            try
            {
                if (model == null)
                {
                    return BadRequest(new { Message = "Thiếu dữ liệu." });
                }

                var user = UserHelper.GetCurrentUser(User);

                // PushToPlatform and ValidateOnly are forwarded as given, so the service works out
                // what their combination means. Unlike SyncMany, this action returns its result as
                // 200 whatever the result contains.
                var result = await _scheduleService.ApplyTemplateToManyAsync(
                    model.CampaignIds, model.TemplateKey, model.BidModifier, model.PushToPlatform, model.ValidateOnly,
                    user.UserId, user.UserName);

                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { Message = ex.Message });
            }
        }
    }
}
