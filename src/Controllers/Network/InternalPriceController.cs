/*
 * Serves the internal price table workflow under api/InternalPrice: searching and viewing
 * versions, exporting a version as a file, and creating and updating drafts. It also covers
 * generating prices, approving, cancelling and setting an end date, plus helper lookups for
 * balance checks, applicable prices, code suggestions and franchise agencies. Most actions build
 * an InternalPriceActor from the signed-in user through Actor() and hand it to
 * IInternalPriceService. The service's InternalPriceResult is then mapped to an HTTP status by
 * FromResult. Manage-role endpoints handle drafts, while Approve-role endpoints approve, cancel
 * and change the effective end.
 */
using System;
using System.Threading.Tasks;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Network;

/// <summary>
/// قیمت داخلی شبکه — نسخه‌های جدول قیمت
/// </summary>
[ApiController]
[Authorize]
[Route("api/InternalPrice")]
public class InternalPriceController : ControllerBase
{
    /// <summary>
    /// The injected service is the controller's only state and does all of the work.
    /// </summary>
    private readonly IInternalPriceService _service;

    public InternalPriceController(IInternalPriceService service)
    {
        _service = service;
    }

    /// <summary>پرچم‌های دسترسی برای نمایش منو در سایدبار.</summary>
    [HttpGet("nav-permissions")]
    public async Task<IActionResult> GetNavPermissions()
    {
        // Has no role attribute, so any authenticated user can call it. The access record nests
        // the role flags under Flags, while the own-agency data sits at the top level, and both
        // are flattened into one item.
        var be = await _service.GetAccessAsync(UserHelper.GetCurrentUser(User).UserId);
        return Ok(new InternalPriceNavPermissionItem
        {
            CanManage = be.Flags.CanManage,
            CanApprove = be.Flags.CanApprove,
            CanViewOwn = be.CanViewOwn,
            OwnAgencyId = be.OwnAgencyId,
            OwnAgencyName = be.OwnAgencyName,
            HasViewRole = be.Flags.HasViewRole,
            OwnAgencyIsFranchise = be.OwnAgencyIsFranchise
        });
    }

    /// <summary>
    /// A comma-separated Roles list admits a caller holding either role. The search result goes
    /// straight to Ok without FromResult, so forbidden or error states are not mapped here.
    /// </summary>
    [HttpPost("versions/search")]
    [Authorize(Roles = "InternalPrice.Manage,InternalPrice.Approve")]
    public async Task<ActionResult<SmartTableResult<InternalPriceVersionItem>>> Search([FromBody] SmartTableParam param)
    {
        var result = await _service.SearchVersionsAsync(param, Actor());
        return Ok(result);
    }

    /// <summary>
    /// The View role is admitted alongside Manage and Approve, so read-only users can fetch a
    /// single version.
    /// </summary>
    [HttpGet("versions/{id:int}")]
    [Authorize(Roles = "InternalPrice.View,InternalPrice.Manage,InternalPrice.Approve")]
    public async Task<IActionResult> Get(int id)
    {
        var result = await _service.GetVersionAsync(id, Actor());
        return FromResult(result);
    }

    /// <summary>خروجی فایلِ جدول قیمت‌های یک نسخه.</summary>
    [HttpGet("versions/{id:int}/export")]
    [Authorize(Roles = "InternalPrice.View,InternalPrice.Manage,InternalPrice.Approve")]
    public async Task<IActionResult> Export(int id)
    {
        // The checks run in order: forbidden gives 403, then not found gives 404. Anything that is
        // not Success, or that has null content, gives 400. Each of these bodies is a BaseResult
        // with just Result and Message, unlike FromResult, which returns the whole result.
        var result = await _service.ExportVersionAsync(id, Actor());
        if (result.IsForbidden) return StatusCode(403, new BaseResult { Result = result.Result, Message = result.Message });
        if (result.IsNotFound) return NotFound(new BaseResult { Result = result.Result, Message = result.Message });
        if (result.Result != Result.Success || result.Content is null)
            return BadRequest(new BaseResult { Result = result.Result, Message = result.Message });

        // no-store keeps browsers and proxies from caching the exported file, and nosniff makes
        // the browser honour the given content type.
        Response.Headers.CacheControl = "no-store";
        Response.Headers["X-Content-Type-Options"] = "nosniff";
        return File(result.Content, result.ContentType, result.FileName);
    }

    [HttpPost("versions")]
    [Authorize(Roles = "InternalPrice.Manage")]
    public async Task<IActionResult> Create([FromBody] InternalPriceVersionCreateModel model)
    {
        var result = await _service.CreateDraftAsync(model, Actor());
        return FromResult(result);
    }

    [HttpPut("versions/{id:int}")]
    [Authorize(Roles = "InternalPrice.Manage")]
    public async Task<IActionResult> Update(int id, [FromBody] InternalPriceVersionUpdateModel model)
    {
        var result = await _service.UpdateDraftAsync(id, model, Actor());
        return FromResult(result);
    }

    [HttpPost("versions/{id:int}/generate")]
    [Authorize(Roles = "InternalPrice.Manage")]
    public async Task<IActionResult> Generate(int id, [FromBody] InternalPriceGenerateModel model)
    {
        var result = await _service.GenerateAsync(id, model, Actor());
        return FromResult(result);
    }

    [HttpPost("versions/{id:int}/approve")]
    [Authorize(Roles = "InternalPrice.Approve")]
    public async Task<IActionResult> Approve(int id, [FromBody] InternalPriceApproveModel? model)
    {
        // The request body is optional: a missing body is replaced with a fresh
        // InternalPriceApproveModel, so an empty POST still reaches the service.
        var result = await _service.ApproveAsync(id, model ?? new InternalPriceApproveModel(), Actor());
        return FromResult(result);
    }

    [HttpPost("versions/{id:int}/cancel")]
    [Authorize(Roles = "InternalPrice.Approve")]
    public async Task<IActionResult> Cancel(int id, [FromBody] InternalPriceCancelModel model)
    {
        var result = await _service.CancelAsync(id, model, Actor());
        return FromResult(result);
    }

    [HttpPut("versions/{id:int}/effective-to")]
    [Authorize(Roles = "InternalPrice.Approve")]
    public async Task<IActionResult> SetEffectiveTo(int id, [FromBody] InternalPriceEffectiveToModel model)
    {
        var result = await _service.SetEffectiveToAsync(id, model, Actor());
        return FromResult(result);
    }

    /// <summary>
    /// All three query values are nullable and passed through as-is, so the service decides what a
    /// missing agency, date or draft means.
    /// </summary>
    [HttpGet("balance-check")]
    [Authorize(Roles = "InternalPrice.Manage,InternalPrice.Approve")]
    public async Task<IActionResult> BalanceCheck(
        [FromQuery] int? agencyId, [FromQuery] DateTime? date, [FromQuery] int? draftVersionId)
    {
        var result = await _service.BalanceCheckAsync(agencyId, date, draftVersionId, Actor());
        return FromResult(result);
    }

    [HttpGet("applicable")]
    [Authorize(Roles = "InternalPrice.View,InternalPrice.Manage,InternalPrice.Approve")]
    public async Task<IActionResult> Applicable([FromQuery] int? agencyId, [FromQuery] DateTime? date)
    {
        // Agency and date may be omitted; the service receives them as null along with the actor.
        var result = await _service.GetApplicableAsync(agencyId, date, Actor());
        return FromResult(result);
    }

    /// <summary>پیشنهاد کد نسخه سیستمی براساس نوع جدول و تاریخ.</summary>
    [HttpGet("suggest-code")]
    [Authorize(Roles = "InternalPrice.Manage")]
    public async Task<IActionResult> SuggestCode(
        [FromQuery] Lada.Framework.Data.Domains.Network.InternalPriceTableKind kind,
        [FromQuery] DateTime? date)
    {
        // The enum kind is bound from the query string, where ASP.NET Core model binding accepts
        // either the member name or its numeric value.
        var result = await _service.SuggestVersionCodeAsync(kind, date, Actor());
        return FromResult(result);
    }

    /// <summary>نمایندگی‌های فرانچایز — برای پر کردن فهرست انتخاب نمایندگی.</summary>
    [HttpGet("agencies")]
    [Authorize(Roles = "InternalPrice.Manage,InternalPrice.Approve")]
    public async Task<IActionResult> Agencies()
    {
        // Gated by Manage or Approve, yet the actor is still passed, so the service receives the
        // caller's identity.
        var result = await _service.GetFranchiseAgenciesAsync(Actor());
        return FromResult(result);
    }

    /// <summary>
    /// A null user name is replaced with an empty string, so the actor never carries null for the
    /// name.
    /// </summary>
    private InternalPriceActor Actor()
    {
        var user = UserHelper.GetCurrentUser(User);
        return new InternalPriceActor(user.UserId, user.UserName ?? string.Empty);
    }

    /// <summary>
    /// Forbidden is checked before not found, and both before Result. For example, a result with
    /// IsForbidden set and Result Success still yields 403. Otherwise Success gives 200, Exception
    /// gives 500, and any other Result value gives 400, always with the full result as the body.
    /// </summary>
    private IActionResult FromResult<T>(InternalPriceResult<T> result)
    {
        if (result.IsForbidden)
            return StatusCode(403, result);
        if (result.IsNotFound)
            return NotFound(result);
        return result.Result switch
        {
            Result.Success => Ok(result),
            Result.Exception => StatusCode(500, result),
            _ => BadRequest(result)
        };
    }
}
