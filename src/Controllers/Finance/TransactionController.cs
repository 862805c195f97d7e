/*
 * Exposes four authenticated HTTP endpoints over wallet transactions: a table search, a
 * single-transaction detail, per-wallet statistics and a balance history. Each action reads the
 * caller from the request's claims principal via UserHelper and returns 401 when none is found.
 * Otherwise it passes the caller's UserId, with the route, query or body values, to the injected
 * transaction service and wraps the result in 200 OK.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Soldevel.BackEnd.Infrastructures.Services.Finances;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Controllers.Finance;

/// <summary>
/// The [controller] token resolves to "Transaction", so the routes are api/Transaction/..., and the
/// class-level Authorize adds to each action's own role requirement.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class TransactionController : ControllerBase
{
    private readonly ITransactionService _transactionService;

    public TransactionController(ITransactionService transactionService)
    {
        _transactionService = transactionService;
    }

    /// <summary>
    /// Tìm kiếm giao dịch theo danh sách ví
    /// </summary>
    [HttpPost("SearchWalletTransactions")]
    [Authorize(Roles = "Transaction.SearchWalletTransactions")]
    public async Task<IActionResult> SearchWalletTransactions([FromBody] SmartTableParam param)
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        // Returning early here means the service is never called without a UserId.
        if (currentUser is null)
        {
            return Unauthorized();
        }

        // The service receives the caller's UserId alongside the table parameters from the request
        // body.
        var result = await _transactionService.SearchWalletTransactions(param, currentUser.UserId);

        return Ok(result);
    }

    /// <summary>
    /// Lấy chi tiết giao dịch
    /// </summary>
    [HttpGet("{id:guid}")]
    [Authorize(Roles = "Transaction.GetDetail")]
    public async Task<IActionResult> GetDetail(Guid id)
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        if (currentUser is null)
        {
            return Unauthorized();
        }

        // The {id:guid} constraint means a non-GUID id does not match this route at all.
        var result = await _transactionService.GetTransactionDetail(id, currentUser.UserId);
        return Ok(result);
    }

    /// <summary>
    /// Lấy thống kê giao dịch của ví
    /// </summary>
    [HttpGet("Statistics/{walletId}")]
    [Authorize(Roles = "Transaction.GetStatistics")]
    public async Task<IActionResult> GetStatistics(
        int walletId,
        [FromQuery] DateTimeOffset? startDate = null,
        [FromQuery] DateTimeOffset? endDate = null)
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        if (currentUser is null)
        {
            return Unauthorized();
        }

        // Omitted startDate or endDate arrive as null and are passed on unchanged, leaving the
        // range choice to the service.
        var result = await _transactionService.GetTransactionStatistics(walletId, currentUser.UserId, startDate, endDate);
        return Ok(result);
    }

    /// <summary>
    /// Lấy danh sách lịch sử giao dịch cho đồ thị balance theo thời gian
    /// </summary>
    [HttpGet("BalanceHistory/{walletId}")]
    [Authorize(Roles = "Transaction.GetBalanceHistory")]
    public async Task<IActionResult> GetBalanceHistory(
        int walletId,
        [FromQuery] DateTimeOffset? startDate = null,
        [FromQuery] DateTimeOffset? endDate = null)
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        if (currentUser is null)
        {
            return Unauthorized();
        }

        var result = await _transactionService.GetWalletBalanceHistory(walletId, currentUser.UserId, startDate, endDate);
        return Ok(result);
    }
}
