/*
 * Payroll endpoints under api/Payroll, mostly thin pass-throughs to IPayrollService that return
 * its result as 200 OK. For actions that act on behalf of the caller, the identity is read from
 * the request's claims with UserHelper.GetCurrentUser, then passed to the service or reduced to
 * its UserId. The "My…" endpoints never take a user id from the request, so they cover only the
 * caller's own data. ExportExcel alone builds output here: it turns search results into an EPPlus
 * worksheet, stores it through IExcelFileService and returns the file URL inside a BaseResult.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Soldevel.BackEnd.Infrastructures.Services.Hr;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;


namespace Soldevel.BackEnd.Controllers.Hr;

/// <summary>
/// [controller] resolves to "Payroll". The class-level Authorize makes every action require an
/// authenticated user, and action-level Roles adds a role check on top.
/// </summary>
[Route("api/[controller]")]
[ApiController]
[Authorize]
public class PayrollController : ControllerBase
{
    private readonly IPayrollService _service;
    /// <summary>
    /// Only ExportExcel uses this, to persist the built workbook and get back its URL.
    /// </summary>
    private readonly Lada.Framework.Infrastructures.Services.IExcelFileService _excelFileService;

    public PayrollController(IPayrollService service, Lada.Framework.Infrastructures.Services.IExcelFileService excelFileService)
    {
        _service = service;
        _excelFileService = excelFileService;
    }

    /// <summary>
    /// Tìm kiếm bảng lương
    /// </summary>
    [HttpPost("Search")]
    [Authorize(Roles = "Payroll.Search")]
    public async Task<IActionResult> Search([FromBody] SmartTableParam param)
    {
        var result = await _service.SearchAsync(param);
        return Ok(result);
    }

    /// <summary>
    /// CreateOrUpdate and Create call CreatePayrollAsync with the same arguments, so the two routes
    /// behave identically; an edit to one does not carry over to the other.
    /// </summary>
    [HttpPost("CreateOrUpdate")]
    [Authorize(Roles = "Payroll.Create")]
    public async Task<IActionResult> CreateOrUpdate([FromBody] Soldevel.BackEnd.Infrastructures.DTO.Models.Hr.CreatePayrollModel model)
    {
        var currentUser = Lada.Framework.Infrastructures.Helpers.UserHelper.GetCurrentUser(User);
        var result = await _service.CreatePayrollAsync(model, currentUser);
        return Ok(result);
    }

    /// <summary>
    /// Lấy chi tiết phiếu lương (Query params)
    /// </summary>
    [HttpGet("GetById")]
    [Authorize(Roles = "Payroll.Search")]
    public async Task<IActionResult> GetByIdQuery([FromQuery] Guid id)
    {
        // This query-string route and the {id} route below share the same lookup; a null result
        // becomes 404 with a message instead of an empty 200.
        var result = await _service.GetByIdAsync(id);
        if (result == null) return NotFound("Không tìm thấy phiếu lương");
        return Ok(result);
    }

    [HttpPost("Create")]
    [Authorize(Roles = "Payroll.Create")]
    public async Task<IActionResult> CreatePayroll([FromBody] Soldevel.BackEnd.Infrastructures.DTO.Models.Hr.CreatePayrollModel model)
    {
        var currentUser = Lada.Framework.Infrastructures.Helpers.UserHelper.GetCurrentUser(User);
        var result = await _service.CreatePayrollAsync(model, currentUser);
        return Ok(result);
    }

    /// <summary>
    /// Lấy bảng lương theo kỳ
    /// </summary>
    [HttpGet("ByPeriod")]
    [Authorize(Roles = "Payroll.Search")]
    public async Task<IActionResult> GetByPeriod(int month, int year)
    {
        // Month and year are bound from the query string and passed on unchecked, so any range
        // validation is left to the service.
        var result = await _service.GetByPeriodAsync(month, year);
        return Ok(result);
    }

    /// <summary>
    /// Lấy chi tiết phiếu lương
    /// </summary>
    [HttpGet("{id}")]
    [Authorize(Roles = "Payroll.Search")]
    public async Task<IActionResult> GetById(Guid id)
    {
        var result = await _service.GetByIdAsync(id);
        if (result == null) return NotFound("Không tìm thấy phiếu lương");
        return Ok(result);
    }

    /// <summary>
    /// Lấy lịch sử lương của nhân viên
    /// </summary>
    [HttpGet("ByUser/{userId}")]
    [Authorize(Roles = "Payroll.Search")]
    public async Task<IActionResult> GetByUserId(int userId)
    {
        // The userId comes from the route, so any holder of Payroll.Search can read any employee's
        // history.
        var result = await _service.GetByUserIdAsync(userId);
        return Ok(result);
    }

    /// <summary>
    /// Xem phiếu lương của tôi (user hiện tại)
    /// </summary>
    [HttpGet("MyPayroll")]
    [Authorize]
    public async Task<IActionResult> MyPayroll([FromQuery] int month, [FromQuery] int year)
    {
        var currentUser = Lada.Framework.Infrastructures.Helpers.UserHelper.GetCurrentUser(User);
        // Ok(null) would produce 204 No Content in ASP.NET Core, so a missing payslip is turned
        // into an empty JSON object to keep a 200 with a body.
        var result = await _service.GetMyPayrollAsync(currentUser.UserId, month, year);
        return Ok(result ?? new object());
    }

    [HttpGet("MyLatestStatus")]
    [Authorize]
    public async Task<IActionResult> MyLatestStatus([FromServices] IMyPayslipStatusService statusService)
    {
        var currentUser = Lada.Framework.Infrastructures.Helpers.UserHelper.GetCurrentUser(User);
        var result = await statusService.GetLatestAsync(currentUser.UserId);
        return Ok(result);
    }

    /// <summary>
    /// Phiếu lương đang chờ xác nhận
    /// </summary>
    [HttpGet("MyPendingPayroll")]
    [Authorize]
    public async Task<IActionResult> MyPendingPayroll()
    {
        var currentUser = Lada.Framework.Infrastructures.Helpers.UserHelper.GetCurrentUser(User);
        var result = await _service.GetMyPendingPayrollAsync(currentUser.UserId);
        // Same empty-object fallback as MyPayroll when nothing is pending.
        return Ok(result ?? new object());
    }

    /// <summary>
    /// Admin: Gửi phiếu lương cho nhân viên xác nhận
    /// </summary>
    [HttpPost("SendForConfirmation/{id}")]
    [Authorize(Roles = "Payroll.Update")]
    public async Task<IActionResult> SendForConfirmation(Guid id)
    {
        var currentUser = Lada.Framework.Infrastructures.Helpers.UserHelper.GetCurrentUser(User);
        // The service result is returned as 200 whatever its Result value, so callers must inspect
        // it for failure.
        var result = await _service.SendForConfirmationAsync(id, currentUser);
        return Ok(result);
    }

    /// <summary>
    /// Nhân viên xác nhận phiếu lương
    /// </summary>
    [HttpPost("Confirm")]
    [Authorize]
    public async Task<IActionResult> ConfirmPayroll([FromBody] Soldevel.BackEnd.Infrastructures.DTO.Models.Hr.PayrollConfirmModel model)
    {
        var currentUser = Lada.Framework.Infrastructures.Helpers.UserHelper.GetCurrentUser(User);
        // Only authentication is required; the confirming user is taken from claims, not from the
        // posted model.
        var result = await _service.ConfirmPayrollAsync(model, currentUser);
        return Ok(result);
    }


    /// <summary>
    /// (Debug) Tính thử bảng lương dự tính dựa trên cấu hình hiện tại (Không lưu)
    /// </summary>
    [HttpPost("CalculateExpected")]
    [Authorize(Roles = "Payroll.Create")]
    public async Task<IActionResult> CalculateExpected([FromBody] Soldevel.BackEnd.Infrastructures.DTO.Models.Hr.CreatePayrollModel model, [FromQuery] int userId)
    {
        var currentUser = Lada.Framework.Infrastructures.Helpers.UserHelper.GetCurrentUser(User);
        // The calculation targets the userId from the query string, not the caller, while the
        // caller is still passed along.
        var result = await _service.CalculateExpectedAsync(model, userId, currentUser);
        return Ok(result);
    }

    /// <summary>
    /// Xóa phiếu lương
    /// </summary>
    [HttpDelete("Delete")]
    [Authorize(Roles = "Payroll.Delete")]
    public async Task<IActionResult> Delete([FromQuery] Guid id)
    {
        var result = await _service.DeleteAsync(id);
        // Unlike the other mutating actions, a non-Success result here becomes 400 with the result
        // as body.
        if (result.Result != Result.Success) return BadRequest(result);
        return Ok(result);
    }

    /// <summary>
    /// Lấy danh sách chế độ lương
    /// </summary>
    [HttpGet("SalaryModes")]
    [Authorize(Roles = "Payroll.Search")]
    public IActionResult GetSalaryModes()
    {
        // Enum.GetValues lists every defined SalaryMode member in value order; each becomes an
        // object with Id set to the member's integer value and Name set to its description from
        // EnumHelper.
        var modes = Enum.GetValues<Lada.Framework.Data.Enums.SalaryMode>()
            .Select(m => new { Id = (int)m, Name = Lada.Framework.Infrastructures.Helpers.EnumHelper.GetDescription(m) });
        return Ok(modes);
    }

    /// <summary>
    /// Xuất bảng lương ra Excel
    /// </summary>
    [HttpPost("ExportExcel")]
    [Authorize(Roles = "Payroll.Search")]
    public async Task<IActionResult> ExportExcel([FromBody] SmartTableParam param)
    {
        // Every path through the export returns 200 with this object, and callers tell outcomes
        // apart by Result and Message.
        var result = new BaseResult();
        try
        {
            // Lay toan bo data khong phan trang
            param.Pagination = new Pagination { PageSize = 5000 };
            // Replacing Pagination discards any page number or size the client sent; the export
            // covers only what the service returns for a page size of 5000.
            var data = await _service.SearchAsync(param);
            var items = data.Items?.ToList();

            // With no rows, the action returns Fail2 with a message and creates no file.
            if (items == null || !items.Any())
            {
                result.Result = Result.Fail2;
                result.Message = "Không có dữ liệu để xuất.";
                return Ok(result);
            }

            // Tao Excel
            var package = new OfficeOpenXml.ExcelPackage();
            var sheet = package.Workbook.Worksheets.Add("Bảng lương");

            // Header
            var headers = new[] { "STT", "Nhân viên", "Tên đăng nhập", "Kỳ lương", "Chế độ", "Lương cơ bản", "HH cá nhân", "HH team", "Vượt công", "Nhiên liệu", "Phụ cấp", "Tổng thu nhập", "BHXH", "Thực nhận", "Trạng thái" };
            // EPPlus cells are 1-based, so header index 0 lands in column 1 and the 15 headers
            // fill columns 1 to 15.
            for (int col = 0; col < headers.Length; col++)
            {
                sheet.Cells[1, col + 1].Value = headers[col];
            }

            // Data
            int row = 2;
            foreach (var item in items)
            {
                // Data starts on row 2, so row minus 1 numbers items from 1: the third item, on
                // row 4, gets 3.
                sheet.Cells[row, 1].Value = row - 1;
                sheet.Cells[row, 2].Value = item.UserFullName;
                sheet.Cells[row, 3].Value = item.UserName;
                // The period is rendered as text; Month 3 and Year 2024 give "T3/2024".
                sheet.Cells[row, 4].Value = $"T{item.Month}/{item.Year}";
                sheet.Cells[row, 5].Value = item.SalaryModeStr;
                sheet.Cells[row, 6].Value = item.BaseSalaryAmount;
                sheet.Cells[row, 7].Value = item.SalesCommissionIncome;
                sheet.Cells[row, 8].Value = item.TeamCommissionIncome;
                sheet.Cells[row, 9].Value = item.OvertimeIncome;
                sheet.Cells[row, 10].Value = item.FuelIncome;
                // The three allowances are summed into one column; for example 500,000 + 200,000 +
                // 300,000 gives 1,000,000.
                sheet.Cells[row, 11].Value = item.LunchAllowance + item.PhoneAllowance + item.TransportAllowance;
                sheet.Cells[row, 12].Value = item.GrossIncome;
                sheet.Cells[row, 13].Value = item.SocialInsuranceDeduction;
                sheet.Cells[row, 14].Value = item.NetIncome;
                sheet.Cells[row, 15].Value = item.StatusStr;
                row++;
            }

            // Format number columns
            for (int col = 6; col <= 14; col++)
            {
                // Columns 6 to 14 are the amount columns, from base salary through net income. The
                // format adds thousands separators and no decimals, so fractional amounts display
                // rounded, while column 15 (status) and the text columns stay unformatted.
                sheet.Column(col).Style.Numberformat.Format = "#,##0";
            }

            // Style header
            var headerRange = sheet.Cells[1, 1, 1, headers.Length];
            // The header range covers row 1, columns 1 to 15, and gets a solid fill with bold,
            // white, centered text.
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
            headerRange.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(237, 27, 47));
            headerRange.Style.Font.Color.SetColor(System.Drawing.Color.White);
            headerRange.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
            headerRange.Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;

            // Borders
            if (items.Count > 0)
            {
                // The bordered range spans the header plus one row per item; 3 items give rows 1
                // to 4.
                var dataRange = sheet.Cells[1, 1, items.Count + 1, headers.Length];
                dataRange.Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                dataRange.Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                dataRange.Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                dataRange.Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            }

            // Auto fit
            sheet.Cells.AutoFitColumns();

            // Luu file va tra ve URL
            var fileResult = await _excelFileService.SaveExcelFileAsync(package, "BangLuong", "payroll");
            // On success, the stored file's URL is returned in Message; otherwise the storage
            // service's own Result and Message are passed through.
            if (fileResult.Result == Result.Success)
            {
                result.Result = Result.Success;
                result.Message = fileResult.FileUrl;
            }
            else
            {
                result.Result = fileResult.Result;
                result.Message = fileResult.Message;
            }
        }
        catch (Exception ex)
        {
            // Any exception during the query, building or saving becomes Fail with the exception
            // text appended, still returned as 200.
            result.Result = Result.Fail;
            result.Message = "Lỗi khi xuất Excel: " + ex.Message;
        }
        return Ok(result);
    }

    /// <summary>
    /// Lấy doanh số team của user hiện tại (truong nhom)
    /// </summary>
    [HttpGet("MyTeamRevenue")]
    [Authorize]
    public async Task<IActionResult> MyTeamRevenue([FromQuery] int month, [FromQuery] int year)
    {
        var currentUser = Lada.Framework.Infrastructures.Helpers.UserHelper.GetCurrentUser(User);
        // Team revenue is looked up for the caller's own id, so a user sees only their own team's
        // figures.
        var result = await _service.GetTeamRevenueDetailsAsync(currentUser.UserId, month, year);
        return Ok(result);
    }

    /// <summary>
    /// Lấy chi tiết doanh số team cho phiếu lương (admin)
    /// </summary>
    [HttpGet("GetTeamRevenueDetails")]
    [Authorize(Roles = "Payroll.Create")]
    public async Task<IActionResult> GetTeamRevenueDetails([FromQuery] int userId, [FromQuery] int month, [FromQuery] int year)
    {
        // This admin counterpart of MyTeamRevenue accepts any userId and needs Payroll.Create
        // rather than plain authentication.
        var result = await _service.GetTeamRevenueDetailsAsync(userId, month, year);
        return Ok(result);
    }
}
