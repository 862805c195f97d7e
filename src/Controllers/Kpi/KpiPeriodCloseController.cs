/*
 * Serves period closing for KPI subjects at api/kpi/period-close. Its three actions close a
 * subject, save a manually entered metric value, and read the reclose window of a chosen period.
 * All three require the KpiAssignment.Close role, pass the resolved current user to
 * IKpiPeriodCloseService, and return its result as 200 OK. Only the window query checks its input
 * in the controller.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Kpi;
using Soldevel.BackEnd.Infrastructures.Services.Kpi;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Kpi;

/// <summary>
/// Chốt kỳ + nhập giá trị thủ công cho chỉ tiêu KPI.
/// </summary>
[Route("api/kpi/period-close")]
[ApiController]
[Authorize]
public class KpiPeriodCloseController : ControllerBase
{
    private readonly IKpiPeriodCloseService _service;

    public KpiPeriodCloseController(IKpiPeriodCloseService service)
    {
        _service = service;
    }

    [HttpPost("close")]
    [Authorize(Roles = "KpiAssignment.Close")]
    public async Task<IActionResult> Close([FromBody] KpiPeriodCloseModel model)
    {
        var user = UserHelper.GetCurrentUser(User);
        var result = await _service.CloseSubjectAsync(model, user);
        return Ok(result);
    }

    [HttpPost("manual-value")]
    [Authorize(Roles = "KpiAssignment.Close")]
    public async Task<IActionResult> SaveManualValue([FromBody] KpiManualValueModel model)
    {
        var user = UserHelper.GetCurrentUser(User);
        var result = await _service.SaveManualValueAsync(model, user);
        return Ok(result);
    }

    /// <summary>
    /// Thông tin cửa sổ chốt lại cho kỳ đã chọn. Chỉ đọc.
    /// </summary>
    [HttpGet("window")]
    [Authorize(Roles = "KpiAssignment.Close")]
    public async Task<IActionResult> GetRecloseWindow(
        [FromQuery] int periodYear,
        [FromQuery] int periodMonth,
        [FromQuery] KpiSubjectKind? subjectKind = null,
        [FromQuery] int subjectId = 0)
    {
        // Rejects the request before the user is resolved or the service is called when the month
        // is outside 1 to 12 or the year is outside 2020 to 2100. For example, periodYear=2025
        // with periodMonth=13 returns 400 with the message, while 2025 with 12 passes.
        if (periodMonth is < 1 or > 12 || periodYear is < 2020 or > 2100)
        {
            return BadRequest("Kỳ không hợp lệ");
        }

        var user = UserHelper.GetCurrentUser(User);
        // subjectKind and subjectId are forwarded without any check. When omitted, they arrive as
        // null and 0 respectively.
        var result = await _service.GetRecloseWindowAsync(
            periodYear, periodMonth, subjectKind, subjectId, user);
        return Ok(result);
    }
}
