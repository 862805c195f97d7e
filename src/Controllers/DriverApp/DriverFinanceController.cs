/*
 * Groups the driver app's money endpoints. The driver finance service handles the financial
 * summary and the finance order search. The transfer slip service creates, fetches and cancels
 * transfer slips. The bank account service supplies the account a driver deposits into. Every
 * endpoint except the deposit lookup reads the caller from the request principal, returns 400 when
 * no valid user is found, and passes the user id or the whole user object to the service.
 * GetFinancialInfo calls two services: it fills the summary's pending-slip fields with the same
 * lookup that MyPendingSlip exposes on its own.
 */
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Soldevel.BackEnd.Infrastructures.Services.DriverApp;
using Soldevel.BackEnd.Infrastructures.Services.Finances;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.DriverApp;

[Route("api/[controller]")]
[ApiController]
[Authorize]

public class DriverFinanceController : ControllerBase
{
    private readonly IDriverFinService _driverFinService;
    private readonly IDriverTransferSlipService _driverTransferSlipService;
    /// <summary>
    /// Used only by GetDepositBankAccount.
    /// </summary>
    private readonly IBankAccountService _bankAccountService;

    public DriverFinanceController(IDriverFinService driverFinService, 
        IDriverTransferSlipService driverTransferSlipService,
        IBankAccountService bankAccountService)
    {
        _driverFinService = driverFinService;
        _driverTransferSlipService = driverTransferSlipService;
        _bankAccountService = bankAccountService;
    }

    // GET: api/DriverFinance/GetFinancialInfo
    [HttpGetAttribute("GetFinancialInfo")]
    [Authorize(Roles = "DriverApp.GetFinancialInfo")]
    public async Task<IActionResult> GetFinancialInfo()
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        if (currentUser == null)
        {
            return BadRequest("Không có người dùng");
        }

        if (currentUser.UserId <= 0)
        {
            return BadRequest("Không xác định được người dùng");
        }

        try
        {
            // The summary is fetched first and then changed. If this call throws, the slip lookup
            // never runs and the catch returns a 500.
            var result = await _driverFinService.GetDriverFinancialInfo(currentUser.UserId);
            
            // Thêm thông tin phiếu chuyển khoản đang chờ duyệt
            var pendingSlip = await _driverTransferSlipService.GetMyPendingSlip(currentUser.UserId);
            // HasPendingSlip is set from the lookup just above. A null slip gives false and leaves
            // PendingSlip null; any slip gives true and is embedded, so the app gets both in one
            // response.
            result.HasPendingSlip = pendingSlip != null;
            result.PendingSlip = pendingSlip;
            
            return Ok(result);
        }
        catch (Exception)
        {
            return StatusCode(500, "Đã xảy ra lỗi khi lấy thông tin tài chính");
        }
    }

    // POST: api/DriverFinance/SearchFinancialOrders
    [HttpPostAttribute("SearchFinancialOrders")]
    [Authorize(Roles = "DriverApp.SearchFinancialOrders")]
    public async Task<IActionResult> SearchFinancialOrders([FromBody] SmartTableParam param)
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        if (currentUser == null)
        {
            return BadRequest("Không có người dùng");
        }

        if (currentUser.UserId <= 0)
        {
            return BadRequest("Không xác định được người dùng");
        }

        try
        {
            // The caller's id goes to Search next to the body's table parameters; the service
            // decides which orders are returned for it.
            var result = await _driverFinService.Search(param, currentUser.UserId);
            return Ok(result);
        }
        catch (Exception)
        {
            return StatusCode(500, "Đã xảy ra lỗi khi tìm kiếm đơn hàng tài chính");
        }
    }

    /// <summary>
    /// Tài xế tạo phiếu chuyển khoản (có upload ảnh)
    /// </summary>
    [HttpPostAttribute("CreateTransferSlip")]
    [Authorize(Roles = "DriverApp.CreateTransferSlip")]
    public async Task<IActionResult> CreateTransferSlip([FromForm] CreateDriverTransferSlipModel model)
    {
        // The model binds from form data, which lets the request carry the slip image as a
        // multipart upload.
        var currentUser = UserHelper.GetCurrentUser(User);
        if (currentUser == null || currentUser.UserId <= 0)
        {
            return BadRequest("Không xác định được người dùng");
        }

        // Create gets the whole current user object, not just the id. There is no try/catch here,
        // so exceptions from the service go to the framework's error handling.
        var result = await _driverTransferSlipService.Create(model, currentUser);
        return Ok(result);
    }

    /// <summary>
    /// Lấy phiếu chuyển khoản đang chờ duyệt của tài xế
    /// </summary>
    [HttpGetAttribute("MyPendingSlip")]
    [Authorize(Roles = "DriverApp.GetFinancialInfo")]
    public async Task<IActionResult> MyPendingSlip()
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        if (currentUser == null || currentUser.UserId <= 0)
        {
            return BadRequest("Không xác định được người dùng");
        }

        // A null result, meaning no pending slip, is still returned with a 200.
        var result = await _driverTransferSlipService.GetMyPendingSlip(currentUser.UserId);
        return Ok(result);
    }
    
    /// <summary>
    /// Hủy phiếu chuyển khoản (chỉ hủy được phiếu đang chờ duyệt của mình)
    /// </summary>
    [HttpPostAttribute("CancelSlip/{id}")]
    [Authorize(Roles = "DriverApp.CreateTransferSlip")]
    public async Task<IActionResult> CancelSlip(int id)
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        if (currentUser == null || currentUser.UserId <= 0)
        {
            return BadRequest("Không xác định được người dùng");
        }

        // The limit in the summary (only the caller's own pending slip) is left to Cancel, which
        // gets the whole user. This action only checks that a user was found.
        var result = await _driverTransferSlipService.Cancel(id, currentUser);
        return Ok(result);
    }

    // GET: api/DriverFinance/GetDepositBankAccount
    /// <summary>
    /// Lấy thông tin tài khoản ngân hàng để nạp tiền (dành cho app tài xế)
    /// </summary>
    [HttpGetAttribute("GetDepositBankAccount")]
    [Authorize(Roles = "DriverApp.GetFinancialInfo")]
    public async Task<IActionResult> GetDepositBankAccount([FromQuery] decimal? amount = null, [FromQuery] string? addInfo = null)
    {
        // This endpoint does not read the current user. amount and addInfo are optional query
        // values passed through unchanged, and both are null when left out.
        var result = await _bankAccountService.GetDepositBankAccountForDriver(amount, addInfo);
        // A null result still returns a 200, wrapped in AppAllocResult<string> with a message. The
        // client must read the body, not the status code, to see that no receiving account is set
        // up.
        if (result == null)
        {
            return Ok(new AppAllocResult<string>("Không có tài khoản nhận tiền nào được cấu hình"));
        }
        return Ok(result);
    }
}
