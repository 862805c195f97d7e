/*
 * Exposes HTTP endpoints for franchise portal access codes. They cover searching, reading,
 * creating, locking and unlocking sections, setting price scope, extending, revoking, and reading
 * history, events and chat, plus province, tier and ward lists for price options. Every action
 * except the navigation-permission probe requires a role from ViewRoles. Each builds a
 * FranchisePortalActor from the current user and passes it, with the request data, to the
 * access-code or price-option service. Service outcomes are turned into status codes by FromResult
 * or by inline null and IsNotFound checks, so the services decide outcomes and this controller
 * only maps them.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Network;

/// <summary>
/// The class-level Authorize demands an authenticated user for every action, and the per-action
/// role attributes narrow that further.
/// </summary>
[Route("api/FranchisePortalAccessCode")]
[ApiController]
[Authorize]
public class FranchisePortalAccessCodeController : ControllerBase
{
    private readonly IFranchisePortalAccessCodeService _service;
    private readonly IFranchisePortalPriceOptionService _priceOptions;
    private readonly IUserRoleResolver _roleResolver;

    public FranchisePortalAccessCodeController(
        IFranchisePortalAccessCodeService service,
        IFranchisePortalPriceOptionService priceOptions,
        IUserRoleResolver roleResolver)
    {
        _service = service;
        _priceOptions = priceOptions;
        _roleResolver = roleResolver;
    }

    /// <summary>
    /// Carries no role attribute, so any signed-in user can ask which features to show. The flags
    /// come from FranchisePortalNavPermissions.ResolveAccess over the roles looked up by user id,
    /// and the anonymous object serializes them under these camel-case names.
    /// </summary>
    [HttpGetAttribute("nav-permissions")]
    public async Task<IActionResult> GetNavPermissions()
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        var roles = await _roleResolver.GetRolesAsync(currentUser.UserId);
        var access = FranchisePortalNavPermissions.ResolveAccess(roles);
        return Ok(new
        {
            canView = access.CanView,
            canCreate = access.CanCreate,
            canManageAll = access.CanManageAll,
            canEdit = access.CanEdit,
            canSetPriceScope = access.CanSetPriceScope,
        });
    }

    [HttpPost("search")]
    [Authorize(Roles = ViewRoles)]
    public async Task<ActionResult<SmartTableResult<FranchisePortalAccessCodeItem>>> Search([FromBody] SmartTableParam param)
    {
        // Paging, sorting and filter parameters go to the service unchanged, together with the
        // actor.
        var result = await _service.SearchAsync(param, Actor());
        return Ok(result);
    }

    [HttpGet("{id:int}")]
    [Authorize(Roles = ViewRoles)]
    public async Task<ActionResult<FranchisePortalAccessCodeDetailItem>> GetById(int id)
    {
        var item = await _service.GetByIdAsync(id, Actor());
        // A null item from the service becomes a 404 carrying the shared not-found message.
        if (item == null)
            return NotFound(FranchisePortalResult.NotFound(NotFoundMessage));
        // Set only after the null check, so only a successful detail response tells clients and
        // proxies not to store it.
        Response.Headers.CacheControl = "no-store";
        return Ok(item);
    }

    [HttpPost("create")]
    [Authorize(Roles = ViewRoles)]
    public async Task<ActionResult<FranchisePortalAccessCodeCreateResult>> Create([FromBody] FranchisePortalAccessCodeCreateModel model)
    {
        var result = await _service.CreateAsync(model, Actor());
        // Set before the outcome checks, so the 404, 400 and 200 responses of a create all carry
        // no-store.
        Response.Headers.CacheControl = "no-store";
        // IsNotFound is tested before the success check, so a result with that flag yields 404
        // whatever its Result value.
        if (result.IsNotFound)
            return NotFound(result);
        if (result.Result != Result.Success)
            return BadRequest(result);
        return Ok(result);
    }

    [HttpPost("{id:int}/unlock")]
    [Authorize(Roles = ViewRoles)]
    public async Task<ActionResult<FranchisePortalResult>> Unlock(int id, [FromBody] FranchisePortalSectionIdsModel model)
    {
        // model?.SectionIds passes null to the service when no model was bound, instead of
        // throwing here.
        var result = await _service.UnlockAsync(id, model?.SectionIds, Actor());
        return FromResult(result);
    }

    [HttpPost("{id:int}/lock")]
    [Authorize(Roles = ViewRoles)]
    public async Task<ActionResult<FranchisePortalResult>> Lock(int id, [FromBody] FranchisePortalSectionIdsModel model)
    {
        var result = await _service.LockAsync(id, model?.SectionIds, Actor());
        return FromResult(result);
    }

    [HttpPost("{id:int}/price-scope")]
    [Authorize(Roles = ViewRoles)]
    public async Task<ActionResult<FranchisePortalResult>> SetPriceScope(int id, [FromBody] FranchisePortalPriceScopeModel model)
    {
        // The whole price-scope model goes to the service, which validates it and returns a result
        // mapped by FromResult.
        var result = await _service.SetPriceScopeAsync(id, model, Actor());
        return FromResult(result);
    }

    [HttpGet("price-options/provinces")]
    [Authorize(Roles = ViewRoles)]
    public async Task<ActionResult<List<FranchisePortalPriceProvinceOption>>> GetPriceProvinces()
    {
        var items = await _priceOptions.GetProvincesAsync(Actor());
        return Ok(items);
    }

    [HttpGet("price-options/tiers")]
    [Authorize(Roles = ViewRoles)]
    public async Task<ActionResult<List<FranchisePackageTierItem>>> GetPriceTiers()
    {
        var items = await _priceOptions.GetTiersAsync(Actor());
        return Ok(items);
    }

    [HttpGet("price-options/wards")]
    [Authorize(Roles = ViewRoles)]
    public async Task<ActionResult<List<FranchisePortalPriceWardOption>>> GetPriceWards([FromQuery] int provinceId, [FromQuery] string q)
    {
        // provinceId and q are taken from the query string without checks; any filtering by them
        // happens in the service.
        var items = await _priceOptions.GetWardsAsync(provinceId, q, Actor());
        return Ok(items);
    }

    [HttpPost("{id:int}/unlock-all")]
    [Authorize(Roles = ViewRoles)]
    public async Task<ActionResult<FranchisePortalResult>> UnlockAll(int id)
    {
        var result = await _service.UnlockAllAsync(id, Actor());
        return FromResult(result);
    }

    [HttpPost("{id:int}/extend")]
    [Authorize(Roles = ViewRoles)]
    public async Task<ActionResult<FranchisePortalResult>> Extend(int id)
    {
        var result = await _service.ExtendAsync(id, Actor());
        return FromResult(result);
    }

    [HttpPost("{id:int}/revoke")]
    [Authorize(Roles = ViewRoles)]
    public async Task<ActionResult<FranchisePortalResult>> Revoke(int id, [FromBody] FranchisePortalRevokeModel model)
    {
        var result = await _service.RevokeAsync(id, model?.Reason, Actor());
        return FromResult(result);
    }

    [HttpGet("{id:int}/history")]
    [Authorize(Roles = ViewRoles)]
    public async Task<ActionResult<List<FranchisePortalAccessHistoryItem>>> GetHistory(int id)
    {
        var items = await _service.GetHistoryAsync(id, Actor());
        if (items == null)
            return NotFound(FranchisePortalResult.NotFound(NotFoundMessage));
        return Ok(items);
    }

    [HttpGet("{id:int}/events")]
    [Authorize(Roles = ViewRoles)]
    public async Task<ActionResult<FranchisePortalEventsItem>> GetEvents(
        int id,
        [FromQuery] int pageIndex = 1,
        [FromQuery] int pageSize = 50)
    {
        // pageIndex defaults to 1 and pageSize to 50 when absent; neither is range-checked here,
        // so a request with pageSize=0 reaches the service unchanged.
        var item = await _service.GetEventsAsync(id, pageIndex, pageSize, Actor());
        if (item == null)
            return NotFound(FranchisePortalResult.NotFound(NotFoundMessage));
        return Ok(item);
    }

    [HttpGet("{id:int}/chat")]
    [Authorize(Roles = ViewRoles)]
    public async Task<ActionResult<FranchisePortalChatTranscriptItem>> GetChat(
        int id,
        [FromQuery] int pageIndex = 1,
        [FromQuery] int pageSize = 50)
    {
        var item = await _service.GetChatAsync(id, pageIndex, pageSize, Actor());
        if (item == null)
            return NotFound(FranchisePortalResult.NotFound(NotFoundMessage));
        return Ok(item);
    }

    /// <summary>
    /// Commas in Authorize(Roles) mean a caller holding either listed role is admitted.
    /// </summary>
    private const string ViewRoles = "FranchisePortal.Sale,FranchisePortal.Manage";
    /// <summary>
    /// Body message for the 404s this controller builds itself when a lookup returns null.
    /// </summary>
    private const string NotFoundMessage = "Không tìm thấy mã truy cập.";

    /// <summary>
    /// Builds a new actor from the current user's claims on each call; a missing user name becomes
    /// an empty string, so the actor is never given null for it.
    /// </summary>
    private FranchisePortalActor Actor()
    {
        var user = UserHelper.GetCurrentUser(User);
        return new FranchisePortalActor(user.UserId, user.UserName ?? string.Empty);
    }

    /// <summary>
    /// Maps a service result by checking IsNotFound first for 404, then any Result other than
    /// Success for 400, else 200; the result object is the response body in every case.
    /// </summary>
    private ActionResult<FranchisePortalResult> FromResult(FranchisePortalResult result)
    {
        if (result.IsNotFound)
            return NotFound(result);
        return result.Result != Result.Success ? BadRequest(result) : Ok(result);
    }
}
