/*
 * HTTP endpoints for agency debt settlement periods. They let a user search and read periods, list
 * agencies, generate a period, publish, confirm and lock it, mark it invoiced, and export it to
 * Excel. Each action builds an actor from the signed-in user and hands the work to the settlement
 * service, whose result carries forbidden and not-found flags besides the result code. FromResult
 * and the Export action turn these into 403, 404, 200, 500 or 400, always checking forbidden first
 * and not found second. Navigation flags come from the service's access check, not from role
 * claims.
 */
using System.Net;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using Lada.Framework.DTO.SmartTable;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;

namespace Soldevel.BackEnd.Controllers.Network;

/// <summary>Kỳ quyết toán công nợ Đại lý.</summary>
[Route("api/FranchiseSettlement")]
[ApiController]
[Authorize]
public class FranchiseSettlementController : ControllerBase
{
    private readonly IFranchiseSettlementService _service;

    public FranchiseSettlementController(IFranchiseSettlementService service)
    {
        _service = service;
    }

    /// <summary>Quyền hiển thị khối điều hướng.</summary>
    [HttpGet("nav-permissions")]
    public async Task<IActionResult> GetNavPermissions()
    {
        // The confirm flag comes from CanConfirmOwn, and the agency id and name describe the
        // user's own agency.
        var access = await _service.GetAccessAsync(UserHelper.GetCurrentUser(User).UserId);
        return Ok(new FranchiseSettlementNavPermissionItem
        {
            CanManage = access.Flags.CanManage,
            CanConfirm = access.CanConfirmOwn,
            CanViewOwn = access.CanViewOwn,
            OwnAgencyId = access.OwnAgencyId,
            OwnAgencyName = access.OwnAgencyName
        });
    }

    /// <summary>
    /// Any one of the three listed roles lets a user in, so agency users with the wallet view role
    /// can search as well as managers.
    /// </summary>
    [HttpPost("search")]
    [Authorize(Roles = "FranchiseSettlement.Manage,FranchiseSettlement.Confirm,FranchiseWallet.View")]
    public async Task<ActionResult<SmartTableResult<FranchiseSettlementItem>>> Search([FromBody] SmartTableParam? param)
    {
        // A null body is passed through unchanged, so the service has to handle a missing paging
        // or filter parameter.
        var result = await _service.SearchAsync(param, Actor());
        return Ok(result);
    }

    [HttpGet("{id:int}")]
    [Authorize(Roles = "FranchiseSettlement.Manage,FranchiseSettlement.Confirm,FranchiseWallet.View")]
    public async Task<IActionResult> Get(int id)
    {
        var result = await _service.GetAsync(id, Actor());
        return FromResult(result);
    }

    /// <summary>Đại lý có công nợ trong hệ thống.</summary>
    [HttpGet("agencies")]
    [Authorize(Roles = "FranchiseSettlement.Manage")]
    public async Task<IActionResult> Agencies()
    {
        var result = await _service.ListAgenciesAsync(Actor());
        return FromResult(result);
    }

    [HttpPost("generate")]
    [Authorize(Roles = "FranchiseSettlement.Manage")]
    public async Task<IActionResult> Generate([FromBody] FranchiseSettlementGenerateModel? model)
    {
        var result = await _service.GenerateAsync(model, Actor());
        return FromResult(result);
    }

    [HttpPost("{id:int}/publish")]
    [Authorize(Roles = "FranchiseSettlement.Manage")]
    public async Task<IActionResult> Publish(int id, [FromBody] FranchiseSettlementNoteModel? model)
    {
        // A missing body becomes an empty note model, so publish never gets null. Lock does the
        // same, while Generate and MarkInvoiced pass null through.
        var result = await _service.PublishAsync(id, model ?? new FranchiseSettlementNoteModel(), Actor());
        return FromResult(result);
    }

    [HttpPost("{id:int}/confirm")]
    [Authorize(Roles = "FranchiseSettlement.Confirm")]
    public async Task<IActionResult> Confirm(int id)
    {
        var result = await _service.ConfirmAsync(id, Actor());
        return FromResult(result);
    }

    [HttpPost("{id:int}/lock")]
    [Authorize(Roles = "FranchiseSettlement.Manage")]
    public async Task<IActionResult> Lock(int id, [FromBody] FranchiseSettlementNoteModel? model)
    {
        var result = await _service.LockAsync(id, model ?? new FranchiseSettlementNoteModel(), Actor());
        return FromResult(result);
    }

    /// <summary>Đánh dấu kỳ đã lên phiếu.</summary>
    [HttpPost("{id:int}/mark-invoiced")]
    [Authorize(Roles = "FranchiseSettlement.Manage")]
    public async Task<IActionResult> MarkInvoiced(int id, [FromBody] FranchiseSettlementInvoiceModel? model)
    {
        var result = await _service.MarkInvoicedAsync(id, model, Actor());
        return FromResult(result);
    }

    /// <summary>Xuất file Excel của kỳ theo loại.</summary>
    [HttpGet("{id:int}/export/{type:int}")]
    [Authorize(Roles = "FranchiseSettlement.Manage,FranchiseSettlement.Confirm,FranchiseWallet.View")]
    public async Task<IActionResult> Export(int id, int type)
    {
        // The type number from the route is passed on as is; which file each value produces is
        // decided by the service.
        var result = await _service.ExportAsync(id, type, Actor());
        // Forbidden is checked before not found, then the result code, so a result flagged both
        // way gives 403. Only Result and Message go into the error body.
        if (result.IsForbidden)
        {
            return StatusCode(403, new Lada.Framework.DTO.BaseResult
            {
                Result = result.Result,
                Message = result.Message
            });
        }

        if (result.IsNotFound)
        {
            return NotFound(new Lada.Framework.DTO.BaseResult
            {
                Result = result.Result,
                Message = result.Message
            });
        }

        if (result.Result != Lada.Framework.DTO.Result.Success || result.Content == null)
        {
            return BadRequest(new Lada.Framework.DTO.BaseResult
            {
                Result = result.Result,
                Message = result.Message
            });
        }

        // These headers match the file download in the price controller: the export is not cached,
        // and the browser keeps the declared content type.
        Response.Headers.CacheControl = "no-store";
        Response.Headers["X-Content-Type-Options"] = "nosniff";
        return File(result.Content, result.ContentType, result.FileName);
    }

    private InternalPriceActor Actor()
    {
        var user = UserHelper.GetCurrentUser(User);
        // A null user name becomes an empty string, so the actor always has a non-null name.
        return new InternalPriceActor(user.UserId, user.UserName ?? string.Empty);
    }

    /// <summary>
    /// Forbidden gives 403 and not found gives 404, then Success gives 200 and Error gives 500,
    /// with anything else giving 400. Every case returns the whole result object as the body.
    /// </summary>
    private IActionResult FromResult<T>(InternalPriceResult<T> result)
    {
        if (result.IsForbidden)
        {
            return StatusCode(403, result);
        }

        if (result.IsNotFound)
        {
            return NotFound(result);
        }

        return result.Result switch
        {
            Lada.Framework.DTO.Result.Success => Ok(result),
            Lada.Framework.DTO.Result.Error => StatusCode((int)HttpStatusCode.InternalServerError, result),
            _ => BadRequest(result)
        };
    }
}
