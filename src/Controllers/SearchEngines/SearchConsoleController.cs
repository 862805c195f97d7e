/*
 * Exposes Search Console data and actions over HTTP under api/search-console. Read endpoints cover
 * the URL status table and summary, sitemap status, search performance totals, bot-visit
 * statistics and recent API-call logs. Three Manage endpoints inspect a URL, submit the sitemap
 * and test the connection. Each action forwards its bound parameters to one of four injected
 * services and returns that service's result as 200; any exception becomes a 400 whose body
 * carries only the exception message. Reads need the SearchConsole.View role and the three actions
 * need SearchConsole.Manage, checked on top of the class-level login requirement.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.SearchEngines;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.SearchEngines;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.SearchEngines
{
    /// <summary>
    /// API Search Console (trạng thái URL, hiệu suất tìm kiếm, lượt ghé thăm của bot).
    /// Đọc dùng quyền <c>SearchConsole.View</c>; kiểm ngay / nộp sitemap / thử kết nối dùng quyền <c>SearchConsole.Manage</c>.
    /// </summary>
    [Route("api/search-console")]
    [ApiController]
    [Authorize]
    public class SearchConsoleController : ControllerBase
    {
        /// <summary>
        /// Upper bound GetApiLogs applies to the requested take, so a client cannot ask the
        /// dashboard service for more than 200 log rows in one call.
        /// </summary>
        private const int MaxApiLogTake = 200;
        /// <summary>
        /// Used both as the binding default for take in GetApiLogs and as the replacement when the
        /// supplied take is zero or negative.
        /// </summary>
        private const int DefaultApiLogTake = 50;
        /// <summary>
        /// Default day window for all four performance endpoints when the query string omits days;
        /// an explicit value is forwarded as received.
        /// </summary>
        private const int DefaultPerformanceDays = 28;
        /// <summary>
        /// Default day window for both bot-visit endpoints when days is omitted.
        /// </summary>
        private const int DefaultBotVisitDays = 30;

        /// <summary>
        /// Serves the search table, summary, sitemap-status and api-logs endpoints.
        /// </summary>
        private readonly ISearchConsoleDashboardService _dashboardService;
        /// <summary>
        /// Serves only the three endpoints gated by SearchConsole.Manage.
        /// </summary>
        private readonly ISearchConsoleActionService _actionService;
        /// <summary>
        /// Serves the summary, top-pages, top-queries and queries-for-page performance endpoints.
        /// </summary>
        private readonly ISearchPerformanceService _performanceService;
        private readonly IBotVisitService _botVisitService;
        /// <summary>
        /// Only the three Manage actions write to this logger; read endpoints return their 400
        /// without logging.
        /// </summary>
        private readonly ILogger<SearchConsoleController> _logger;

        /// <summary>
        /// Dependencies arrive through dependency injection and are stored as given, with no null
        /// checks.
        /// </summary>
        public SearchConsoleController(
            ISearchConsoleDashboardService dashboardService,
            ISearchConsoleActionService actionService,
            ISearchPerformanceService performanceService,
            IBotVisitService botVisitService,
            ILogger<SearchConsoleController> logger)
        {
            _dashboardService = dashboardService;
            _actionService = actionService;
            _performanceService = performanceService;
            _botVisitService = botVisitService;
            _logger = logger;
        }

        /// <summary>Bảng danh sách trạng thái URL + tìm kiếm/sắp xếp/phân trang kiểu SmartTable.</summary>
        [HttpPost("search")]
        [Authorize(Roles = "SearchConsole.View")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            try
            {
                // The SmartTable parameters, including any search text, sort and paging values, go
                // to the dashboard service as received and are not validated here.
                var result = await _dashboardService.SearchAsync(param);
                return Ok(result);
            }
            catch (Exception e)
            {
                // Every read endpoint uses this same shape: the exception message goes back to the
                // caller under the key message, with no status other than 400 and no log entry.
                return BadRequest(new
                {
                    message = e.Message
                });
            }
        }

        /// <summary>Tổng quan trạng thái URL theo công cụ tìm kiếm.</summary>
        [HttpGet("summary")]
        [Authorize(Roles = "SearchConsole.View")]
        public async Task<IActionResult> GetSummary([FromQuery] SearchEngine engine = SearchEngine.Google)
        {
            try
            {
                // When engine is absent it is Google; a value that cannot bind to SearchEngine is
                // rejected by the ApiController model validation with a 400 before this body runs.
                var result = await _dashboardService.GetSummaryAsync(engine);
                return Ok(result);
            }
            catch (Exception e)
            {
                return BadRequest(new
                {
                    message = e.Message
                });
            }
        }

        /// <summary>Tóm tắt trạng thái sitemap.</summary>
        [HttpGet("sitemap-status")]
        [Authorize(Roles = "SearchConsole.View")]
        public async Task<IActionResult> GetSitemapStatus([FromQuery] SearchEngine engine = SearchEngine.Google)
        {
            try
            {
                var result = await _dashboardService.GetSitemapStatusAsync(engine);
                return Ok(result);
            }
            catch (Exception e)
            {
                return BadRequest(new
                {
                    message = e.Message
                });
            }
        }

        /// <summary>Tổng hợp hiệu suất tìm kiếm trong số ngày gần nhất.</summary>
        [HttpGet("performance")]
        [Authorize(Roles = "SearchConsole.View")]
        public async Task<IActionResult> GetPerformance([FromQuery] SearchEngine engine = SearchEngine.Google, [FromQuery] int days = DefaultPerformanceDays)
        {
            try
            {
                // Neither days nor engine is range-checked here, so for example days=0 or days=-5
                // reaches the performance service unchanged.
                var result = await _performanceService.GetSummaryAsync(engine, days);
                return Ok(result);
            }
            catch (Exception e)
            {
                return BadRequest(new
                {
                    message = e.Message
                });
            }
        }

        /// <summary>Các trang hàng đầu theo hiệu suất tìm kiếm.</summary>
        [HttpGet("performance/top-pages")]
        [Authorize(Roles = "SearchConsole.View")]
        public async Task<IActionResult> GetTopPages([FromQuery] SearchEngine engine = SearchEngine.Google, [FromQuery] int days = DefaultPerformanceDays, [FromQuery] int take = 20)
        {
            try
            {
                // take defaults to 20 and, unlike in GetApiLogs, has no floor or ceiling applied
                // before the call.
                var result = await _performanceService.GetTopPagesAsync(engine, days, take);
                return Ok(result);
            }
            catch (Exception e)
            {
                return BadRequest(new
                {
                    message = e.Message
                });
            }
        }

        /// <summary>Các từ khoá hàng đầu theo hiệu suất tìm kiếm.</summary>
        [HttpGet("performance/top-queries")]
        [Authorize(Roles = "SearchConsole.View")]
        public async Task<IActionResult> GetTopQueries([FromQuery] SearchEngine engine = SearchEngine.Google, [FromQuery] int days = DefaultPerformanceDays, [FromQuery] int take = 20)
        {
            try
            {
                var result = await _performanceService.GetTopQueriesAsync(engine, days, take);
                return Ok(result);
            }
            catch (Exception e)
            {
                return BadRequest(new
                {
                    message = e.Message
                });
            }
        }

        /// <summary>Các từ khoá dẫn tới một trang; URL trống thì trả danh sách rỗng.</summary>
        [HttpGet("performance/queries-for-page")]
        [Authorize(Roles = "SearchConsole.View")]
        public async Task<IActionResult> GetQueriesForPage([FromQuery] string? url, [FromQuery] SearchEngine engine = SearchEngine.Google, [FromQuery] int days = DefaultPerformanceDays, [FromQuery] int take = 20)
        {
            try
            {
                // Null, empty or whitespace-only url is answered with 200 and an empty list
                // without calling the performance service, so the client sees no error for a blank
                // page filter.
                if (string.IsNullOrWhiteSpace(url))
                {
                    return Ok(new List<Soldevel.BackEnd.Infrastructures.DTO.Models.SearchEngines.SearchPerformanceRowItem>());
                }
                var result = await _performanceService.GetQueriesForPageAsync(engine, url, days, take);
                return Ok(result);
            }
            catch (Exception e)
            {
                return BadRequest(new
                {
                    message = e.Message
                });
            }
        }

        /// <summary>Tóm tắt lượt ghé thăm từ các bot tìm kiếm.</summary>
        [HttpGet("bot-visits")]
        [Authorize(Roles = "SearchConsole.View")]
        public async Task<IActionResult> GetBotVisits([FromQuery] int days = DefaultBotVisitDays, [FromQuery] string? bot = null)
        {
            try
            {
                // bot is null when omitted and is passed through as is, together with a 30-day
                // window by default.
                var result = await _botVisitService.GetSummaryAsync(days, bot);
                return Ok(result);
            }
            catch (Exception e)
            {
                return BadRequest(new
                {
                    message = e.Message
                });
            }
        }

        /// <summary>Đường dẫn được bot tìm kiếm ghé thăm nhiều nhất (có thể lọc chỉ lỗi).</summary>
        [HttpGet("bot-visits/top-paths")]
        [Authorize(Roles = "SearchConsole.View")]
        public async Task<IActionResult> GetBotVisitTopPaths([FromQuery] int days = DefaultBotVisitDays, [FromQuery] string? bot = null, [FromQuery] int take = 20, [FromQuery] bool chiLoi = false)
        {
            try
            {
                // The chiLoi flag, false when omitted, is forwarded alongside take (default 20) so
                // the service decides which paths to return.
                var result = await _botVisitService.GetTopPathsAsync(days, bot, take, chiLoi);
                return Ok(result);
            }
            catch (Exception e)
            {
                return BadRequest(new
                {
                    message = e.Message
                });
            }
        }

        /// <summary>Nhật ký các lời gọi API mới nhất.</summary>
        [HttpGet("api-logs")]
        [Authorize(Roles = "SearchConsole.View")]
        public async Task<IActionResult> GetApiLogs([FromQuery] SearchEngine engine = SearchEngine.Google, [FromQuery] int take = DefaultApiLogTake)
        {
            try
            {
                // Non-positive values fall back to the default and large ones are capped: take=0
                // or take=-3 gives 50, take=120 stays 120, take=500 becomes 200.
                var safeTake = take <= 0 ? DefaultApiLogTake : Math.Min(take, MaxApiLogTake);
                var result = await _dashboardService.GetApiLogsAsync(engine, safeTake);
                return Ok(result);
            }
            catch (Exception e)
            {
                return BadRequest(new
                {
                    message = e.Message
                });
            }
        }

        /// <summary>Kiểm tra trạng thái một URL ngay lập tức.</summary>
        [HttpPost("inspect-now")]
        [Authorize(Roles = "SearchConsole.Manage")]
        public async Task<IActionResult> InspectNow([FromBody] SearchInspectNowRequest request)
        {
            try
            {
                // A missing body or a null Url is turned into an empty string, so the action
                // service always receives a non-null argument and decides itself how to treat an
                // empty URL.
                var result = await _actionService.InspectNowAsync(request?.Url ?? string.Empty);
                return Ok(result);
            }
            catch (Exception e)
            {
                // Unlike the read endpoints, failures here are logged with the full exception
                // before the message-only 400 is returned.
                _logger.LogError(e, "InspectNow: lỗi khi kiểm trạng thái một URL.");

                return BadRequest(new
                {
                    message = e.Message
                });
            }
        }

        /// <summary>Nộp sitemap ngay lập tức, không đợi tác vụ định kỳ.</summary>
        [HttpPost("submit-sitemap-now")]
        [Authorize(Roles = "SearchConsole.Manage")]
        public async Task<IActionResult> SubmitSitemapNow()
        {
            try
            {
                // Takes no input; the submission runs right away within this request rather than
                // waiting for the scheduled job.
                var result = await _actionService.SubmitSitemapNowAsync();
                return Ok(result);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "SubmitSitemapNow: lỗi khi nộp sitemap.");

                return BadRequest(new
                {
                    message = e.Message
                });
            }
        }

        /// <summary>Thử kết nối Search Console để xác nhận cấu hình.</summary>
        [HttpGet("test-connection")]
        [Authorize(Roles = "SearchConsole.Manage")]
        public async Task<IActionResult> TestConnection()
        {
            try
            {
                // Although this is a GET with no side effects visible here, it still requires the
                // SearchConsole.Manage role like the other two actions.
                var result = await _actionService.TestConnectionAsync();
                return Ok(result);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "TestConnection: lỗi khi thử kết nối Search Console.");

                return BadRequest(new
                {
                    message = e.Message
                });
            }
        }
    }
}
