/*
 * Exposes reconciliation operations over HTTP: searching, reading, creating, confirming, marking
 * as transferred, cancelling, attaching transfer-proof images and exporting to Excel. Nearly every
 * action reads the caller from the request's claims through UserHelper.GetCurrentUser and answers
 * 400 when no user comes back; only GetTransferProof skips that lookup. Several actions then stamp
 * the caller's id and name onto the bound model before validating it. Excel exports go to the
 * Excel service and everything else to the reconciliation service, and the controller turns their
 * results into HTTP status codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Data.Domains.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Soldevel.BackEnd.Infrastructures.Services.Finances;

namespace Soldevel.BackEnd.Controllers.Finance
{
    /// <summary>
    /// The class-level [Authorize] requires an authenticated caller for every action. Each action's
    /// own [Authorize(Roles = ...)] adds a role check on top, and a comma-separated Roles list is
    /// met by holding any one of the listed roles.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class ReconciliationController : ControllerBase
    {
        /// <summary>
        /// Handles every action here except the two Excel exports.
        /// </summary>
        private readonly IReconciliationService _reconciliationService;
        /// <summary>
        /// The Services.Finance namespace is not among the usings (only Services.Finances is), so
        /// the interface is named in full here and in the constructor.
        /// </summary>
        private readonly Soldevel.BackEnd.Infrastructures.Services.Finance.IReconciliationExcelService _reconciliationExcelService;

        /// <summary>
        /// The services are the only collaborators; this controller holds no state between requests,
        /// so every action reads the caller from the request's claims each time.
        /// </summary>
        public ReconciliationController(IReconciliationService reconciliationService,
            Soldevel.BackEnd.Infrastructures.Services.Finance.IReconciliationExcelService reconciliationExcelService)
        {
            _reconciliationService = reconciliationService;
            _reconciliationExcelService = reconciliationExcelService;
        }

        /// <summary>
        /// Tìm kiếm khách hàng cần đối soát (càng gần ngày ký tuyến trước càng quan trọng)
        /// </summary>
        [HttpPost("SearchCustomersForReconciliation")]
        [Authorize(Roles = "Reconciliation.View")]
        public async Task<IActionResult> SearchCustomersForReconciliation([FromBody] SmartTableParam param)
        {
            // A null user means the claims did not yield a user. The controller answers 400 with a
            // message rather than 401, and the same pattern repeats in the actions below.
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                return BadRequest("Không xác định được người dùng");
            }

            // The SmartTableParam carries the table's paging and filter settings from the body,
            // and the caller's id goes alongside it. The response is returned with 200 as-is.
            var response = await _reconciliationService.SearchCustomersForReconciliation(param, currentUser.UserId);
            return Ok(response);
        }

        /// <summary>
        /// Tìm kiếm các đơn hàng có thể đối soát (Seller chưa thanh toán / NCC chưa chuyển)
        /// </summary>
        [HttpPost("SearchReconciliableOrders")]
        [Authorize(Roles = "Reconciliation.View")]
        public async Task<IActionResult> SearchReconciliableOrders([FromBody] SmartTableParam param, [FromQuery] ReconciliationType? reconciliationType = null)
        {
            // reconciliationType comes from the query string and is null when omitted. It is
            // passed to the service unchanged, so choosing what null means is left to the service.
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                return BadRequest("Không xác định được người dùng");
            }

            var response = await _reconciliationService.SearchReconciliableOrders(param, currentUser.UserId, reconciliationType);
            return Ok(response);
        }

        /// <summary>
        /// Tìm kiếm phiếu đối soát
        /// </summary>
        [HttpPost("Search")]
        [Authorize(Roles = "Reconciliation.View,Reconciliation.Confirm")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                return BadRequest("Không xác định được người dùng");
            }

            var response = await _reconciliationService.Search(param, currentUser.UserId);
            return Ok(response);
        }

        /// <summary>
        /// Lấy chi tiết phiếu đối soát
        /// </summary>
        [HttpGet("GetById")]
        [Authorize(Roles = "Reconciliation.View,Reconciliation.Confirm")]
        public async Task<IActionResult> GetById(int id)
        {
            // The id is checked before the user lookup, so GetById?id=0 gets 400 even for an
            // unidentified caller.
            if (id <= 0)
            {
                return BadRequest("ID đối soát không hợp lệ");
            }

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                return BadRequest("Không xác định được người dùng");
            }

            // The whole user object is passed here, not just the id. A null result from the
            // service becomes 404.
            var result = await _reconciliationService.GetById(id, currentUser);
            if (result == null)
            {
                return NotFound("Không tìm thấy đối soát");
            }

            return Ok(result);
        }

        /// <summary>
        /// Tạo phiếu đối soát mới
        /// </summary>
        [HttpPost("Create")]
        [Authorize(Roles = "Reconciliation.Create")]
        public async Task<IActionResult> Create([FromBody] CreateReconciliationModel model)
        {
            // Binding and data-annotation errors come back as the ModelState dictionary, before
            // any user lookup.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                return BadRequest("Không xác định được người dùng");
            }

            // The creator fields are overwritten from the claims, so values the client sent for
            // them are discarded. This happens before Validate, so any check Validate makes on
            // them sees the server-side values.
            model.CreatedBy = currentUser.UserId;
            model.CreatedByUsername = currentUser.UserName;

            // Validate returns messages that are joined with "; ". For example, two messages "A"
            // and "B" produce the 400 body "A; B". An empty collection lets creation go ahead.
            var validationErrors = model.Validate();
            if (validationErrors.Any())
            {
                return BadRequest(string.Join("; ", validationErrors));
            }

            // The service result is returned with 200 whatever it reports. No status check is made
            // here, unlike in UploadTransferProof and the exports.
            var result = await _reconciliationService.Create(model);
            return Ok(result);
        }

        /// <summary>
        /// Nút 3: Xác nhận đã đối soát
        /// </summary>
        [HttpPut("Confirm/{id}")]
        [Authorize(Roles = "Reconciliation.Confirm")]
        public async Task<IActionResult> Confirm(int id)
        {
            if (id <= 0)
            {
                return BadRequest("ID đối soát không hợp lệ");
            }

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                return BadRequest("Không xác định được người dùng");
            }

            // Confirm takes only the route id and the caller; no body is read.
            var result = await _reconciliationService.Confirm(id, currentUser);
            return Ok(result);
        }

        /// <summary>
        /// Nút 4: Đã chuyển tiền (có ảnh chứng từ)
        /// </summary>
        [HttpPut("UpdateTransferred")]
        [Authorize(Roles = "Reconciliation.Transfer")]
        public async Task<IActionResult> UpdateTransferred([FromBody] TransferReconciliationModel model)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                return BadRequest("Không xác định được người dùng");
            }

            // As in Create, the transferring user is set from the claims before Validate runs,
            // replacing anything sent in the body.
            model.TransferredBy = currentUser.UserId;
            model.TransferredByUsername = currentUser.UserName;

            var validationErrors = model.Validate();
            if (validationErrors.Any())
            {
                return BadRequest(string.Join("; ", validationErrors));
            }

            var result = await _reconciliationService.UpdateTransferred(model);
            return Ok(result);
        }

        /// <summary>
        /// Hủy phiếu đối soát
        /// </summary>
        [HttpPost("Cancel")]
        [Authorize(Roles = "Reconciliation.Cancel")]
        public async Task<IActionResult> Cancel([FromBody] CancelReconciliationModel model)
        {
            // Unlike Create and UpdateTransferred, there is no ModelState or Validate step here,
            // only this null check.
            if (model == null)
            {
                return BadRequest("Thông tin hủy đối soát không được để trống");
            }

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                return BadRequest("Không xác định được người dùng");
            }

            model.CancelledBy = currentUser.UserId;
            model.CancelledByUsername = currentUser.UserName;
            // The cancellation time is taken from the server clock in UTC, so the client's clock
            // or time zone plays no part.
            model.CancelledTime = DateTimeOffset.UtcNow;

            // This overload takes the model, with its stamped user and time. The legacy action
            // below calls the service overload that takes an id and the user object instead.
            var result = await _reconciliationService.Cancel(model);
            return Ok(result);
        }

        /// <summary>
        /// Hủy phiếu đối soát (Legacy method - giữ lại để tương thích)
        /// </summary>
        [HttpPut("Cancel/{id}")]
        [Authorize(Roles = "Reconciliation.Cancel")]
        [Obsolete("Sử dụng Cancel([FromBody] CancelReconciliationModel model) thay thế")]
        public async Task<IActionResult> Cancel(int id)
        {
            // Reached through PUT Cancel/{id}, which is a distinct route from POST Cancel.
            // [Obsolete] only produces compiler warnings for code that calls this method and does
            // not stop the endpoint from being routed.
            if (id <= 0)
            {
                return BadRequest("ID đối soát không hợp lệ");
            }

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                return BadRequest("Không xác định được người dùng");
            }

            var result = await _reconciliationService.Cancel(id, currentUser);
            return Ok(result);
        }

        /// <summary>
        /// Upload ảnh chứng từ chuyển tiền cho phiếu đối soát
        /// </summary>
        [HttpPost("UploadTransferProof/{reconciliationId}")]
        [Authorize(Roles = "Reconciliation.Transfer")]
        public async Task<IActionResult> UploadTransferProof(int reconciliationId, List<IFormFile> files)
        {
            // The checks run in this order: id, then files, then user. A request with id 0 and no
            // files therefore reports only the id error.
            if (reconciliationId <= 0)
            {
                return BadRequest("ID đối soát không hợp lệ");
            }

            // Files bind from the multipart form. A request without any file part gives an empty
            // or null list, and both are refused here.
            if (files == null || !files.Any())
            {
                return BadRequest("Vui lòng chọn ít nhất một file ảnh");
            }

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                return BadRequest("Không xác định được người dùng");
            }

            // Each image is stored as a media record linked to the reconciliation; an unknown
            // reconciliation or an image that can't be processed is refused.
            var result = await _reconciliationService.UploadTransferProof(reconciliationId, files, currentUser);
            // On failure, the whole result object becomes the 400 body. On success, only its
            // message is returned, wrapped in an anonymous object.
            if (result.Result != Lada.Framework.DTO.Result.Success)
            {
                return BadRequest(result);
            }

            return Ok(new { message = result.Message });
        }

        /// <summary>
        /// Lấy danh sách ảnh chứng từ chuyển tiền của phiếu đối soát
        /// </summary>
        [HttpGet("GetTransferProof/{reconciliationId}")]
        [Authorize(Roles = "Reconciliation.View")]
        public async Task<IActionResult> GetTransferProof(int reconciliationId)
        {
            // This action does no user lookup; the role check on the attribute is the only caller
            // requirement.
            if (reconciliationId <= 0)
            {
                return BadRequest("ID đối soát không hợp lệ");
            }

            // The stored proof images of the reconciliation, oldest upload first; an unknown id is 404.
            var result = await _reconciliationService.GetTransferProof(reconciliationId);
            if (result == null)
            {
                return NotFound("Không tìm thấy đối soát");
            }

            return Ok(result);
        }

        /// <summary>
        /// Export danh sách phiếu đối soát ra Excel
        /// </summary>
        [HttpPost("ExportExcel")]
        [Authorize(Roles = "Reconciliation.ExportExcel")]
        public async Task<IActionResult> ExportExcel([FromBody] ReconciliationExcelExportModel model)
        {
            // The try block covers the user lookup, validation and export. Any exception,
            // including one from the service, becomes a 500 whose body carries SystemError and the
            // exception's message.
            try
            {
                var currentUser = UserHelper.GetCurrentUser(User);
                if (currentUser == null)
                {
                    return BadRequest("Không xác định được người dùng");
                }

                // Here the user is resolved before ModelState is checked, the reverse of the order
                // in Create and UpdateTransferred.
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // Gán thông tin người dùng
                model.UpdatedBy = currentUser.UserId;
                model.UpdatedByUserName = currentUser.UserName;

                // The same result object is returned on both paths: 200 when it reports Success,
                // otherwise 400.
                var result = await _reconciliationExcelService.ExportReconciliationsAsync(model);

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
                // The 500 body uses the same result type as a normal export, so clients can read
                // Result and Message the same way in every case.
                return StatusCode(500, new ReconciliationExcelExportResult
                {
                    Result = Lada.Framework.DTO.Result.SystemError,
                    Message = "Lỗi hệ thống: " + ex.Message
                });
            }
        }

        /// <summary>
        /// Export chi tiết phiếu đối soát ra Excel
        /// </summary>
        [HttpPost("ExportExcelDetail/{reconciliationId}")]
        [Authorize(Roles = "Reconciliation.ExportExcel")]
        public async Task<IActionResult> ExportExcelDetail(int reconciliationId, [FromBody] ReconciliationExcelExportModel model)
        {
            try
            {
                // Because this check sits inside the try block, an invalid id still gets a plain
                // 400 and never reaches the catch.
                if (reconciliationId <= 0)
                {
                    return BadRequest("ID phiếu đối soát không hợp lệ");
                }

                var currentUser = UserHelper.GetCurrentUser(User);
                if (currentUser == null)
                {
                    return BadRequest("Không xác định được người dùng");
                }

                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // Gán thông tin người dùng
                model.UpdatedBy = currentUser.UserId;
                model.UpdatedByUserName = currentUser.UserName;

                // The reconciliation id comes from the route and is passed separately from the
                // body model. The model carries the export settings and the stamped user.
                var result = await _reconciliationExcelService.ExportReconciliationDetailAsync(reconciliationId, model);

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
                // As in ExportExcel, an exception is reported as a 500 with SystemError and the
                // exception's message appended to the fixed prefix.
                return StatusCode(500, new ReconciliationExcelExportResult
                {
                    Result = Lada.Framework.DTO.Result.SystemError,
                    Message = "Lỗi hệ thống: " + ex.Message
                });
            }
        }
    }
}
