using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;
using Soldevel.BackEnd.Infrastructures.Services.Crm;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Kpi;

/// <summary>
/// Truy vấn KH Sales sở hữu đã quá ngưỡng không tương tác, theo phạm vi
/// của người dùng hiện tại. Chỉ đọc.
/// </summary>
[Route("api/kpi/customer-activity")]
[ApiController]
[Authorize]
public class KpiCustomerActivityController : ControllerBase
{
    private readonly ICustomerActivityService _service;

    public KpiCustomerActivityController(ICustomerActivityService service)
    {
        _service = service;
    }

    /// <summary>
    /// This reuses the KpiAssignment.Search role rather than a role of its own, so anyone who can
    /// view assignments can list inactive customers.
    /// </summary>
    [HttpGet("inactive")]
    [Authorize(Roles = "KpiAssignment.Search")]
    public async Task<IActionResult> GetInactive(
        [FromQuery] DateTimeOffset? asOfDate = null,
        [FromQuery] int? saleId = null)
    {
        var user = UserHelper.GetCurrentUser(User);
        // A null asOfDate and a null saleId are passed through unchanged, leaving their defaults
        // to the service.
        List<CustomerActivityItem> items = await _service.GetInactiveInScopeAsync(
            asOfDate, saleId, user);
        return Ok(items);
    }
}
