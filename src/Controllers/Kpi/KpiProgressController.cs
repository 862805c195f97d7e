/*
 * Reads KPI progress at api/kpi/progress. It packs optional query-string filters into a
 * KpiProgressQuery, passes that query with the resolved caller to IKpiProgressService, and returns
 * the result as 200 OK.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.Services.Kpi;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Kpi;

/// <summary>
/// Bảng tiến độ KPI theo chủ thể, theo phạm vi của người dùng hiện tại.
/// Read-only.
/// </summary>
[Route("api/kpi/progress")]
[ApiController]
[Authorize]
public class KpiProgressController : ControllerBase
{
    private readonly IKpiProgressService _service;

    public KpiProgressController(IKpiProgressService service)
    {
        _service = service;
    }

    [HttpGet]
    [Authorize(Roles = "KpiAssignment.Search")]
    public async Task<IActionResult> Get(
        [FromQuery] int periodYear = 0,
        [FromQuery] int periodMonth = 0,
        [FromQuery] KpiSubjectKind? subjectKind = null,
        [FromQuery] int? subjectId = null)
    {
        // Omitted period values arrive as 0 and omitted subject filters as null. They are copied
        // into the query unchanged, with no range check like the one in the period-close window
        // action.
        var user = UserHelper.GetCurrentUser(User);
        var query = new KpiProgressQuery
        {
            PeriodYear = periodYear,
            PeriodMonth = periodMonth,
            SubjectKind = subjectKind,
            SubjectId = subjectId
        };

        var result = await _service.GetProgressAsync(query, user);
        return Ok(result);
    }
}
