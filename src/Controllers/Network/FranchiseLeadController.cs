/*
 * Exposes franchise leads over HTTP: search, backlog, status timeline, filter options, single-lead
 * detail and history, create, update, status change, assignment, assignee listing and export. Role
 * attributes split access in two: either lead role reaches the reading and editing endpoints,
 * while assign, assign-many, assignees and export need Manage. Most actions pass the request and
 * an actor from Actor() to the lead service and turn its result into 200, 400 or 404. The
 * single-lead write actions share FromResult for that mapping. Filter options are built without
 * the service, and the assignee list is fetched without an actor.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Network;

[Route("api/FranchiseLead")]
[ApiController]
[Authorize]
public class FranchiseLeadController : ControllerBase
{
    /// <summary>
    /// Any one of these roles satisfies an endpoint marked with it, on top of the class-level rule
    /// that the caller is authenticated.
    /// </summary>
    private const string ViewRoles = "FranchiseLead.Search,FranchiseLead.Manage";
    private readonly IFranchiseLeadService _service;
    private readonly IUserRoleResolver _roleResolver;

    public FranchiseLeadController(IFranchiseLeadService service, IUserRoleResolver roleResolver)
    {
        _service = service;
        _roleResolver = roleResolver;
    }

    /// <summary>
    /// Open to every authenticated user; the six flags are resolved from the roles the resolver
    /// returns for the caller and sent back with camelCase property names.
    /// </summary>
    [HttpGet("nav-permissions")]
    public async Task<IActionResult> GetNavPermissions()
    {
        int userId = UserHelper.GetCurrentUser(User).UserId;
        List<string> roles = await _roleResolver.GetRolesAsync(userId);
        FranchiseLeadNavFlags flags = FranchiseLeadNavPermissions.Resolve(roles);
        return Ok(new
        {
            canView = flags.CanView,
            canManage = flags.CanManage,
            canExport = flags.CanExport,
            canAssign = flags.CanAssign,
            canCreate = flags.CanCreate,
            canEdit = flags.CanEdit,
        });
    }

    [HttpPost("search")]
    [Authorize(Roles = ViewRoles)]
    public async Task<ActionResult<SmartTableResult<FranchiseLeadItem>>> Search(
        [FromBody] SmartTableParam param)
    {
        SmartTableResult<FranchiseLeadItem> result = await _service.SearchAsync(param, Actor());
        return Ok(result);
    }

    [HttpPost("backlog")]
    [Authorize(Roles = ViewRoles)]
    public async Task<ActionResult<FranchiseLeadBacklogItem>> GetBacklog([FromBody] SmartTableParam param)
    {
        FranchiseLeadBacklogItem backlog = await _service.GetBacklogAsync(param, Actor());
        return Ok(backlog);
    }

    [HttpPost("status-timeline")]
    [Authorize(Roles = ViewRoles)]
    public async Task<ActionResult<List<FranchiseLeadTimelineItem>>> GetStatusTimeline(
        [FromBody] FranchiseLeadTimelineModel model)
    {
        List<FranchiseLeadTimelineItem> result = await _service.GetStatusTimelineAsync(model, Actor());
        return Ok(result);
    }

    [HttpGet("filter-options")]
    [Authorize(Roles = ViewRoles)]
    public ActionResult<FranchiseLeadFilterOptionsItem> GetFilterOptions()
    {
        // Built synchronously by a static call that receives neither the request nor the actor.
        FranchiseLeadFilterOptionsItem options = FranchiseLeadFilterOptions.Build();
        return Ok(options);
    }

    /// <summary>
    /// The int constraint lets only numeric segments reach this action; a non-numeric id finds no
    /// matching route instead of failing model binding.
    /// </summary>
    [HttpGet("{id:int}")]
    [Authorize(Roles = ViewRoles)]
    public async Task<ActionResult<FranchiseLeadDetailItem>> GetById(int id)
    {
        FranchiseLeadDetailItem? item = await _service.GetByIdAsync(id, Actor());
        // A null item from the service is answered with 404 and a NotFound result body.
        return item == null
            ? NotFound(FranchiseLeadResult.NotFound())
            : Ok(item);
    }

    [HttpGet("{id:int}/history")]
    [Authorize(Roles = ViewRoles)]
    public async Task<ActionResult<List<FranchiseLeadHistoryItem>>> GetHistory(int id)
    {
        List<FranchiseLeadHistoryItem>? items = await _service.GetHistoryAsync(id, Actor());
        // Only null means missing; an empty list is still returned as 200.
        return items == null
            ? NotFound(FranchiseLeadResult.NotFound())
            : Ok(items);
    }

    /// <summary>
    /// Creating needs only one of the view roles, as do update and update-status.
    /// </summary>
    [HttpPost("create")]
    [Authorize(Roles = ViewRoles)]
    public async Task<ActionResult<FranchiseLeadResult>> Create(
        [FromBody] FranchiseLeadCreateModel model)
    {
        FranchiseLeadResult result = await _service.CreateAsync(model, Actor());
        return FromResult(result);
    }

    [HttpPost("update")]
    [Authorize(Roles = ViewRoles)]
    public async Task<ActionResult<FranchiseLeadResult>> Update([FromBody] FranchiseLeadModel model)
    {
        FranchiseLeadResult result = await _service.UpdateAsync(model, Actor());
        return FromResult(result);
    }

    [HttpPost("update-status")]
    [Authorize(Roles = ViewRoles)]
    public async Task<ActionResult<FranchiseLeadResult>> UpdateStatus(
        [FromBody] FranchiseLeadStatusModel model)
    {
        FranchiseLeadResult result = await _service.UpdateStatusAsync(model, Actor());
        return FromResult(result);
    }


    [HttpPost("assign")]
    [Authorize(Roles = "FranchiseLead.Manage")]
    public async Task<ActionResult<FranchiseLeadResult>> Assign(
        [FromBody] FranchiseLeadAssignModel model)
    {
        FranchiseLeadResult result = await _service.AssignAsync(model, Actor());
        return FromResult(result);
    }

    [HttpPost("assign-many")]
    [Authorize(Roles = "FranchiseLead.Manage")]
    public async Task<ActionResult<FranchiseLeadAssignManyResult>> AssignMany(
        [FromBody] FranchiseLeadAssignManyModel model)
    {
        FranchiseLeadAssignManyResult result = await _service.AssignManyAsync(model, Actor());
        // Does not go through FromResult, so there is no 404 path: anything other than Success
        // becomes 400.
        return result.Result == Result.Success
            ? Ok(result)
            : BadRequest(result);
    }

    [HttpGet("assignees")]
    [Authorize(Roles = "FranchiseLead.Manage")]
    public async Task<ActionResult<List<FranchiseLeadAssigneeItem>>> GetAssignees()
    {
        // Called without an actor; access rests only on the Manage role check above.
        List<FranchiseLeadAssigneeItem> items = await _service.GetAssigneesAsync();
        return Ok(items);
    }

    [HttpPost("export")]
    [Authorize(Roles = "FranchiseLead.Manage")]
    public async Task<IActionResult> Export([FromBody] SmartTableParam param)
    {
        FranchiseLeadFileResult result = await _service.ExportAsync(param, Actor());
        // A Success result with null content is treated as a failure too, and the error body
        // copies only Result and Message, not the file fields.
        if (result.Result != Result.Success || result.Content == null)
        {
            return BadRequest(new BaseResult
            {
                Result = result.Result,
                Message = result.Message,
            });
        }

        // no-store tells browsers and proxies not to keep a copy of the exported file, and nosniff
        // stops browsers from guessing a type other than the declared ContentType.
        Response.Headers.CacheControl = "no-store";
        Response.Headers["X-Content-Type-Options"] = "nosniff";
        return File(result.Content, result.ContentType, result.FileName);
    }

    private FranchiseLeadActor Actor()
    {
        CurrentUser user = UserHelper.GetCurrentUser(User);
        // Same shape as the price controllers' actor but typed as FranchiseLeadActor; a null user
        // name becomes an empty string.
        return new FranchiseLeadActor(user.UserId, user.UserName ?? string.Empty);
    }

    private ActionResult<FranchiseLeadResult> FromResult(FranchiseLeadResult result)
    {
        // Not-found is checked first, so a result flagged IsNotFound yields 404 even if its Result
        // is Success; after that, Success maps to 200 and anything else to 400.
        if (result.IsNotFound)
        {
            return NotFound(result);
        }

        return result.Result == Result.Success ? Ok(result) : BadRequest(result);
    }
}
