/*
 * Exposes HTTP endpoints for transfer payment bills: finding customers and their transferable
 * orders, then searching, reading, creating, cancelling, approving and exporting bills to Excel.
 * Every action first resolves the caller from the token claims through UserHelper.GetCurrentUser
 * and passes that user, or audit fields stamped from it, to the service. Reads, create, cancel and
 * approve go through ITransferPaymentBillService. The two exports go through
 * ITransferPaymentBillExcelService, and their service result decides the HTTP status.
 */
using Soldevel.BackEnd.Infrastructures.Services.Finance;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Controllers.Finance
{
    /// <summary>
    /// Access needs an authenticated caller from the class-level attribute and also the action's
    /// own role. Both Cancel overloads share the TransferPaymentBill.Cancel role, and both exports
    /// share TransferPaymentBill.ExportExcel.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class TransferPaymentBillController : ControllerBase
    {
        /// <summary>
        /// Handles search, lookup, create, cancel and approve; the current user goes to most of
        /// these calls so the service can scope results to that user.
        /// </summary>
        private readonly ITransferPaymentBillService _transferPaymentBillService;
        /// <summary>
        /// Used only by the two export actions.
        /// </summary>
        private readonly ITransferPaymentBillExcelService _transferPaymentBillExcelService;

        public TransferPaymentBillController(
            ITransferPaymentBillService transferPaymentBillService,
            ITransferPaymentBillExcelService transferPaymentBillExcelService)
        {
            _transferPaymentBillService = transferPaymentBillService;
            _transferPaymentBillExcelService = transferPaymentBillExcelService;
        }
        /// <summary>
        /// Tìm kiếm khách hàng có đơn hàng có thể chuyển khoản
        /// </summary>
        /// <param name="param">Tham số</param>
        /// <returns>Danh sách khách hàng với tổng đơn hàng COD và giá trị</returns>
        [HttpPost("SearchCustomersForTransferPayment")]
        [Authorize(Roles = "TransferPaymentBill.SearchCustomers")]
        public async Task<IActionResult> SearchCustomersForTransferPayment([FromBody] SmartTableParam param)
        {
            // A token with no resolvable user ends the request with 401 before any service call.
            // The same pattern repeats in the other actions except both Cancel overloads, which
            // answer 400 instead.
            var currentUser = UserHelper.GetCurrentUser(User);

            if (currentUser == null)
            {
                return Unauthorized();
            }

            // The paging and filter parameters are passed unchanged with the user; the controller
            // adds no filtering of its own.
            var result = await _transferPaymentBillService.SearchCustomersForTransferPayment(param, currentUser);
            return Ok(result);
        }

        /// <summary>
        /// Lấy danh sách đơn hàng COD chưa chuyển khoản theo khách hàng
        /// </summary>
        /// <param name="customerId">ID khách hàng</param>
        /// <returns>Danh sách đơn hàng COD với tổng giá trị</returns>
        [HttpGet("GetTransferableOrdersByCustomer")]
        [Authorize(Roles = "TransferPaymentBill.GetTransferableOrders")]
        public async Task<IActionResult> GetTransferableOrdersByCustomer([FromQuery] int customerId)
        {
            var currentUser = UserHelper.GetCurrentUser(User);

            if (currentUser == null)
            {
                return Unauthorized();
            }

            // The customer id comes from the query string and is forwarded without a range check
            // here.
            var result = await _transferPaymentBillService.GetTransferableOrdersByCustomer(customerId, currentUser);
            return Ok(result);
        }

        /// <summary>
        /// Tìm kiếm phiếu chuyển khoản
        /// </summary>
        /// <param name="param">Tham số</param>
        /// <returns>Danh sách kết quả</returns>
        [HttpPost("Search")]
        [Authorize(Roles = "TransferPaymentBill.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            var currentUser = UserHelper.GetCurrentUser(User);

            if (currentUser == null)
            {
                return Unauthorized();
            }

            var result = await _transferPaymentBillService.Search(param, currentUser);
            return Ok(result);
        }

        /// <summary>
        /// Lấy thông tin chi tiết phiếu chuyển khoản
        /// </summary>
        /// <param name="id">Id phiếu chuyển khoản</param>
        /// <returns>Thông tin chi tiết phiếu chuyển khoản</returns>
        [HttpGet("GetById/{id}")]
        [Authorize(Roles = "TransferPaymentBill.GetById")]
        public async Task<IActionResult> GetById(int id)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                return Unauthorized();
            }

            // The service receives the user as well as the id, so null can mean either that the
            // bill does not exist or that it is not visible to this user.
            var result = await _transferPaymentBillService.GetById(id, currentUser);
            if (result == null)
            {
                // Both cases share one 404 message, so callers cannot tell a missing bill from a
                // forbidden one.
                return NotFound("Không tìm thấy hóa đơn hoặc bạn không có quyền xem");
            }

            return Ok(result);
        }
        /// <summary>
        /// Tạo phiếu chuyển khoản mới
        /// </summary>
        /// <param name="model">modelel tạo</param>
        /// <returns>Thông tin phiếu chuyển khoản đã tạo</returns>
        [HttpPost("Create")]
        [Authorize(Roles = "TransferPaymentBill.Create")]
        public async Task<IActionResult> Create([FromForm] CreateTransferPaymentBillModel model)
        {
            // The model binds from form fields rather than a JSON body.
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                return Unauthorized();
            }

            // Validation runs only after the user check, so an unauthenticated request with an
            // invalid form gets 401, not 400.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var result = await _transferPaymentBillService.Create(model, currentUser);
            return Ok(result);
        }

        /// <summary>
        /// Hủy phiếu chuyển khoản
        /// </summary>
        /// <param name="model">Model chứa thông tin hủy</param>
        /// <returns>Kết quả hủy</returns>
        [HttpPost("Cancel")]
        [Authorize(Roles = "TransferPaymentBill.Cancel")]
        public async Task<IActionResult> Cancel([FromBody] CancelTransferPaymentBillModel model)
        {
            // A missing body is rejected before the user lookup.
            if (model == null)
            {
                return BadRequest("Thông tin hủy hóa đơn không được để trống");
            }

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                return BadRequest("Không xác định được người dùng");
            }

            // Đảm bảo thông tin người hủy được ghi lại
            model.CancelledBy = currentUser.UserId;
            // With the line above, this overwrites any canceller values sent in the body, so the
            // recorded canceller is always the token's user. The cancel time is taken on the
            // server in UTC.
            model.CancelledByUsername = currentUser.UserName;
            model.CancelledTime = DateTimeOffset.UtcNow;

            var result = await _transferPaymentBillService.Cancel(model);
            return Ok(result);
        }

        /// <summary>
        /// Hủy phiếu chuyển khoản (API đơn giản - backward compatibility)
        /// </summary>
        /// <param name="id">Id phiếu chuyển khoản</param>
        /// <returns>Kết quả hủy</returns>
        [HttpPost("Cancel/{id}")]
        [Authorize(Roles = "TransferPaymentBill.Cancel")]
        [Obsolete("Sử dụng Cancel([FromBody] CancelTransferPaymentBillModel model) thay thế")]
        public async Task<IActionResult> Cancel(int id)
        {
            // This legacy route takes only the id; a value of 0 or below is rejected before the
            // user is resolved. The Obsolete attribute does not stop the route from being served.
            if (id <= 0)
            {
                return BadRequest("ID hóa đơn không hợp lệ");
            }

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                return BadRequest("Không xác định được người dùng");
            }

            // This calls the service overload that takes the id and the user object, not a cancel
            // model, so no reason or timestamp is set here.
            var result = await _transferPaymentBillService.Cancel(id, currentUser);
            return Ok(result);
        }


        /// <summary>
        /// Duyệt phiếu chuyển khoản
        /// </summary>
        /// <param name="model">Model duyệt</param>
        /// <returns>Kết quả duyệt</returns>
        [HttpPost("Approve")]
        [Authorize(Roles = "TransferPaymentBill.Approve")]
        public async Task<IActionResult> Approve([FromBody] ApproveTransferPaymentBillModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                return Unauthorized();
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The approval model is passed as bound, and the user is supplied separately rather
            // than stamped onto the model.
            var result = await _transferPaymentBillService.Approve(model, currentUser);
            return Ok(result);
        }

        /// <summary>
        /// Xuất Excel phiếu chuyển khoản
        /// </summary>
        /// <param name="model">Model xuất Excel</param>
        /// <returns>Kết quả xuất Excel</returns>
        [HttpPost("ExportExcel")]
        [Authorize(Roles = "TransferPaymentBill.ExportExcel")]
        public async Task<IActionResult> ExportExcel([FromBody] TransferPaymentBillExcelExportModel model)
        {
            // The try covers user lookup, validation and the export call. Any exception becomes a
            // 500 whose body has the same result shape as a normal export, with Result.Error and a
            // message prefixed "Lỗi hệ thống: ".
            try
            {
                var currentUser = UserHelper.GetCurrentUser(User);
                if (currentUser == null)
                {
                    return Unauthorized("Không xác định được người dùng");
                }

                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // Thiết lập thông tin người dùng
                model.UpdatedBy = currentUser.UserId;
                model.UpdatedByUserName = currentUser.UserName;

                // The model reaches the service with UpdatedBy and UpdatedByUserName taken from
                // the token, overriding any values sent by the client.
                var result = await _transferPaymentBillExcelService.ExportTransferPaymentBillsAsync(model);
                // Only Result.Success maps to 200. Any other result returns 400 with the full
                // result object, so the service's message reaches the caller.
                if (result.Result == Lada.Framework.DTO.Result.Success)
                {
                    return Ok(result);
                }
                else
                {
                    return BadRequest(result);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new Soldevel.BackEnd.Infrastructures.DTO.Results.Finance.TransferPaymentBillExcelExportResult
                {
                    Result = Lada.Framework.DTO.Result.Error,
                    Message = "Lỗi hệ thống: " + ex.Message
                });
            }
        }

        /// <summary>
        /// Xuất Excel chi tiết phiếu chuyển khoản
        /// </summary>
        /// <param name="transferPaymentBillId">ID phiếu chuyển khoản</param>
        /// <param name="model">Model xuất Excel</param>
        /// <returns>Kết quả xuất Excel</returns>
        [HttpPost("ExportExcelDetail/{transferPaymentBillId}")]
        [Authorize(Roles = "TransferPaymentBill.ExportExcel")]
        public async Task<IActionResult> ExportExcelDetail(int transferPaymentBillId, [FromBody] TransferPaymentBillExcelExportModel model)
        {
            try
            {
                // The id check comes before the user check, so a request with id 0 and no user
                // gets 400 rather than 401.
                if (transferPaymentBillId <= 0)
                {
                    return BadRequest("ID phiếu chuyển khoản không hợp lệ");
                }

                var currentUser = UserHelper.GetCurrentUser(User);
                if (currentUser == null)
                {
                    return Unauthorized("Không xác định được người dùng");
                }

                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // Thiết lập thông tin người dùng
                model.UpdatedBy = currentUser.UserId;
                model.UpdatedByUserName = currentUser.UserName;

                // The route id selects the bill, and the body carries the export options.
                var result = await _transferPaymentBillExcelService.ExportTransferPaymentBillDetailAsync(transferPaymentBillId, model);

                if (result.Result == Lada.Framework.DTO.Result.Success)
                {

                    return Ok(result);
                }
                else
                {
                    return BadRequest(result);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new Soldevel.BackEnd.Infrastructures.DTO.Results.Finance.TransferPaymentBillExcelExportResult
                {
                    Result = Lada.Framework.DTO.Result.Error,
                    Message = "Lỗi hệ thống: " + ex.Message
                });
            }
        }
    }
}
