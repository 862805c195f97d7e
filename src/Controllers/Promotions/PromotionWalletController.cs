/*
 * Exposes promotion wallet operations over HTTP to authenticated callers. Each action forwards its
 * input to the injected wallet service and returns that result unchanged with 200 OK. Searches
 * take a SmartTableParam body, and log search can be narrowed by an optional walletId query value.
 * Manual credit is open only to the Founder role.
 */
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.Services.Promotions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Promotions;

[Route("api/[controller]")]
[ApiController]
[Authorize]
public class PromotionWalletController : ControllerBase
{
    private readonly IPromotionWalletService _walletService;

    public PromotionWalletController(IPromotionWalletService walletService)
    {
        _walletService = walletService;
    }

    [HttpPost("Search")]
    public async Task<IActionResult> Search([FromBody] SmartTableParam param)
    {
        var result = await _walletService.Search(param);
        return Ok(result);
    }

    [HttpGet("ByCustomer/{customerId}")]
    public async Task<IActionResult> GetByCustomerId(int customerId)
    {
        var result = await _walletService.GetByCustomerId(customerId);
        return Ok(result);
    }

    [HttpPost("Logs")]
    public async Task<IActionResult> SearchLogs([FromBody] SmartTableParam param, [FromQuery] int? walletId = null)
    {
        // When walletId is omitted from the query string, the service receives null.
        var result = await _walletService.SearchLogs(param, walletId);
        return Ok(result);
    }

    [HttpPost("ManualCredit")]
    [Authorize(Roles = "Founder")]
    public async Task<IActionResult> ManualCredit([FromBody] ManualCreditModel model)
    {
        var user = UserHelper.GetCurrentUser(User);
        // Passes null for the three middle arguments, and builds the description from the current
        // user's name and the given reason. A null Reason leaves the text after the colon empty.
        var result = await _walletService.CreditWallet(model.CustomerId, model.Amount, null, null, null, $"Nạp thủ công bởi {user.UserName}: {model.Reason}");
        return Ok(result);
    }
}

/// <summary>
/// Request body for ManualCredit. Amount is forwarded as given, with no range check in this
/// controller.
/// </summary>
public class ManualCreditModel
{
    public int CustomerId { get; set; }
    public decimal Amount { get; set; }
    public string? Reason { get; set; }
}
