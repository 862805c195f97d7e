/*
 * Serves HTTP endpoints that create, update, read and delete tax invoices linked to customer
 * reconciliation slips. Every action first resolves the caller from the request's claims through
 * UserHelper and returns 401 when there is none. Create, UpdateStatus and both reads then load the
 * linked slip through the reconciliation service, passing the caller's user id. A missing slip
 * yields 404 and a Rejected slip yields 400, so the invoice service is reached only after both
 * checks pass. Service results whose Result is Success map to 200, and any other result maps to
 * 400 with the same body.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.Services.Finance;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Finance;

/// <summary>
/// The class-level Authorize requires an authenticated caller, and each action's own Authorize adds
/// a role list. A caller with any one listed role passes, for example TaxInvoice.Create or Founder
/// for Create.
/// </summary>
[Route("api/[controller]")]
[ApiController]
[Authorize]
public class TaxInvoiceController(
    ITaxInvoiceService service,
    ICustomerReconciliationSlipService reconciliationService) : ControllerBase
{
    private readonly ITaxInvoiceService _service = service;
    private readonly ICustomerReconciliationSlipService _reconciliationService = reconciliationService;

    /// <summary>
    /// Tạo hóa đơn thuế mới cho phiếu đối soát
    /// </summary>
    [HttpPost("Create")]
    [Authorize(Roles = "TaxInvoice.Create,Founder")]
    public async Task<IActionResult> Create([FromBody] CreateTaxInvoiceModel model)
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        if (currentUser is null)
        {
            return Unauthorized();
        }

        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        // Kiểm tra quyền xem phiếu đối soát
        var slipInfo = await _reconciliationService.GetSlipByIdAsync(model.CustomerReconciliationSlipId, currentUser.UserId);
        // The null-conditional covers both a null result from the service and a result whose Slip
        // is null, and both are reported as the same 404.
        if (slipInfo?.Slip is null)
        {
            return NotFound("Không tìm thấy phiếu đối soát");
        }

        // Kiểm tra trạng thái phiếu đối soát
        if (slipInfo.Slip.Status == Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlipStatus.Rejected)
        {
            return BadRequest("Không thể tạo hóa đơn thuế cho phiếu đối soát đã bị từ chối");
        }

        // This line is reached only for a valid model whose slip exists and is not Rejected. The
        // whole model and the resolved user are handed to the service.
        var result = await _service.CreateTaxInvoiceAsync(model, currentUser);

        // Any Result other than Success, not only an explicit failure, falls through to 400. The
        // full result object is returned either way so the client can read its message.
        if (result.Result == Lada.Framework.DTO.Result.Success)
        {
            return Ok(result);
        }

        return BadRequest(result);
    }

    /// <summary>
    /// Cập nhật trạng thái hóa đơn thuế
    /// </summary>
    [HttpPost("UpdateStatus")]
    [Authorize(Roles = "TaxInvoice.Update,Founder")]
    public async Task<IActionResult> UpdateStatus([FromForm] UpdateTaxInvoiceStatusModel model)
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        if (currentUser is null)
        {
            return Unauthorized();
        }

        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        // Lấy hóa đơn để kiểm tra phiếu đối soát liên quan
        var taxInvoice = await _service.GetTaxInvoiceByIdAsync(model.TaxInvoiceId, currentUser);
        // An invoice whose CustomerReconciliationSlipId is 0 or negative gets the same 404 as a
        // missing invoice. For example, an invoice stored with slip id 0 can never have its status
        // updated through this action.
        if (taxInvoice is null || taxInvoice.CustomerReconciliationSlipId <= 0)
        {
            return NotFound("Không tìm thấy hóa đơn thuế");
        }

        // Kiểm tra quyền xem phiếu đối soát
        var slipInfo = await _reconciliationService.GetSlipByIdAsync(taxInvoice.CustomerReconciliationSlipId, currentUser.UserId);
        if (slipInfo?.Slip is null)
        {
            return NotFound("Không tìm thấy phiếu đối soát");
        }

        // Kiểm tra trạng thái phiếu đối soát
        if (slipInfo.Slip.Status == Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlipStatus.Rejected)
        {
            return BadRequest("Không thể cập nhật hóa đơn thuế cho phiếu đối soát đã bị từ chối");
        }

        // The status change runs only after the invoice exists, has a slip, and that slip is
        // visible and not Rejected.
        var result = await _service.UpdateTaxInvoiceStatusAsync(model, currentUser);

        if (result.Result == Lada.Framework.DTO.Result.Success)
        {
            return Ok(result);
        }

        return BadRequest(result);
    }

    /// <summary>
    /// Lấy thông tin hóa đơn thuế theo Id
    /// </summary>
    [HttpGet("{id}")]
    [Authorize(Roles = "TaxInvoice.View,Founder")]
    public async Task<IActionResult> GetById(int id)
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        if (currentUser is null)
        {
            return Unauthorized();
        }

        var taxInvoice = await _service.GetTaxInvoiceByIdAsync(id, currentUser);
        if (taxInvoice is null)
        {
            return NotFound("Không tìm thấy hóa đơn thuế");
        }

        // Kiểm tra quyền xem phiếu đối soát nếu có
        if (taxInvoice.CustomerReconciliationSlipId > 0)
        {
            // Unlike UpdateStatus, an invoice without a positive slip id skips these checks and is
            // returned directly.
            var slipInfo = await _reconciliationService.GetSlipByIdAsync(taxInvoice.CustomerReconciliationSlipId, currentUser.UserId);
            if (slipInfo?.Slip is null)
            {
                return NotFound("Không tìm thấy phiếu đối soát");
            }

            if (slipInfo.Slip.Status == Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlipStatus.Rejected)
            {
                return BadRequest("Không thể xem hóa đơn thuế cho phiếu đối soát đã bị từ chối");
            }
        }

        return Ok(taxInvoice);
    }

    /// <summary>
    /// Lấy hóa đơn thuế theo CustomerReconciliationSlipId
    /// </summary>
    [HttpGet("BySlip/{slipId}")]
    [Authorize(Roles = "TaxInvoice.View,Founder")]
    public async Task<IActionResult> GetBySlipId(int slipId)
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        if (currentUser is null)
        {
            return Unauthorized();
        }

        // Kiểm tra quyền xem phiếu đối soát
        var slipInfo = await _reconciliationService.GetSlipByIdAsync(slipId, currentUser.UserId);
        if (slipInfo?.Slip is null)
        {
            return NotFound("Không tìm thấy phiếu đối soát");
        }

        // Kiểm tra trạng thái phiếu đối soát
        if (slipInfo.Slip.Status == Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlipStatus.Rejected)
        {
            return BadRequest("Không thể xem hóa đơn thuế cho phiếu đối soát đã bị từ chối");
        }

        // The slip checks above run before the invoice lookup. Whatever the service returns,
        // including null when the slip has no invoice, is passed to Ok rather than turned into a
        // 404.
        var taxInvoice = await _service.GetTaxInvoiceBySlipIdAsync(slipId, currentUser);
        return Ok(taxInvoice);
    }

    /// <summary>
    /// Xóa hóa đơn thuế
    /// </summary>
    [HttpDelete("{id}")]
    [Authorize(Roles = "TaxInvoice.Delete,Founder")]
    public async Task<IActionResult> Delete(int id)
    {
        var user = UserHelper.GetCurrentUser(User);
        if (user is null)
        {
            return Unauthorized();
        }

        // Deletion goes straight to the service without the slip lookup the other actions perform.
        // On both outcomes only the service's Message is sent back, wrapped as an object with a
        // single message field.
        var result = await _service.DeleteTaxInvoiceAsync(id, user);

        if (result.Result == Lada.Framework.DTO.Result.Success)
        {
            return Ok(new { message = result.Message });
        }

        return BadRequest(new { message = result.Message });
    }
}
