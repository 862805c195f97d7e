/*
 * Exposes read-only HTTP GET endpoints under api/Monitor/OrderRisk that report orders missing a
 * source cashier, a destination cashier, or both, each kind as a paged list plus a summary
 * overview. The list endpoints pack the date range and paging query values into an
 * OrderRiskSearchParam. The overview endpoints pass only the date range. Every action forwards its
 * input to the injected IOrderRiskService and returns its result as 200. Any exception becomes a
 * 400 carrying the exception message.
 */
using System;
using System.Threading.Tasks;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Monitor;
using Soldevel.BackEnd.Infrastructures.Services.Monitor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Monitor.OrderMonitor;

/// <summary>
/// The class-level attribute requires an authenticated caller. Each action adds its own role
/// requirement on top, and both checks must pass.
/// </summary>
[Authorize]
[ApiController]
[Area("Monitor")]
[Route("api/Monitor/[controller]")]
public class OrderRiskController : ControllerBase
{
    /// <summary>
    /// The injected service is the controller's only state and does all of the querying.
    /// </summary>
    private readonly IOrderRiskService _orderRiskService;

    public OrderRiskController(IOrderRiskService orderRiskService)
    {
        _orderRiskService = orderRiskService;
    }

    /// <summary>
    /// Query defaults are page 1 and pageSize 50, and omitted dates stay null. None of these values
    /// are range-checked here, so page=0 or a negative pageSize reaches the service unchanged.
    /// </summary>
    [HttpGet("NoSourceCashier")]
    [Authorize(Roles = "OrderRisk.GetOrdersWithoutSourceCashier")]
    public async Task<IActionResult> GetOrdersWithoutSourceCashier(
        [FromQuery] DateTime? fromDate = null,
        [FromQuery] DateTime? toDate = null,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50)
    {
        try
        {
            // Omitting fromDate or toDate leaves that bound null in the search parameter.
            var searchParam = new OrderRiskSearchParam
            {
                FromDate = fromDate,
                ToDate = toDate,
                PageNumber = page,
                PageSize = pageSize
            };

            var result = await _orderRiskService.GetOrdersWithoutSourceCashierAsync(searchParam);
            return Ok(result);
        }
        catch (Exception ex)
        {
            // Every exception, whatever its cause, is reported as 400 with only its message text
            // as the body.
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// The overview takes only the date range, with no paging, and calls a separate service method
    /// from the list endpoint.
    /// </summary>
    [HttpGet("Overview")]
    [Authorize(Roles = "OrderRisk.GetOrderRiskOverview")]
    public async Task<IActionResult> GetOrderRiskOverview(
        [FromQuery] DateTime? fromDate = null,
        [FromQuery] DateTime? toDate = null)
    {
        try
        {
            var overview = await _orderRiskService.GetOrderRiskOverviewAsync(fromDate, toDate);
            return Ok(overview);
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }
    }
    
    /// <summary>
    /// Same shape as NoSourceCashier, but it queries orders lacking a destination cashier and is
    /// guarded by its own role.
    /// </summary>
    [HttpGet("NoDestCashier")]
    [Authorize(Roles = "OrderRisk.GetOrdersWithoutDestCashier")]
    public async Task<IActionResult> GetOrdersWithoutDestCashier(
        [FromQuery] DateTime? fromDate = null,
        [FromQuery] DateTime? toDate = null,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50)
    {
        try
        {
            var searchParam = new OrderRiskSearchParam
            {
                FromDate = fromDate,
                ToDate = toDate,
                PageNumber = page,
                PageSize = pageSize
            };

            var result = await _orderRiskService.GetOrdersWithoutDestCashierAsync(searchParam);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// The route is nested under NoDestCashier, yet it needs a role distinct from the list
    /// endpoint's role.
    /// </summary>
    [HttpGet("NoDestCashier/Overview")]
    [Authorize(Roles = "OrderRisk.GetOrderRiskOverviewForDestCashier")]
    public async Task<IActionResult> GetOrderRiskOverviewForDestCashier(
        [FromQuery] DateTime? fromDate = null,
        [FromQuery] DateTime? toDate = null)
    {
        try
        {
            var overview = await _orderRiskService.GetOrderRiskOverviewForDestCashierAsync(fromDate, toDate);
            return Ok(overview);
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Same shape as the other list endpoints, for orders where both payment sides lack a cashier.
    /// </summary>
    [HttpGet("BothPayMissingCashier")]
    [Authorize(Roles = "OrderRisk.GetOrdersBothPayWithoutCashier")]
    public async Task<IActionResult> GetOrdersBothPayWithoutCashier(
        [FromQuery] DateTime? fromDate = null,
        [FromQuery] DateTime? toDate = null,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50)
    {
        try
        {
            var searchParam = new OrderRiskSearchParam
            {
                FromDate = fromDate,
                ToDate = toDate,
                PageNumber = page,
                PageSize = pageSize
            };

            var result = await _orderRiskService.GetOrdersBothPayWithoutCashierAsync(searchParam);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Overview counterpart of BothPayMissingCashier, taking only the date range, under its own
    /// role.
    /// </summary>
    [HttpGet("BothPayMissingCashier/Overview")]
    [Authorize(Roles = "OrderRisk.GetOrderRiskOverviewForBothPay")]
    public async Task<IActionResult> GetOrderRiskOverviewForBothPay(
        [FromQuery] DateTime? fromDate = null,
        [FromQuery] DateTime? toDate = null)
    {
        try
        {
            var overview = await _orderRiskService.GetOrderRiskOverviewForBothPayAsync(fromDate, toDate);
            return Ok(overview);
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }
    }
}
