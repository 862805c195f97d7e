/*
 * Exposes authenticated endpoints under api/ads/report that start ad-metric syncs and read
 * aggregated metrics, handing the work to two injected services. Each action follows the same
 * shape: it reads route, query or body inputs, sometimes resolves the current user, awaits one
 * service call, and returns 200 with the result. If anything throws, it returns 400 with the
 * exception message instead. Four reporting actions share BuildFilter, which checks the date range
 * before packing dates, platform and account into one filter. Every action needs a role on top of
 * authentication: Ads.Publish for sync-now, Ads.Search or Ads.Connection for the sync-log search,
 * and Ads.Search for the rest.
 */
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.Services.Ads;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Ads
{
    /// <summary>
    /// API báo cáo / đồng bộ số liệu chạy quảng cáo.
    /// </summary>
    [Route("api/ads/report")]
    [ApiController]
    [Authorize]
    public class AdsReportController : ControllerBase
    {
        /// <summary>
        /// Used by every action except the sync-log search, for both syncing metrics and all of the
        /// reporting reads.
        /// </summary>
        private readonly IAdsMetricService _metricService;
        /// <summary>
        /// Only SearchSyncLogs uses this service.
        /// </summary>
        private readonly IAdsSyncLogService _syncLogService;

        public AdsReportController(IAdsMetricService metricService, IAdsSyncLogService syncLogService)
        {
            _metricService = metricService;
            _syncLogService = syncLogService;
        }

        /// <summary>
        /// Lấy dữ liệu từ nền tảng về DB cho 1 tài khoản trong khoảng ngày.
        /// </summary>
        [HttpPost("sync-metrics/{adsAccountId:int}")]
        [Authorize(Roles = "Ads.Search")]
        public async Task<IActionResult> SyncMetrics(
            int adsAccountId,
            [FromQuery] DateOnly fromDate,
            [FromQuery] DateOnly toDate,
            [FromQuery] Lada.Framework.Data.Enums.AdsMetricLevel level = Lada.Framework.Data.Enums.AdsMetricLevel.Campaign)
        {
            try
            {
                // The level defaults to Campaign when the query omits it. The caller's id and name
                // go to the service along with the account and the date range.
                var user = UserHelper.GetCurrentUser(User);

                var result = await _metricService.SyncMetricsAsync(
                    adsAccountId, fromDate, toDate, level, user.UserId, user.UserName);

                return Ok(result);
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown by the service, becomes a 400 whose body is
                // { Message } holding the exception text. Every action below repeats this pattern.
                return BadRequest(new { Message = ex.Message });
            }
        }

        /// <summary>
        /// Tổng quan hiệu suất theo cấp và khoảng ngày.
        /// </summary>
        [HttpGet("summary")]
        [Authorize(Roles = "Ads.Search")]
        public async Task<IActionResult> GetSummary(
            [FromQuery] Lada.Framework.Data.Enums.AdsMetricLevel level,
            [FromQuery] Guid entityId,
            [FromQuery] DateOnly fromDate,
            [FromQuery] DateOnly toDate)
        {
            try
            {
                // The dates go to the service as received. The BuildFilter range check does not
                // run on this path, nor in SyncMetrics or GetAccountSummary.
                var result = await _metricService.GetSummaryAsync(level, entityId, fromDate, toDate);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { Message = ex.Message });
            }
        }

        /// <summary>
        /// Tổng quan cấp Account của 1 tài khoản.
        /// </summary>
        [HttpGet("account-summary/{adsAccountId:int}")]
        [Authorize(Roles = "Ads.Search")]
        public async Task<IActionResult> GetAccountSummary(
            int adsAccountId, [FromQuery] DateOnly fromDate, [FromQuery] DateOnly toDate)
        {
            try
            {
                // Because of the route's :int constraint, a non-numeric account id matches no
                // route and never reaches this code.
                var result = await _metricService.GetAccountSummaryAsync(adsAccountId, fromDate, toDate);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { Message = ex.Message });
            }
        }

        /// <summary>
        /// Lịch sử đồng bộ cho trang Đồng bộ số liệu.
        /// </summary>
        [HttpPost("sync-logs/search")]
        [Authorize(Roles = "Ads.Search,Ads.Connection")]
        public async Task<IActionResult> SearchSyncLogs([FromBody] SmartTableParam param)
        {
            try
            {
                // The table parameters are passed on unchanged. Holders of Ads.Connection can also
                // call this action, because a comma-separated Roles list accepts any one of the
                // listed roles.
                var result = await _syncLogService.SearchAsync(param);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { Message = ex.Message });
            }
        }

        /// <summary>
        /// Tổng quan đa nền tảng, tuỳ chọn lọc platform / tài khoản.
        /// </summary>
        [HttpGet("overview")]
        [Authorize(Roles = "Ads.Search")]
        public async Task<IActionResult> GetOverview(
            [FromQuery] DateOnly fromDate,
            [FromQuery] DateOnly toDate,
            [FromQuery] Lada.Framework.Data.Enums.AdsPlatform? platform = null,
            [FromQuery] int? adsAccountId = null)
        {
            try
            {
                // BuildFilter runs inside the try, so a range rejected by EnsureValidRange comes
                // back as a 400 with its message. A null platform or account stays null in the
                // filter.
                var filter = BuildFilter(fromDate, toDate, platform, adsAccountId);
                var result = await _metricService.GetOverviewAsync(filter);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { Message = ex.Message });
            }
        }

        /// <summary>
        /// Trạng thái nguồn dữ liệu số liệu.
        /// </summary>
        [HttpGet("metrics-status")]
        [Authorize(Roles = "Ads.Search")]
        public async Task<IActionResult> GetMetricsStatus(
            [FromQuery] Lada.Framework.Data.Enums.AdsPlatform? platform = null,
            [FromQuery] int? adsAccountId = null)
        {
            try
            {
                // This action takes no dates, so there is no filter to build. The optional
                // platform and account are passed straight through, and either may be null.
                var result = await _metricService.GetMetricsStatusAsync(platform, adsAccountId);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { Message = ex.Message });
            }
        }

        /// <summary>
        /// Chuỗi thời gian theo ngày / tuần / tháng.
        /// </summary>
        [HttpGet("time-series")]
        [Authorize(Roles = "Ads.Search")]
        public async Task<IActionResult> GetTimeSeries(
            [FromQuery] DateOnly fromDate,
            [FromQuery] DateOnly toDate,
            [FromQuery] Lada.Framework.Data.Enums.AdsPlatform? platform = null,
            [FromQuery] int? adsAccountId = null,
            [FromQuery] Soldevel.BackEnd.Infrastructures.Services.Ads.AdsMetricGroupBy groupBy = Soldevel.BackEnd.Infrastructures.Services.Ads.AdsMetricGroupBy.Day)
        {
            try
            {
                var filter = BuildFilter(fromDate, toDate, platform, adsAccountId);

                // groupBy defaults to Day when the query omits it; the filter is built and checked
                // the same way as for the overview.
                var result = await _metricService.GetTimeSeriesAsync(filter, groupBy);

                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { Message = ex.Message });
            }
        }

        /// <summary>
        /// Thống kê theo nền tảng.
        /// </summary>
        [HttpGet("by-platform")]
        [Authorize(Roles = "Ads.Search")]
        public async Task<IActionResult> GetByPlatform(
            [FromQuery] DateOnly fromDate,
            [FromQuery] DateOnly toDate,
            [FromQuery] Lada.Framework.Data.Enums.AdsPlatform? platform = null,
            [FromQuery] int? adsAccountId = null)
        {
            try
            {
                var filter = BuildFilter(fromDate, toDate, platform, adsAccountId);

                var result = await _metricService.GetByPlatformAsync(filter);

                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { Message = ex.Message });
            }
        }

        /// <summary>
        /// Top chiến dịch.
        /// </summary>
        [HttpGet("top-campaigns")]
        [Authorize(Roles = "Ads.Search")]
        public async Task<IActionResult> GetTopCampaigns(
            [FromQuery] DateOnly fromDate,
            [FromQuery] DateOnly toDate,
            [FromQuery] Lada.Framework.Data.Enums.AdsPlatform? platform = null,
            [FromQuery] int? adsAccountId = null,
            [FromQuery] string? orderBy = null,
            [FromQuery] int take = 10)
        {
            try
            {
                var filter = BuildFilter(fromDate, toDate, platform, adsAccountId);

                // orderBy (null by default) and take (10 by default) are forwarded unchecked. The
                // service decides how to read them and whether to limit take.
                var result = await _metricService.GetTopCampaignsAsync(filter, orderBy, take);

                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { Message = ex.Message });
            }
        }

        /// <summary>
        /// Đồng bộ số liệu của mọi tài khoản quảng cáo đang hoạt động (theo mặc định 30 ngày gần nhất nếu không truyền ngày).
        /// </summary>
        [HttpPost("sync-now")]
        [Authorize(Roles = "Ads.Publish")]
        public async Task<IActionResult> SyncNow(
            [FromQuery] DateOnly? fromDate = null,
            [FromQuery] DateOnly? toDate = null)
        {
            try
            {
                // The defaults use the server's local clock. With neither date given, end is today
                // and start is 29 days earlier, which makes 30 days when both ends count. If only
                // toDate is given, the window is the 30 days ending on it; if only fromDate is
                // given, the window runs from it to today.
                var end = toDate ?? DateOnly.FromDateTime(DateTime.Now);
                var start = fromDate ?? end.AddDays(-29);
                var user = UserHelper.GetCurrentUser(User);

                var result = await _metricService.SyncAllActiveAccountsAsync(start, end, user.UserId, user.UserName);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { Message = ex.Message });
            }
        }

        /// <summary>
        /// Checks the range first, so no filter is built when the range is rejected, then copies
        /// the four values unchanged. It is static, keeps no state, and is called by the overview,
        /// time-series, by-platform and top-campaigns actions.
        /// </summary>
        private static AdsMetricFilter BuildFilter(
            DateOnly fromDate,
            DateOnly toDate,
            Lada.Framework.Data.Enums.AdsPlatform? platform,
            int? adsAccountId)
        {
            AdsMetricFilter.EnsureValidRange(fromDate, toDate);
            return new AdsMetricFilter
            {
                FromDate = fromDate,
                ToDate = toDate,
                Platform = platform,
                AdsAccountId = adsAccountId
            };
        }
    }
}
