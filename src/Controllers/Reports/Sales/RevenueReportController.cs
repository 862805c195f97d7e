/*
 * Serves sales revenue reports: each action reads a SmartTableParam body, or nothing, takes the
 * caller's UserId and forwards both to one of three services. Sale, date, collection-date and
 * customer statistics go to ISaleReportService. Agency, team and ward dimensions, their drill-down
 * detail and filter options go to IOrderRevenueDimensionReportService. The three dimension exports
 * go to IOrderRevenueDimensionExcelService and leave through FileOrError as a downloadable file.
 * NavPermissions uses IUserRoleResolver to tell the client which menu entries to show. None of the
 * actions catch exceptions.
 */
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.Report.SaleReports;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Reports.Sales
{
    /// <summary>
    /// Báo cáo doanh số: theo sale, theo ngày, theo khách hàng, theo đại lý/đội/phường xã
    /// và chi tiết đơn (OrderRevenueDetail).
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class RevenueReportController : ControllerBase
    {
        /// <summary>
        /// Comma-separated roles in one Authorize attribute are alternatives, so holding any one of
        /// the three dimension roles is enough.
        /// </summary>
        private const string DimensionRoles = "RevenueReport.OrderRevenueByAgency,RevenueReport.OrderRevenueByTeam,RevenueReport.OrderRevenueByWard";

        private readonly ISaleReportService _saleReportService;
        private readonly IOrderRevenueDimensionReportService _dimensionReportService;
        private readonly IOrderRevenueDimensionExcelService _dimensionExcelService;
        /// <summary>
        /// Loads a user's roles by UserId; only NavPermissions uses it.
        /// </summary>
        private readonly IUserRoleResolver _roleResolver;

        public RevenueReportController(
            ISaleReportService saleReportService,
            IOrderRevenueDimensionReportService dimensionReportService,
            IOrderRevenueDimensionExcelService dimensionExcelService,
            IUserRoleResolver roleResolver)
        {
            _saleReportService = saleReportService;
            _dimensionReportService = dimensionReportService;
            _dimensionExcelService = dimensionExcelService;
            _roleResolver = roleResolver;
        }

        /// <summary>
        /// Thống kê doanh số bán hàng theo sale.
        /// </summary>
        [HttpPost("SaleRevenueStatistics")]
        [Authorize(Roles = "Report.SaleRevenueStatistics")]
        public async Task<IActionResult> SaleRevenueStatistics([FromBody] SmartTableParam param)
        {
            // Each action here passes the caller's UserId together with the table parameters and
            // returns the service's result as 200 without inspecting it.
            var user = UserHelper.GetCurrentUser(User);
            var result = await _saleReportService.GetSaleRevenueStatisticsAsync(param, user.UserId);
            return Ok(result);
        }

        /// <summary>
        /// Doanh số đơn hàng theo ngày.
        /// </summary>
        [HttpPost("OrderRevenueByDate")]
        [Authorize(Roles = "Report.OrderProductionWithRevenue")]
        public async Task<IActionResult> OrderRevenueByDate([FromBody] SmartTableParam param)
        {
            // This action and OrderRevenueByCollectionDate share the
            // Report.OrderProductionWithRevenue role, while OrderRevenueBySale requires a
            // RevenueReport role instead.
            var user = UserHelper.GetCurrentUser(User);
            var result = await _saleReportService.GetOrderRevenueStatisticsByDateAsync(param, user.UserId);
            return Ok(result);
        }

        /// <summary>
        /// Doanh số đơn hàng theo ngày thu phí.
        /// </summary>
        [HttpPost("OrderRevenueByCollectionDate")]
        [Authorize(Roles = "Report.OrderProductionWithRevenue")]
        public async Task<IActionResult> OrderRevenueByCollectionDate([FromBody] SmartTableParam param)
        {
            var user = UserHelper.GetCurrentUser(User);
            var result = await _saleReportService.GetOrderRevenueByCollectionDateAsync(param, user.UserId);
            return Ok(result);
        }

        /// <summary>
        /// Doanh số đơn hàng theo sale.
        /// </summary>
        [HttpPost("OrderRevenueBySale")]
        [Authorize(Roles = "RevenueReport.OrderRevenueBySale")]
        public async Task<IActionResult> OrderRevenueBySale([FromBody] SmartTableParam param)
        {
            var user = UserHelper.GetCurrentUser(User);
            var result = await _saleReportService.GetOrderRevenueBySaleAsync(param, user.UserId);
            return Ok(result);
        }

        /// <summary>
        /// Doanh số theo khách hàng.
        /// </summary>
        [HttpPost("CustomerRevenue")]
        [Authorize(Roles = "Report.CustomerRevenueStatistics")]
        public async Task<IActionResult> CustomerRevenue([FromBody] SmartTableParam param)
        {
            var user = UserHelper.GetCurrentUser(User);
            var result = await _saleReportService.GetCustomerRevenueStatisticsAsync(param, user.UserId);
            return Ok(result);
        }

        /// <summary>
        /// Quyền scope context cho report doanh số theo khách hàng.
        /// </summary>
        [HttpGet("CustomerRevenue/Permissions")]
        [Authorize(Roles = "Report.CustomerRevenueStatistics")]
        public async Task<IActionResult> GetCustomerRevenuePermissions()
        {
            var user = UserHelper.GetCurrentUser(User);
            // Takes no body: only the UserId is sent, and the service's answer is returned
            // unchanged.
            var result = await _saleReportService.GetCustomerRevenuePermissionsAsync(user.UserId);
            return Ok(result);
        }

        /// <summary>
        /// Quyền hiển thị menu: 3 dimension + Export + theo dõi đơn.
        /// </summary>
        [HttpGet("nav-permissions")]
        public async Task<IActionResult> NavPermissions()
        {
            // Has no role attribute, so any authenticated user can call it; roles are fetched
            // through the resolver by UserId and turned into five flags by
            // RevenueReportNavPermissions.Resolve.
            var user = UserHelper.GetCurrentUser(User);
            var roles = await _roleResolver.GetRolesAsync(user.UserId);
            var n = RevenueReportNavPermissions.Resolve(roles);
            // Copies the five flags into an anonymous object with camelCase keys such as
            // canExport.
            return Ok(new
            {
                canViewByAgency = n.CanViewByAgency,
                canViewByTeam = n.CanViewByTeam,
                canViewByWard = n.CanViewByWard,
                canExport = n.CanExport,
                canTrackOrder = n.CanTrackOrder,
            });
        }

        // ───────────────────────── Order revenue dimensions ─────────────────────────

        /// <summary>
        /// Doanh số theo Đại lý.
        /// </summary>
        [HttpPost("OrderRevenueByAgency")]
        [Authorize(Roles = "RevenueReport.OrderRevenueByAgency")]
        public async Task<IActionResult> OrderRevenueByAgency([FromBody] SmartTableParam param)
        {
            // Each dimension action needs its own RevenueReport role; the three actions differ
            // only in that role and in which service method they call.
            var user = UserHelper.GetCurrentUser(User);
            var result = await _dimensionReportService.GetByAgencyAsync(param, user.UserId);
            return Ok(result);
        }

        /// <summary>
        /// Doanh số theo Đội kinh doanh.
        /// </summary>
        [HttpPost("OrderRevenueByTeam")]
        [Authorize(Roles = "RevenueReport.OrderRevenueByTeam")]
        public async Task<IActionResult> OrderRevenueByTeam([FromBody] SmartTableParam param)
        {
            var user = UserHelper.GetCurrentUser(User);
            var result = await _dimensionReportService.GetByTeamAsync(param, user.UserId);
            return Ok(result);
        }

        /// <summary>
        /// Doanh số theo Phường / Xã.
        /// </summary>
        [HttpPost("OrderRevenueByWard")]
        [Authorize(Roles = "RevenueReport.OrderRevenueByWard")]
        public async Task<IActionResult> OrderRevenueByWard([FromBody] SmartTableParam param)
        {
            var user = UserHelper.GetCurrentUser(User);
            var result = await _dimensionReportService.GetByWardAsync(param, user.UserId);
            return Ok(result);
        }

        /// <summary>
        /// Chi tiết đơn cho popup drill-down.
        /// </summary>
        [HttpPost("OrderRevenueDetail")]
        public async Task<IActionResult> OrderRevenueDetail([FromBody] SmartTableParam param)
        {
            // Carries only the class-level [Authorize], so any authenticated user reaches it; the
            // UserId is passed to GetDetailAsync as in the dimension reports.
            var user = UserHelper.GetCurrentUser(User);
            var result = await _dimensionReportService.GetDetailAsync(param, user.UserId);
            return Ok(result);
        }

        /// <summary>
        /// Option lists cho header filter.
        /// </summary>
        [HttpGet("OrderRevenueFilterOptions")]
        [Authorize(Roles = DimensionRoles)]
        public async Task<IActionResult> OrderRevenueFilterOptions()
        {
            // Open to holders of any DimensionRoles entry; no body is read, and only the UserId is
            // sent.
            var user = UserHelper.GetCurrentUser(User);
            var result = await _dimensionReportService.GetFilterOptionsAsync(user.UserId);
            return Ok(result);
        }

        /// <summary>
        /// Export Excel cho 3 dimension — cùng filter SmartTableParam.
        /// </summary>
        [HttpPost("OrderRevenueByAgency/Export")]
        [Authorize(Roles = "RevenueReport.OrderRevenueByAgency")]
        [Authorize(Roles = "RevenueReport.Export")]
        public async Task<IActionResult> OrderRevenueByAgencyExport([FromBody] SmartTableParam param)
        {
            // Stacked Authorize attributes must all pass, so this export needs both the agency
            // role and RevenueReport.Export; a caller with only one of them gets 403.
            var user = UserHelper.GetCurrentUser(User);
            var result = await _dimensionExcelService.ExportByAgencyAsync(param, user.UserId);
            return FileOrError(result);
        }

        /// <summary>
        /// As with the agency export, both the team role and RevenueReport.Export are required.
        /// </summary>
        [HttpPost("OrderRevenueByTeam/Export")]
        [Authorize(Roles = "RevenueReport.OrderRevenueByTeam")]
        [Authorize(Roles = "RevenueReport.Export")]
        public async Task<IActionResult> OrderRevenueByTeamExport([FromBody] SmartTableParam param)
        {
            var user = UserHelper.GetCurrentUser(User);
            var result = await _dimensionExcelService.ExportByTeamAsync(param, user.UserId);
            return FileOrError(result);
        }

        /// <summary>
        /// As with the agency export, both the ward role and RevenueReport.Export are required.
        /// </summary>
        [HttpPost("OrderRevenueByWard/Export")]
        [Authorize(Roles = "RevenueReport.OrderRevenueByWard")]
        [Authorize(Roles = "RevenueReport.Export")]
        public async Task<IActionResult> OrderRevenueByWardExport([FromBody] SmartTableParam param)
        {
            var user = UserHelper.GetCurrentUser(User);
            var result = await _dimensionExcelService.ExportByWardAsync(param, user.UserId);
            return FileOrError(result);
        }

        /// <summary>
        /// Turns an export result into either a file download or a 400: it requires Result.Success
        /// and non-null Content, and on failure it copies only Result and Message into a
        /// BaseResult, so the error body carries no file fields.
        /// </summary>
        private IActionResult FileOrError(
            Soldevel.BackEnd.Infrastructures.DTO.Reports.Results.OrderRevenueExcelFileResult result)
        {
            if (result.Result != Lada.Framework.DTO.Result.Success || result.Content == null)
            {
                return BadRequest(new Lada.Framework.DTO.BaseResult
                {
                    Result = result.Result,
                    Message = result.Message,
                });
            }

            // Set on the response before File runs: no-store tells clients and proxies not to keep
            // the report file, and nosniff tells browsers to use the declared ContentType instead
            // of guessing one.
            Response.Headers.CacheControl = "no-store";
            Response.Headers["X-Content-Type-Options"] = "nosniff";
            // Passing FileName makes ASP.NET Core send a Content-Disposition attachment header, so
            // browsers download the file under that name.
            return File(result.Content, result.ContentType, result.FileName);
        }
    }
}
