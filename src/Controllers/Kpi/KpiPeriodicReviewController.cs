/*
 * Manages periodic KPI reviews at api/KpiPeriodicReview. Search, load, save, finalize and delete
 * of review records go through IKpiPeriodicReviewService, and an Aggregate action builds an
 * aggregation for one subject and period through IKpiAggregationService. Review actions pass the
 * full current user, while aggregation receives only the user's id. Lookups that come back null
 * become 404, and the other results are returned as 200 OK. Finalize is a separate action from
 * CreateOrUpdate, but both, along with Delete, are guarded by the same role.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Kpi;
using Soldevel.BackEnd.Infrastructures.Services.Kpi;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Kpi;

[Route("api/[controller]")]
[ApiController]
[Authorize]
public class KpiPeriodicReviewController : ControllerBase
{
    private readonly IKpiPeriodicReviewService _service;
    private readonly IKpiAggregationService _aggregationService;

    public KpiPeriodicReviewController(
        IKpiPeriodicReviewService service,
        IKpiAggregationService aggregationService)
    {
        _service = service;
        _aggregationService = aggregationService;
    }

    [HttpPost("Search")]
    [Authorize(Roles = "KpiPeriodicReview.Search")]
    public async Task<IActionResult> Search([FromBody] SmartTableParam param)
    {
        var user = UserHelper.GetCurrentUser(User);
        var result = await _service.Search(param, user);
        return Ok(result);
    }

    [HttpGet("GetById/{id}")]
    [Authorize(Roles = "KpiPeriodicReview.Search")]
    public async Task<IActionResult> GetById(int id)
    {
        var user = UserHelper.GetCurrentUser(User);
        var result = await _service.GetById(id, user);
        if (result == null)
        {
            return NotFound();
        }

        return Ok(result);
    }

    /// <summary>
    /// All five values bind from the query string. periodIndex defaults to 0 when omitted, and a
    /// missing non-nullable enum or int binds to its type's default value.
    /// </summary>
    [HttpGet("Aggregate")]
    [Authorize(Roles = "KpiPeriodicReview.Search")]
    public async Task<IActionResult> Aggregate(
        [FromQuery] KpiSubjectKind subjectKind,
        [FromQuery] int subjectId,
        [FromQuery] KpiPeriodType periodType,
        [FromQuery] int periodYear,
        [FromQuery] int periodIndex = 0)
    {
        var user = UserHelper.GetCurrentUser(User);
        // The query parameters are copied one-to-one into a KpiAggregationQuery. Adding a filter
        // therefore means extending both the action signature and this initializer.
        var query = new KpiAggregationQuery
        {
            SubjectKind = subjectKind,
            SubjectId = subjectId,
            PeriodType = periodType,
            PeriodYear = periodYear,
            PeriodIndex = periodIndex
        };

        // Only user.UserId reaches the aggregation service, so whatever it does per caller rests
        // on that id alone. A null result becomes 404 below.
        var result = await _aggregationService.AggregateAsync(query, user.UserId);
        if (result == null)
        {
            return NotFound();
        }

        return Ok(result);
    }

    [HttpPost("CreateOrUpdate")]
    [Authorize(Roles = "KpiPeriodicReview.CreateOrUpdate")]
    public async Task<IActionResult> CreateOrUpdate([FromBody] KpiPeriodicReviewModel model)
    {
        var user = UserHelper.GetCurrentUser(User);
        var result = await _service.CreateOrUpdate(model, user);
        return Ok(result);
    }

    [HttpPost("Finalize")]
    [Authorize(Roles = "KpiPeriodicReview.CreateOrUpdate")]
    public async Task<IActionResult> Finalize([FromBody] KpiPeriodicReviewFinalizeModel model)
    {
        var user = UserHelper.GetCurrentUser(User);
        var result = await _service.Finalize(model, user);
        return Ok(result);
    }

    /// <summary>
    /// Deleting requires only the CreateOrUpdate role, since this controller defines no separate
    /// delete role.
    /// </summary>
    [HttpDelete("Delete/{id}")]
    [Authorize(Roles = "KpiPeriodicReview.CreateOrUpdate")]
    public async Task<IActionResult> Delete(int id)
    {
        var user = UserHelper.GetCurrentUser(User);
        var result = await _service.Delete(id, user);
        return Ok(result);
    }
}
