/*
 * Exposes HTTP endpoints for customer reconciliation slips: a per-customer overview, the orders a
 * customer can reconcile, creating, searching, reading, approving, rejecting and completing slips,
 * reading slip logs, uploading proof images and three Excel exports. Each action resolves the
 * caller with UserHelper.GetCurrentUser and passes either its UserId or the whole user object to
 * the slip service. It then returns the service result directly or wraps it in Ok with a fixed
 * message. The three exports share one sequence: check the user and ModelState, stamp the caller
 * onto the export model, run model.Validate, call the Excel service, then derive a DownloadUrl
 * when only a FilePath came back.
 */
using System.IO;
using System.Threading.Tasks;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;
using Soldevel.BackEnd.Infrastructures.Services.Finance;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Finance
{
    /// <summary>
    /// Routes resolve to api/CustomerReconciliationSlip/{action template}. The class-level
    /// Authorize requires a signed-in user, and each action's Roles list adds a check that any one
    /// listed role satisfies.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class CustomerReconciliationSlipController : ControllerBase
    {
        private readonly ICustomerReconciliationSlipService _service;
        private readonly IUserService _userService;
        private readonly ICustomerReconciliationSlipExcelService _excelService;

        /// <summary>
        /// All three services come from dependency injection, and the controller holds no other
        /// state, so each request works only with these services and its own User.
        /// </summary>
        public CustomerReconciliationSlipController(
            ICustomerReconciliationSlipService service,
            IUserService userService,
            ICustomerReconciliationSlipExcelService excelService)
        {
            _service = service;
            _userService = userService;
            _excelService = excelService;
        }

        /// <summary>
        /// Lấy danh sách tổng hợp theo khách hàng
        /// </summary>
        [HttpPost("GetCustomersOverview")]
        [Authorize(Roles = "CustomerReconciliationSlip.View,CustomerReconciliationSlip.Create,Founder")]
        public async Task<SmartTableResult<Infrastructures.DTO.Items.Finance.CustomerTransferPaymentSummaryItem>> GetCustomersOverview([FromBody] SmartTableParam param)
        {
            // The caller's UserId is sent with the SmartTable paging and filter parameters, and
            // the service builds the per-customer summary page that is returned unchanged.
            var currentUser = UserHelper.GetCurrentUser(User);
            return await _service.GetCustomersOverviewAsync(param, currentUser.UserId);
        }

        /// <summary>
        /// Lấy chi tiết tất cả đơn hàng có thể tạo phiếu đối soát của khách hàng
        /// </summary>
        [HttpGet("GetReconciliableOrders")]
        [Authorize(Roles = "CustomerReconciliationSlip.View,CustomerReconciliationSlip.Create,Founder")]
        public async Task<System.Collections.Generic.List<Infrastructures.DTO.Items.Finance.CustomerReconciliationSlipDetailItem>> GetReconciliableOrders(int customerId)
        {
            // customerId has no route placeholder or body attribute, so it binds from the query
            // string; the caller's UserId goes along with it.
            var currentUser = UserHelper.GetCurrentUser(User);
            return await _service.GetReconciliableOrdersAsync(customerId, currentUser.UserId);
        }

        /// <summary>
        /// Tạo phiếu đối soát mới
        /// </summary>
        [HttpPost("Create")]
        [Authorize(Roles = "CustomerReconciliationSlip.Create,Founder")]
        public async Task<IActionResult> Create([FromForm] CreateCustomerReconciliationSlipModel model)
        {
            // The user is checked before model validation, so a caller who cannot be resolved gets
            // 401 even when the form is also invalid.
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
                return Unauthorized();
            
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // The whole user object goes to the service, and the new slip id it returns is echoed
            // back as Id next to the success message.
            var slipId = await _service.CreateSlipAsync(model, currentUser);
            return Ok(new { Id = slipId, Message = "Tạo phiếu thành công" });
        }

        /// <summary>
        /// Lấy danh sách phiếu đối soát
        /// </summary>
        [HttpPost("Search")]
        [Authorize(Roles = "CustomerReconciliationSlip.View,Founder")]
        public async Task<SmartTableResult<Infrastructures.DTO.Items.Finance.CustomerReconciliationSlipItem>> Search([FromBody] SmartTableParam param)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            // Unlike the overview and reconcilable-order lists, slip search accepts only View or
            // Founder, so the Create role alone is not enough here.
            return await _service.GetSlipsAsync(param, currentUser.UserId);
        }

        /// <summary>
        /// Lấy chi tiết một phiếu đối soát
        /// </summary>
        [HttpGet("GetById/{id}")]
        [Authorize(Roles = "CustomerReconciliationSlip.View,Founder")]
        public async Task<CustomerReconciliationSlipResult> GetById(int id)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            // The service result is returned as is, with no 404 mapping here; ExportExcelDetail
            // reuses this same call to test whether a slip exists for the caller.
            return await _service.GetSlipByIdAsync(id, currentUser.UserId);
        }

        /// <summary>
        /// Duyệt phiếu
        /// </summary>
        [HttpPut("Approve/{id}")]
        [Authorize(Roles = "CustomerReconciliationSlip.Approve,Founder")]
        public async Task<IActionResult> Approve(int id)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            // Approve is a PUT with the id in the route, while Reject and Complete are POSTs with
            // a body model; the fixed message is sent only once the service call finishes without
            // throwing.
            await _service.ApproveSlipAsync(id, currentUser);
            return Ok(new { Message = "Duyệt phiếu thành công" });
        }

        /// <summary>
        /// Từ chối phiếu
        /// </summary>
        [HttpPost("Reject")]
        [Authorize(Roles = "CustomerReconciliationSlip.Reject,Founder")]
        public async Task<IActionResult> Reject([FromBody] RejectCustomerReconciliationSlipModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            // The controller adds only the caller; any checks on the reject model beyond binding
            // happen in the service.
            await _service.RejectSlipAsync(model, currentUser);
            return Ok(new { Message = "Từ chối phiếu thành công" });
        }

        /// <summary>
        /// Xác nhận thanh toán
        /// </summary>
        [HttpPost("Complete")]
        [Authorize(Roles = "CustomerReconciliationSlip.Complete,Founder")]
        public async Task<IActionResult> Complete([FromBody] CompleteCustomerReconciliationSlipModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            // Payment confirmation has its own Complete role, separate from Approve and Reject.
            await _service.CompleteSlipAsync(model, currentUser);
            return Ok(new { Message = "Xác nhận thanh toán thành công" });
        }

        /// <summary>
        /// Lấy log lịch sử của phiếu đối soát
        /// </summary>
        [HttpGet("GetLogs/{id}")]
        [Authorize(Roles = "CustomerReconciliationSlip.View,Founder")]
        public async Task<System.Collections.Generic.List<Infrastructures.DTO.Items.Finance.CustomerReconciliationLogItem>> GetLogs(int id)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            // Logs are read by slip id together with the caller's UserId.
            return await _service.GetSlipLogsAsync(id, currentUser.UserId);
        }

        /// <summary>
        /// Upload ảnh chứng từ
        /// </summary>
        [HttpPost("UploadProofImages/{id}")]
        [Authorize(Roles = "CustomerReconciliationSlip.Create,Founder")]
        public async Task<IActionResult> UploadProofImages(int id, [FromForm] System.Collections.Generic.List<IFormFile> files)
        {
            // files binds from the multipart form field named files, and an empty list is passed
            // to the service as it is.
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
                return Unauthorized();

            // Uploading proof images uses the Create role, not Approve or Complete.
            await _service.UploadProofImagesAsync(id, files, currentUser);
            return Ok(new { Message = "Upload ảnh chứng từ thành công" });
        }

        /// <summary>
        /// Xuất Excel dữ liệu phiếu đối soát khách hàng
        /// </summary>
        [HttpPost("ExportExcel")]
        [Authorize(Roles = "CustomerReconciliationSlip.ExportExcel,Founder")]
        public async Task<IActionResult> ExportExcel([FromBody] CustomerReconciliationSlipExcelExportModel model)
        {
            // The try block covers every step, so an exception from user lookup, validation or
            // export becomes a 500 carrying a FAIL result whose Message includes the exception
            // text.
            try
            {
                // Lấy thông tin người dùng hiện tại
                var currentUser = Lada.Framework.Infrastructures.Helpers.UserHelper.GetCurrentUser(User);
                if (currentUser == null)
                    return Unauthorized("Không xác định được người dùng");

                // Kiểm tra model hợp lệ
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);

                // Thiết lập thông tin người dùng
                model.UpdatedBy = currentUser.UserId;
                // UpdatedBy and UpdatedByUserName are always overwritten from the caller, so
                // values sent in the body for these fields never reach the export.
                model.UpdatedByUserName = currentUser.UserName;

                // Kiểm tra model validation
                var validationErrors = model.Validate();
                // Validate runs after the caller is stamped, and its messages are joined with ";
                // ", so errors "A" and "B" produce the body "A; B".
                if (validationErrors.Any())
                    return BadRequest(string.Join("; ", validationErrors));

                // The summary export gets the caller's UserId as a separate argument as well as
                // inside the model.
                var result = await _excelService.ExportCustomerReconciliationSlipsAsync(currentUser.UserId, model);
                
                // Nếu có FilePath nhưng chưa có DownloadUrl, tự động tạo
                if (result.Result == Lada.Framework.DTO.Result.SUCCESS && 
                    string.IsNullOrEmpty(result.DownloadUrl) && 
                    !string.IsNullOrEmpty(result.FilePath))
                {
                    // Path.GetFileName keeps only the last path segment, so a FilePath of
                    // exports/slips_1.xlsx gives DownloadUrl
                    // /api/FinanceExcelExport/Download/slips_1.xlsx; a DownloadUrl already set by
                    // the service is kept.
                    var fileName = Path.GetFileName(result.FilePath);
                    result.DownloadUrl = $"/api/FinanceExcelExport/Download/{fileName}";
                }
                
                // Any Result other than SUCCESS returns 400 with the whole result object as the
                // body.
                if (result.Result == Lada.Framework.DTO.Result.SUCCESS)
                    return Ok(result);
                else
                    return BadRequest(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new CustomerReconciliationSlipExcelExportResult
                {
                    Result = Lada.Framework.DTO.Result.FAIL,
                    Message = $"Lỗi hệ thống: {ex.Message}"
                });
            }
        }

        /// <summary>
        /// Xuất Excel chi tiết một phiếu đối soát với tất cả items
        /// </summary>
        [HttpPost("ExportExcelDetail/{slipId}")]
        [Authorize(Roles = "CustomerReconciliationSlip.ExportExcel,Founder")]
        public async Task<IActionResult> ExportExcelDetail(int slipId, [FromBody] CustomerReconciliationSlipExcelExportModel model)
        {
            try
            {
                // The id check comes first, so a slipId of 0 or below returns 400 before the user
                // is looked up.
                if (slipId <= 0)
                    return BadRequest("ID phiếu đối soát không hợp lệ");

                // Lấy thông tin người dùng hiện tại
                var currentUser = Lada.Framework.Infrastructures.Helpers.UserHelper.GetCurrentUser(User);
                if (currentUser == null)
                    return Unauthorized("Không xác định được người dùng");

                // Kiểm tra model hợp lệ
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);

                // Thiết lập thông tin người dùng
                model.UpdatedBy = currentUser.UserId;
                model.UpdatedByUserName = currentUser.UserName;

                // Kiểm tra model validation
                var validationErrors = model.Validate();
                if (validationErrors.Any())
                    return BadRequest(string.Join("; ", validationErrors));

                // Kiểm tra slip có tồn tại và có quyền xem không
                var slipResult = await _service.GetSlipByIdAsync(slipId, currentUser.UserId);
                // The slip is read with the caller's UserId, and a null result or a null Slip
                // becomes 404 before any file is produced.
                if (slipResult == null || slipResult.Slip == null)
                    return NotFound("Không tìm thấy phiếu đối soát");

                // Only Rejected slips are refused with 400; a slip in any other status may be
                // exported.
                if (slipResult.Slip.Status == Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlipStatus.Rejected)
                    return BadRequest("Không thể xuất Excel cho phiếu đối soát đã bị từ chối");

                // This call receives only the slip id and the model, so the lookup above is the
                // only step here that pairs this slip with the caller's UserId.
                var result = await _excelService.ExportCustomerReconciliationSlipDetailAsync(slipId, model);
                
                // Nếu có FilePath nhưng chưa có DownloadUrl, tự động tạo
                if (result.Result == Lada.Framework.DTO.Result.SUCCESS && 
                    string.IsNullOrEmpty(result.DownloadUrl) && 
                    !string.IsNullOrEmpty(result.FilePath))
                {
                    var fileName = Path.GetFileName(result.FilePath);
                    result.DownloadUrl = $"/api/FinanceExcelExport/Download/{fileName}";
                }
                
                if (result.Result == Lada.Framework.DTO.Result.SUCCESS)
                    return Ok(result);
                else
                    return BadRequest(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new CustomerReconciliationSlipExcelExportResult
                {
                    Result = Lada.Framework.DTO.Result.FAIL,
                    Message = $"Lỗi hệ thống: {ex.Message}"
                });
            }
        }

        /// <summary>
        /// Xuất Excel cho tất cả đơn hàng có thể tạo phiếu đối soát của khách hàng
        /// </summary>
        [HttpPost("ExportReconciliableOrders/{customerId}")]
        [Authorize(Roles = "CustomerReconciliationSlip.ExportExcel,Founder")]
        public async Task<IActionResult> ExportReconciliableOrders(int customerId, [FromBody] CustomerReconciliationSlipExcelExportModel model)
        {
            try
            {
                // A customerId of 0 or below returns 400 before the user lookup; unlike the detail
                // export, no existence check on the customer happens here.
                if (customerId <= 0)
                    return BadRequest("ID khách hàng không hợp lệ");

                // Lấy thông tin người dùng hiện tại
                var currentUser = Lada.Framework.Infrastructures.Helpers.UserHelper.GetCurrentUser(User);
                if (currentUser == null)
                    return Unauthorized("Không xác định được người dùng");

                // Kiểm tra model hợp lệ
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);

                // Thiết lập thông tin người dùng
                model.UpdatedBy = currentUser.UserId;
                model.UpdatedByUserName = currentUser.UserName;

                // Kiểm tra model validation
                var validationErrors = model.Validate();
                if (validationErrors.Any())
                    return BadRequest(string.Join("; ", validationErrors));

                // Both the customer id and the caller's UserId are passed to the Excel service
                // with the stamped model.
                var result = await _excelService.ExportReconciliableOrdersAsync(customerId, currentUser.UserId, model);
                
                // Nếu có FilePath nhưng chưa có DownloadUrl, tự động tạo
                if (result.Result == Lada.Framework.DTO.Result.SUCCESS && 
                    string.IsNullOrEmpty(result.DownloadUrl) && 
                    !string.IsNullOrEmpty(result.FilePath))
                {
                    // The same FilePath-to-DownloadUrl rule as in the other exports applies, e.g.
                    // orders.xlsx gives /api/FinanceExcelExport/Download/orders.xlsx.
                    var fileName = Path.GetFileName(result.FilePath);
                    result.DownloadUrl = $"/api/FinanceExcelExport/Download/{fileName}";
                }
                
                if (result.Result == Lada.Framework.DTO.Result.SUCCESS)
                    return Ok(result);
                else
                    return BadRequest(result);
            }
            catch (Exception ex)
            {
                // Any exception is mapped to the same 500 FAIL result that the other two exports
                // use.
                return StatusCode(500, new CustomerReconciliationSlipExcelExportResult
                {
                    Result = Lada.Framework.DTO.Result.FAIL,
                    Message = $"Lỗi hệ thống: {ex.Message}"
                });
            }
        }
    }
}
