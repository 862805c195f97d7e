/*
 * Exposes HTTP endpoints for fuel card statements. Each action hands its input straight to the
 * injected statement service and wraps the answer in a 200 response. Write actions first read the
 * signed-in user from the request claims and stamp that user's id and name onto the incoming
 * model, so any values the client sent for those fields are replaced. No action catches
 * exceptions, so a service failure propagates to the framework's error handling. Two small request
 * classes at the end carry the bodies for reconciliation and statement generation.
 */
using System.Threading.Tasks;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Items.FuelCards;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Soldevel.BackEnd.Infrastructures.Services.Finances;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;

namespace Soldevel.BackEnd.Controllers.Finance
{
    /// <summary>
    /// Controller quản lý sao kê thẻ/phiếu nhiên liệu (FuelCardStatement)
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class FuelCardStatementController : ControllerBase
    {
        /// <summary>
        /// Single service instance supplied by dependency injection; every action delegates to it,
        /// and the controller keeps no state of its own between requests.
        /// </summary>
        private readonly IFuelCardStatementService _service;

        public FuelCardStatementController(IFuelCardStatementService service)
        {
            _service = service;
        }

        /// <summary>
        /// Tìm kiếm sao kê thẻ/phiếu nhiên liệu với SmartTable
        /// </summary>
        [HttpPost("Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            var result = await _service.Search(param);
            return Ok(result);
        }

        /// <summary>
        /// Lấy chi tiết sao kê thẻ/phiếu nhiên liệu theo ID
        /// </summary>
        [HttpGet("{id}")]
        public async Task<IActionResult> GetById(int id)
        {
            var result = await _service.GetById(id);
            // Only a null result becomes 404; any other value, including an object with empty
            // fields, is returned as 200.
            if (result == null)
            {
                return NotFound();
            }
            return Ok(result);
        }

        /// <summary>
        /// Tạo mới hoặc cập nhật sao kê thẻ/phiếu nhiên liệu
        /// </summary>
        [HttpPost("CreateOrUpdate")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] FuelCardStatementModel model)
        {
            // Lấy thông tin user hiện tại
            var currentUser = UserHelper.GetCurrentUser(User);

            // Set UpdatedBy và UpdatedByUserName
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;

            // The stamping above must happen before this call so that the service receives the
            // caller's identity rather than whatever the body contained.
            var result = await _service.CreateOrUpdate(model);
            return Ok(result);
        }

        /// <summary>
        /// Xóa sao kê thẻ/phiếu nhiên liệu theo ID
        /// </summary>
        [HttpDelete("{id}")]
        public async Task<IActionResult> Delete(int id)
        {
            var result = await _service.Delete(id);
            // The service result is returned with 200 whatever it reports, so the client must read
            // the body to learn whether the deletion happened.
            return Ok(result);
        }

        /// <summary>
        /// Thanh toán sao kê thẻ/phiếu nhiên liệu
        /// </summary>
        [HttpPost("Pay")]
        public async Task<IActionResult> PayStatement([FromBody] PayStatementModel model)
        {
            // Lấy thông tin user hiện tại
            var currentUser = UserHelper.GetCurrentUser(User);

            // Set UpdatedBy và UpdatedByUserName
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;

            var result = await _service.PayStatement(model);
            return Ok(result);
        }

        /// <summary>
        /// Khởi tạo công nợ đầu kỳ cho sao kê thẻ - nhập tay
        /// </summary>
        [HttpPost("InitializeDebt")]
        public async Task<IActionResult> InitializeDebt([FromBody] InitializeDebtModel model)
        {
            // Lấy thông tin user hiện tại
            var currentUser = UserHelper.GetCurrentUser(User);

            // Set CreatedBy và CreatedByUserName
            model.CreatedBy = currentUser.UserId;
            // Initial debt entries receive the creator fields, while the other write actions
            // receive the updater fields.
            model.CreatedByUserName = currentUser.UserName;

            var result = await _service.InitializeDebt(model);
            return Ok(result);
        }

        /// <summary>
        /// Đối soát giao dịch vào sao kê
        /// </summary>
        [HttpPost("ReconcileTransactions")]
        public async Task<IActionResult> ReconcileTransactions([FromBody] ReconcileTransactionsRequest request)
        {
            // The body is unpacked into the statement id and the list of transaction ids. Because
            // the list has a default, a body that omits TransactionIds passes an empty list.
            var result = await _service.ReconcileTransactions(request.StatementId, request.TransactionIds);
            return Ok(result);
        }

        /// <summary>
        /// Lấy danh sách giao dịch chưa thuộc sao kê nào
        /// </summary>
        [HttpGet("UnlinkedTransactions/{fuelCardId}")]
        public async Task<IActionResult> GetUnlinkedTransactions(int fuelCardId)
        {
            // The card id comes from the route segment. A non-numeric segment fails model binding,
            // and [ApiController] then answers 400 before this line runs.
            var result = await _service.GetUnlinkedTransactions(fuelCardId);
            return Ok(result);
        }

        /// <summary>
        /// Tự động sinh sao kê từ giao dịch cho kỳ đã chọn
        /// </summary>
        [HttpPost("Generate")]
        public async Task<IActionResult> GenerateStatement([FromBody] GenerateStatementRequest request)
        {
            // The card id and both period bounds are forwarded exactly as received, offsets
            // included; this action does not compare the two bounds.
            var result = await _service.GenerateStatement(
                request.FuelCardId,
                request.PeriodFrom,
                request.PeriodTo
            );
            return Ok(result);
        }
    }

    // Request DTOs
    public class ReconcileTransactionsRequest
    {
        /// <summary>
        /// Identifies the statement that the listed transactions are reconciled into.
        /// </summary>
        public int StatementId { get; set; }
        /// <summary>
        /// Initialised to an empty list so that a body without this property still yields a
        /// non-null collection.
        /// </summary>
        public List<Guid> TransactionIds { get; set; } = new List<Guid>();
    }

    public class GenerateStatementRequest
    {
        public int FuelCardId { get; set; }

        /// <summary>
        /// DateTimeOffset keeps the client's UTC offset. For example, midnight at +07:00 reaches
        /// the service with that offset instead of being converted to server local time.
        /// </summary>
        public DateTimeOffset PeriodFrom { get; set; }

        public DateTimeOffset PeriodTo { get; set; }
    }
}
