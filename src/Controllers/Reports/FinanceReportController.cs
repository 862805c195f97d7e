/*
 * Exposes finance report endpoints under api/FinanceReport. Each action reads dates, paging or
 * filter values from the body, query or route, hands them to one of four injected services, and
 * wraps the outcome in an HTTP result. Report, detail and backfill calls go to
 * IFinanceReportService and return its result as 200. Excel exports go to the cost-control,
 * cash-flow or customer AR export services, and their Result field decides between 200 and 400.
 * Every action catches exceptions and returns the message as JSON: 400 for most actions, 500 for
 * the cost-control and cash-flow exports. Besides authentication, every action requires a role of
 * its own.
 */
using Soldevel.BackEnd.Infrastructures.Services.Report.Finances;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Reports
{
    /// <summary>
    /// Báo cáo tài chính: giá vốn, ...
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class FinanceReportController : ControllerBase
    {
        /// <summary>
        /// Injected services kept for the controller's lifetime; the report service handles every
        /// non-export action, while each of the other three is used by a single export action.
        /// </summary>
        private readonly IFinanceReportService _financeReportService;
        private readonly ICostControlExcelService _costControlExcelService;
        private readonly ICashFlowExcelService _cashFlowExcelService;
        private readonly Soldevel.BackEnd.Infrastructures.Services.Report.Finances.ICustomerArExcelService _customerArExcelService;

        public FinanceReportController(
            IFinanceReportService financeReportService,
            ICostControlExcelService costControlExcelService,
            ICashFlowExcelService cashFlowExcelService,
            Soldevel.BackEnd.Infrastructures.Services.Report.Finances.ICustomerArExcelService customerArExcelService)
        {
            _financeReportService = financeReportService;
            _costControlExcelService = costControlExcelService;
            _customerArExcelService = customerArExcelService;
            _cashFlowExcelService = cashFlowExcelService;
        }

        /// <summary>
        /// Báo cáo kiểm soát giá vốn.
        /// </summary>
        [HttpPost("CostControl")]
        [Authorize(Roles = "Report.CostControl")]
        public async Task<IActionResult> CostControl([FromBody] CostControlReportRequest model)
        {
            try
            {
                // Only the two dates of the body are used, and no range check is made here, so an
                // end date before the start date reaches the service unchanged.
                var result = await _financeReportService.GetCostControlReportAsync(model.StartDate, model.EndDate);
                return Ok(result);
            }
            catch (Exception ex)
            {
                // An exception thrown by the service becomes a 400 whose body carries only the
                // exception's message text.
                return BadRequest(new { message = ex.Message });
            }
        }

        /// <summary>
        /// Xuất Excel báo cáo kiểm soát giá vốn
        /// </summary>
        [HttpPost("CostControl/Export")]
        [Authorize(Roles = "Report.CostControl")]
        public async Task<IActionResult> CostControlExport([FromBody] CostControlReportRequest model)
        {
            try
            {
                var result = await _costControlExcelService.ExportAsync(model.StartDate, model.EndDate);
                // The export result carries its own status: only Result.Success gives 200, and any
                // other value returns the same object as 400, so the client reads the message from
                // the body in both cases.
                if (result.Result == Lada.Framework.DTO.Result.Success)
                {
                    return Ok(result);
                }
                return BadRequest(result);
            }
            catch (Exception ex)
            {
                // Unlike the JSON report above, an exception during export is answered with 500.
                return StatusCode(500, new { message = ex.Message });
            }
        }

        /// <summary>
        /// Backfill: điền paymentsDate cho các bản ghi thiếu ngày. Quyền Founder.
        /// </summary>
        [HttpPost("BackfillPaymentsDate")]
        [Authorize(Roles = "Founder")]
        public async Task<IActionResult> BackfillPaymentsDate()
        {
            try
            {
                // Takes no input and sits behind the Founder role rather than a report role; the
                // returned count is sent twice, inside the message text and as the numeric updated
                // field, so a count of 12 gives updated = 12.
                var count = await _financeReportService.BackfillPaymentsDateAsync();
                return Ok(new { message = $"Đã cập nhật {count} bản ghi.", updated = count });
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }

        /// <summary>
        /// Báo cáo dòng tiền.
        /// </summary>
        [HttpPost("CashFlow")]
        [Authorize(Roles = "Report.CashFlow")]
        public async Task<IActionResult> CashFlow([FromBody] CashFlowReportRequest model)
        {
            try
            {
                // ViewMode comes from the body and falls back to "daily" when the body omits it,
                // as set in CashFlowReportRequest.
                var result = await _financeReportService.GetCashFlowReportAsync(model.StartDate, model.EndDate, model.ViewMode);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }

        /// <summary>
        /// Xuất Excel báo cáo dòng tiền.
        /// </summary>
        [HttpPost("CashFlow/Export")]
        [Authorize(Roles = "Report.CashFlow")]
        public async Task<IActionResult> CashFlowExport([FromBody] CashFlowReportRequest model)
        {
            try
            {
                // Receives the same three values as CashFlow, so one request body drives both the
                // report and its export.
                var result = await _cashFlowExcelService.ExportAsync(model.StartDate, model.EndDate, model.ViewMode);
                if (result.Result == Lada.Framework.DTO.Result.Success)
                    return Ok(result);
                return BadRequest(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = ex.Message });
            }
        }

        /// <summary>
        /// Chi tiết dòng tiền vào Phí Dịch Vụ.
        /// </summary>
        [HttpGet("CashFlow/FeeDetail")]
        [Authorize(Roles = "Report.CashFlow")]
        public async Task<IActionResult> CashFlowFeeDetail([FromQuery] DateTimeOffset startDate, [FromQuery] DateTimeOffset endDate)
        {
            try
            {
                // Unlike the cash-flow report, the two detail endpoints are GET requests and bind
                // startDate and endDate from the query string rather than from a body.
                var result = await _financeReportService.GetFeeInflowDetailAsync(startDate, endDate);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }

        /// <summary>
        /// Chi tiết dòng tiền vào COD.
        /// </summary>
        [HttpGet("CashFlow/CodDetail")]
        [Authorize(Roles = "Report.CashFlow")]
        public async Task<IActionResult> CashFlowCodDetail([FromQuery] DateTimeOffset startDate, [FromQuery] DateTimeOffset endDate)
        {
            try
            {
                var result = await _financeReportService.GetCodInflowDetailAsync(startDate, endDate);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }

        /// <summary>
        /// Báo cáo Vay & Nợ Ngắn hạn, phần Nợ cần thu (COD) có phân trang.
        /// </summary>
        [HttpGet("ShortTermLiability")]
        [Authorize(Roles = "Report.CashFlow")]
        public async Task<IActionResult> ShortTermLiability(
            [FromQuery] int codDebtPage = 1,
            [FromQuery] int codDebtPageSize = 15)
        {
            try
            {
                // Paging values pass through unchanged, and omitted ones default to page 1 with 15
                // rows, so ?codDebtPage=3 reaches the service as (3, 15); values below 1 are not
                // rejected here.
                var result = await _financeReportService.GetShortTermLiabilityReportAsync(codDebtPage, codDebtPageSize);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }

        /// <summary>
        /// Báo cáo Công nợ Khách hàng (AR), có phân trang.
        /// </summary>
        [HttpGet("CustomerAr")]
        [Authorize(Roles = "Report.CashFlow")]
        public async Task<IActionResult> CustomerAr(
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 15,
            [FromQuery] int? saleId = null,
            [FromQuery] int? statusGroup = null)
        {
            try
            {
                // saleId and statusGroup stay null when absent from the query and are passed on as
                // null; the paging defaults match ShortTermLiability.
                var result = await _financeReportService.GetCustomerArReportAsync(page, pageSize, saleId, statusGroup);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }

        /// <summary>
        /// Tìm kiếm AR khách hàng với SmartTable param.
        /// </summary>
        [HttpPost("CustomerAr/Search")]
        [Authorize(Roles = "Report.CashFlow")]
        public async Task<IActionResult> CustomerArSearch([FromBody] Lada.Framework.DTO.SmartTable.SmartTableParam param)
        {
            try
            {
                // POST with a SmartTableParam body, unlike the GET CustomerAr above, which takes
                // fixed query filters.
                var result = await _financeReportService.SearchCustomerArAsync(param);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }

        /// <summary>
        /// Xuất Excel danh sách đơn của 1 khách hàng.
        /// </summary>
        [HttpGet("CustomerAr/Export/{customerId}")]
        [Authorize(Roles = "Report.CashFlow")]
        public async Task<IActionResult> CustomerArExport(int customerId)
        {
            try
            {
                // customerId is bound from the route; because the template has no constraint, a
                // non-integer segment fails model binding, and [ApiController] answers 400 before
                // this code runs.
                var result = await _customerArExcelService.ExportOrdersByCustomerAsync(customerId);
                if (result.Result == Lada.Framework.DTO.Result.Success)
                    return Ok(result);

                return BadRequest(result);
            }
            catch (Exception ex)
            {
                // Exceptions here give 400, not the 500 used by the other two exports.
                return BadRequest(new { message = ex.Message });
            }
        }

        /// <summary>
        /// Chi tiết Vay & Nợ (COD) group theo khách hàng. SmartTable POST.
        /// </summary>
        [HttpPost("CodDebtByCustomer/Search")]
        [Authorize(Roles = "Report.CashFlow")]
        public async Task<IActionResult> CodDebtByCustomerSearch([FromBody] Lada.Framework.DTO.SmartTable.SmartTableParam param)
        {
            try
            {
                // Takes the same SmartTableParam shape as CustomerAr/Search but sends it to the
                // COD debt search.
                var result = await _financeReportService.SearchCodDebtByCustomerAsync(param);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }
    }

    /// <summary>
    /// Request body shared by the cost-control report and its export; both dates are non-nullable,
    /// so a body that omits one binds default(DateTimeOffset).
    /// </summary>
    public class CostControlReportRequest
    {
        public DateTimeOffset StartDate { get; set; }
        public DateTimeOffset EndDate { get; set; }
    }

    public class CashFlowReportRequest
    {
        public DateTimeOffset StartDate { get; set; }
        public DateTimeOffset EndDate { get; set; }
        /// <summary>
        /// Defaults to "daily" when the JSON omits ViewMode, but an explicit null in the JSON
        /// overwrites the default with null.
        /// </summary>
        public string ViewMode { get; set; } = "daily";
    }
}
