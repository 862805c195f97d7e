/*
 * Serves bank-transfer financial reports for orders: summaries by sale and by customer, separate
 * totals endpoints, and an order detail list. A GET action builds the filter option lists from two
 * enums. Five POST actions pass the table parameters and the signed-in user's id to the matching
 * service method. All six actions share one role, so granting it opens the whole report. Every
 * POST turns an exception into a 400 carrying its message.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Reports;
using Soldevel.BackEnd.Infrastructures.Services.Report.Orders;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using static Lada.Framework.Infrastructures.Helpers.EnumHelper;

namespace Soldevel.BackEnd.Controllers.Reports.Orders
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class OrderFinReportController : ControllerBase
    {
        private readonly IOrderFinReportService _orderFinReportService;

        public OrderFinReportController(
            IOrderFinReportService orderFinReportService)
        {
            _orderFinReportService = orderFinReportService;
        }

        /// <summary>
        /// Takes no body and makes no service call, so this action needs no error handling for
        /// service failures.
        /// </summary>
        [HttpGet("PrepareBankTransferSummaryBySaleModel")]
        [Authorize(Roles = "OrderFinReport.GetBankTransferSummaryBySale")]
        public IActionResult PrepareBankTransferSummaryBySaleModel()
        {
            // The option lists are built straight from the enums, so any value added to
            // OrderStatus or OrderPhysicalStatus appears here with no other change.
            var result = new BankTransferSummaryBySalePrepareModel();

            // Enum.GetValues yields the values ordered by their underlying number, so options come
            // out in that order. Each Id is the enum's integer value, and each Name comes from
            // GetDescription.
            foreach (OrderStatus item in Enum.GetValues(typeof(OrderStatus)))
            {
                result.StatusOptions.Add(new()
                {
                    Id = (int)item,
                    Name = item.GetDescription()
                });
            }

            // Same construction for physical status, in the same value order.
            foreach (OrderPhysicalStatus item in Enum.GetValues(typeof(OrderPhysicalStatus)))
            {
                result.PhysicalStatusOptions.Add(new()
                {
                    Id = (int)item,
                    Name = item.GetDescription()
                });
            }

            return Ok(result);
        }

        [HttpPost("GetBankTransferSummaryBySale")]
        [Authorize(Roles = "OrderFinReport.GetBankTransferSummaryBySale")]
        public async Task<IActionResult> GetBankTransferSummaryBySale([FromBody]
        SmartTableParam param)
        {
            try
            {
                // The user id comes from the authenticated principal, and the service receives it
                // with every query.
                var currentUser = UserHelper.GetCurrentUser(User);
                var result = await _orderFinReportService
                    .GetBankTransferSummaryBySaleAsync(param, currentUser.UserId);

                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { error = ex.Message });
            }
        }

        /// <summary>
        /// Totals are a separate request from the rows. A client showing both sends the same param
        /// twice, and the two are computed independently.
        /// </summary>
        [HttpPost("GetBankTransferSummaryBySaleTotals")]
        [Authorize(Roles = "OrderFinReport.GetBankTransferSummaryBySale")]
        public async Task<IActionResult> GetBankTransferSummaryBySaleTotals([FromBody]
        SmartTableParam param)
        {
            try
            {
                var currentUser = UserHelper.GetCurrentUser(User);
                var result = await _orderFinReportService
                    .GetBankTransferSummaryBySaleTotalsAsync(param, currentUser.UserId);

                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { error = ex.Message });
            }
        }

        /// <summary>
        /// Grouping by customer reuses the sale report's role instead of having a role of its own.
        /// </summary>
        [HttpPost("GetBankTransferSummaryByCustomer")]
        [Authorize(Roles = "OrderFinReport.GetBankTransferSummaryBySale")]
        public async Task<IActionResult> GetBankTransferSummaryByCustomer([FromBody]
        SmartTableParam param)
        {
            try
            {
                var currentUser = UserHelper.GetCurrentUser(User);
                var result = await _orderFinReportService
                    .GetBankTransferSummaryByCustomerAsync(param, currentUser.UserId);

                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { error = ex.Message });
            }
        }

        [HttpPost("GetBankTransferSummaryByCustomerTotals")]
        [Authorize(Roles = "OrderFinReport.GetBankTransferSummaryBySale")]
        public async Task<IActionResult> GetBankTransferSummaryByCustomerTotals([FromBody]
        SmartTableParam param)
        {
            try
            {
                var currentUser = UserHelper.GetCurrentUser(User);
                var result = await _orderFinReportService
                    .GetBankTransferSummaryByCustomerTotalsAsync(param, currentUser.UserId);

                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { error = ex.Message });
            }
        }

        /// <summary>
        /// The detail list also uses the sale report's role, so anyone holding it sees order-level
        /// rows as well as the summaries.
        /// </summary>
        [HttpPost("GetBankTransferOrdersDetail")]
        [Authorize(Roles = "OrderFinReport.GetBankTransferSummaryBySale")]
        public async Task<IActionResult> GetBankTransferOrdersDetail([FromBody]
        SmartTableParam param)
        {
            try
            {
                var currentUser = UserHelper.GetCurrentUser(User);
                var result = await _orderFinReportService
                    .GetBankTransferOrdersDetailAsync(param, currentUser.UserId);

                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { error = ex.Message });
            }
        }
    }
}
