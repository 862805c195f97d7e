/*
 * Exposes the KPI assignment API over HTTP and hands every operation to IKpiAssignmentService,
 * except subject lookup, which goes to IKpiManagementScopeResolver. Each action reads the caller
 * from the request principal with UserHelper.GetCurrentUser and passes that user, or their UserId,
 * down to the service. The service or resolver result is returned as 200 OK without further
 * checks. The class-level [Authorize] requires an authenticated caller, and each action's role
 * attribute narrows access further.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Kpi;
using Soldevel.BackEnd.Infrastructures.Services.Kpi;
using Lada.Framework.Base.DataMvk.Medias;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Kpi;

[Route("api/[controller]")]
[ApiController]
[Authorize]
public class KpiAssignmentController : ControllerBase
{
    /// <summary>
    /// Handles search, lookup, create/update, delete, assign and copy, and receives the current
    /// user on each call.
    /// </summary>
    private readonly IKpiAssignmentService _service;
    /// <summary>
    /// Used only by GetSubjects to list the subjects the caller may manage.
    /// </summary>
    private readonly IKpiManagementScopeResolver _managementScope;

    public KpiAssignmentController(
        IKpiAssignmentService service,
        IKpiManagementScopeResolver managementScope)
    {
        _service = service;
        _managementScope = managementScope;
    }

    /// <summary>
    /// Several roles are listed in one comma-separated Roles string, so holding any single one of
    /// them is enough. This lets both assignment and periodic-review users look up subjects.
    /// </summary>
    [HttpGet("Subjects")]
    [Authorize(Roles = $"{RoleStrs.KpiAssignment.Search},{RoleStrs.KpiAssignment.CreateOrUpdate}," +
                       $"{RoleStrs.KpiAssignment.Close},{RoleStrs.KpiPeriodicReview.Search}," +
                       $"{RoleStrs.KpiPeriodicReview.CreateOrUpdate}")]
    public async Task<IActionResult> GetSubjects(
        [FromQuery] Lada.Framework.Data.Enums.KpiSubjectKind subjectKind,
        [FromQuery] string keyword = null,
        [FromQuery] int take = 50)
    {
        // Enum binding accepts any numeric value, so a query like subjectKind=999 binds without
        // error; this check turns such undefined values into a 400.
        if (!Enum.IsDefined(typeof(Lada.Framework.Data.Enums.KpiSubjectKind), subjectKind))
            return BadRequest("Loại chủ thể không hợp lệ");

        var currentUser = UserHelper.GetCurrentUser(User);
        // The keyword and take values are forwarded as received, with no bounds check on take at
        // this level.
        var result = await _managementScope.GetManageableSubjectsAsync(subjectKind, currentUser.UserId, keyword, take);
        return Ok(result);
    }

    [HttpPost("Search")]
    [Authorize(Roles = RoleStrs.KpiAssignment.Search)]
    public async Task<IActionResult> Search([FromBody] SmartTableParam param)
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        var result = await _service.Search(param, currentUser);
        return Ok(result);
    }

    [HttpGet("GetById/{id}")]
    [Authorize(Roles = RoleStrs.KpiAssignment.Search)]
    public async Task<IActionResult> GetById(int id)
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        var result = await _service.GetById(id, currentUser);
        return Ok(result);
    }

    [HttpPost("CreateOrUpdate")]
    [Authorize(Roles = RoleStrs.KpiAssignment.CreateOrUpdate)]
    public async Task<IActionResult> CreateOrUpdate([FromBody] KpiAssignmentModel model)
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        var result = await _service.CreateOrUpdate(model, currentUser);
        return Ok(result);
    }

    [HttpDelete("Delete/{id}")]
    [Authorize(Roles = RoleStrs.KpiAssignment.Delete)]
    public async Task<IActionResult> Delete(int id)
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        var result = await _service.Delete(id, currentUser);
        return Ok(result);
    }

    [HttpPost("Assign")]
    [Authorize(Roles = RoleStrs.KpiAssignment.Assign)]
    public async Task<IActionResult> Assign(
        [FromBody] KpiAssignmentAssignModel model)
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        var result = await _service.Assign(model, currentUser);
        return Ok(result);
    }

    /// <summary>
    /// This action is guarded by the same CreateOrUpdate role as CreateOrUpdate rather than by a
    /// role of its own.
    /// </summary>
    [HttpPost("CopyFromPreviousPeriod")]
    [Authorize(Roles = RoleStrs.KpiAssignment.CreateOrUpdate)]
    public async Task<IActionResult> CopyFromPreviousPeriod(
        [FromBody] KpiAssignmentCopyModel model)
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        var result = await _service.CopyFromPreviousPeriod(model, currentUser);
        return Ok(result);
    }
}
