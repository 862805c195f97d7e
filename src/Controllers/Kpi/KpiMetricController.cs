/*
 * Provides search, lookup, create-or-update and delete of KPI metrics at api/KpiMetric. Each
 * action forwards to IKpiMetricService and returns its result as 200 OK. The read actions take no
 * caller identity, while the two write actions resolve the current user and hand it to the service
 * along with the request data.
 */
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
public class KpiMetricController : ControllerBase
{
    private readonly IKpiMetricService _service;

    public KpiMetricController(IKpiMetricService service)
    {
        _service = service;
    }

    [HttpPost("Search")]
    [Authorize(Roles = "KpiMetric.Search")]
    public async Task<IActionResult> Search([FromBody] SmartTableParam param)
    {
        var result = await _service.Search(param);
        return Ok(result);
    }

    [HttpGet("GetById/{id}")]
    [Authorize(Roles = "KpiMetric.Search")]
    public async Task<IActionResult> GetById(int id)
    {
        var result = await _service.GetById(id);
        return Ok(result);
    }

    /// <summary>
    /// Creation and update share this single endpoint and role, and the service decides which of
    /// the two happens.
    /// </summary>
    [HttpPost("CreateOrUpdate")]
    [Authorize(Roles = "KpiMetric.CreateOrUpdate")]
    public async Task<IActionResult> CreateOrUpdate([FromBody] KpiMetricModel model)
    {
        var user = UserHelper.GetCurrentUser(User);
        var result = await _service.CreateOrUpdate(model, user);
        return Ok(result);
    }

    /// <summary>
    /// Deletion has its own KpiMetric.Delete role, separate from CreateOrUpdate.
    /// </summary>
    [HttpDelete("Delete/{id}")]
    [Authorize(Roles = "KpiMetric.Delete")]
    public async Task<IActionResult> Delete(int id)
    {
        var user = UserHelper.GetCurrentUser(User);
        var result = await _service.Delete(id, user);
        return Ok(result);
    }
}
