/*
 * Serves Excel exports for reconciliation slips and COD transfer payment bills, and lets callers
 * download, list and delete the generated files. Each export action resolves the caller, stamps
 * the caller's id and name onto the request model, and hands the model to one of two injected
 * Excel services. On success, the reconciliation and transfer-bill exports fill in a DownloadUrl
 * that points back at this controller's Download route and carries only the file name. Download
 * and Delete then find that name by probing three folders under wwwroot/exports in a fixed order,
 * after IsPlainFileName has rejected names with path separators or dot segments. The file listing
 * scans the same three folders for .xlsx files.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.Services.Finance;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Finance
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class FinanceExcelExportController : ControllerBase
    {
        /// <summary>
        /// Handles both the reconciliation list export and the single-slip detail export.
        /// </summary>
        private readonly IReconciliationExcelService _reconciliationExcelService;
        /// <summary>
        /// Handles the transfer payment bill list and detail exports as well as the customer
        /// transferable orders export.
        /// </summary>
        private readonly ITransferPaymentBillExcelService _transferPaymentBillExcelService;

        public FinanceExcelExportController(
            IReconciliationExcelService reconciliationExcelService,
            ITransferPaymentBillExcelService transferPaymentBillExcelService)
        {
            _reconciliationExcelService = reconciliationExcelService;
            _transferPaymentBillExcelService = transferPaymentBillExcelService;
        }

        /// <summary>
        /// Xuất danh sách phiếu đối soát ra Excel
        /// </summary>
        [HttpPost("Reconciliation/Export")]
        [Authorize(Roles = "Reconciliation.ExportExcel")]
        public async Task<IActionResult> ExportReconciliations([FromBody] ReconciliationExcelExportModel model)
        {
            try
            {
                // Lấy thông tin user hiện tại
                var currentUser = UserHelper.GetCurrentUser(User);
                // A null user means the claims could not be turned into a user, so the action
                // returns 401 before the model is touched.
                if (currentUser == null)
                {
                    return Unauthorized("Không xác định được người dùng");
                }

                // Validate input
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // Thêm UpdatedBy vào model
                model.UpdatedBy = currentUser.UserId;
                // Together with UpdatedBy above, this replaces any audit values sent in the body
                // with the authenticated caller's.
                model.UpdatedByUserName = currentUser.UserName;

                // The service decides where the file goes, and the controller only reads Result,
                // FilePath and DownloadUrl from what it returns.
                var result = await _reconciliationExcelService.ExportReconciliationsAsync(model);

                // Nếu thành công, tạo download URL
                if (result.Result == Lada.Framework.DTO.Result.Success)
                {
                    // A DownloadUrl already set by the service is kept. Otherwise one is built
                    // from the file name alone: for example, a FilePath ending in
                    // exports/reconciliations/R_01.xlsx gives
                    // /api/FinanceExcelExport/Download/R_01.xlsx, which DownloadFile resolves by
                    // searching its folders. If FilePath is empty as well, the result goes out
                    // with no URL.
                    if (string.IsNullOrEmpty(result.DownloadUrl) && !string.IsNullOrEmpty(result.FilePath))
                    {
                        var fileName = Path.GetFileName(result.FilePath);
                        result.DownloadUrl = $"/api/FinanceExcelExport/Download/{fileName}";
                    }
                    return Ok(result);
                }
                else
                {
                    // Any non-Success result, including an error the service reports without
                    // throwing, is returned as a 400 with the service's result as the body.
                    return BadRequest(result);
                }
            }
            catch (Exception ex)
            {
                // The exception message is appended to the response text, so the client sees the
                // raw error wording.
                return StatusCode(500, new Soldevel.BackEnd.Infrastructures.DTO.Results.Finance.ReconciliationExcelExportResult
                {
                    Result = Lada.Framework.DTO.Result.Error,
                    Message = "Lỗi hệ thống: " + ex.Message
                });
            }
        }

        /// <summary>
        /// Xuất chi tiết phiếu đối soát ra Excel
        /// </summary>
        [HttpPost("Reconciliation/ExportDetail/{reconciliationId}")]
        [Authorize(Roles = "Reconciliation.ExportExcel")]
        public async Task<IActionResult> ExportReconciliationDetail(int reconciliationId, [FromBody] ReconciliationExcelExportModel model)
        {
            try
            {
                // Ids of zero or below are rejected before any user lookup or service call, and
                // the reply is a plain string body, not the result type.
                if (reconciliationId <= 0)
                {
                    return BadRequest("ID phiếu đối soát không hợp lệ");
                }

                // Lấy thông tin user hiện tại
                var currentUser = UserHelper.GetCurrentUser(User);
                if (currentUser == null)
                {
                    return Unauthorized("Không xác định được người dùng");
                }

                // Validate input
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // Thêm UpdatedBy vào model
                model.UpdatedBy = currentUser.UserId;
                model.UpdatedByUserName = currentUser.UserName;

                // The route id and the body model reach the service as separate arguments, and the
                // id is not copied into the model.
                var result = await _reconciliationExcelService.ExportReconciliationDetailAsync(reconciliationId, model);

                // Nếu thành công, tạo download URL
                if (result.Result == Lada.Framework.DTO.Result.Success)
                {
                    // Same URL fallback as the list export: the URL is built from the file name
                    // only, and only when the service left DownloadUrl empty.
                    if (string.IsNullOrEmpty(result.DownloadUrl) && !string.IsNullOrEmpty(result.FilePath))
                    {
                        var fileName = Path.GetFileName(result.FilePath);
                        result.DownloadUrl = $"/api/FinanceExcelExport/Download/{fileName}";
                    }
                    return Ok(result);
                }
                else
                {
                    return BadRequest(result);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new Soldevel.BackEnd.Infrastructures.DTO.Results.Finance.ReconciliationExcelExportResult
                {
                    Result = Lada.Framework.DTO.Result.Error,
                    Message = "Lỗi hệ thống: " + ex.Message
                });
            }
        }

        // ===== TRANSFER PAYMENT BILL EXPORT METHODS =====

        /// <summary>
        /// Xuất danh sách phiếu chuyển khoản COD ra Excel
        /// </summary>
        [HttpPost("TransferPaymentBill/Export")]
        [Authorize(Roles = "TransferPaymentBill.ExportExcel")]
        public async Task<IActionResult> ExportTransferPaymentBills([FromBody] TransferPaymentBillExcelExportModel model)
        {
            try
            {
                // Lấy thông tin user hiện tại
                var currentUser = UserHelper.GetCurrentUser(User);
                if (currentUser == null)
                {
                    return Unauthorized("Không xác định được người dùng");
                }

                // Validate input
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // Thêm UpdatedBy vào model
                model.UpdatedBy = currentUser.UserId;
                model.UpdatedByUserName = currentUser.UserName;

                // Same flow as the reconciliation export, delegated to the transfer payment bill
                // service, whose result carries the same Result, FilePath and DownloadUrl fields.
                var result = await _transferPaymentBillExcelService.ExportTransferPaymentBillsAsync(model);

                // Nếu thành công, tạo download URL
                if (result.Result == Lada.Framework.DTO.Result.Success)
                {
                    if (string.IsNullOrEmpty(result.DownloadUrl) && !string.IsNullOrEmpty(result.FilePath))
                    {
                        var fileName = Path.GetFileName(result.FilePath);
                        result.DownloadUrl = $"/api/FinanceExcelExport/Download/{fileName}";
                    }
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
        /// Xuất chi tiết phiếu chuyển khoản COD ra Excel
        /// </summary>
        [HttpPost("TransferPaymentBill/ExportDetail/{transferPaymentBillId}")]
        [Authorize(Roles = "TransferPaymentBill.ExportExcel")]
        public async Task<IActionResult> ExportTransferPaymentBillDetail(int transferPaymentBillId, [FromBody] TransferPaymentBillExcelExportModel model)
        {
            try
            {
                // Same id guard as the reconciliation detail export: zero or negative ids stop
                // here with a 400.
                if (transferPaymentBillId <= 0)
                {
                    return BadRequest("ID phiếu chuyển khoản không hợp lệ");
                }

                // Lấy thông tin user hiện tại
                var currentUser = UserHelper.GetCurrentUser(User);
                if (currentUser == null)
                {
                    return Unauthorized("Không xác định được người dùng");
                }

                // Validate input
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // Thêm UpdatedBy vào model
                model.UpdatedBy = currentUser.UserId;
                model.UpdatedByUserName = currentUser.UserName;

                var result = await _transferPaymentBillExcelService.ExportTransferPaymentBillDetailAsync(transferPaymentBillId, model);

                // Nếu thành công, tạo download URL
                if (result.Result == Lada.Framework.DTO.Result.Success)
                {
                    // Same URL fallback as the other exports, so the download route can later find
                    // the file by name in one of its folders.
                    if (string.IsNullOrEmpty(result.DownloadUrl) && !string.IsNullOrEmpty(result.FilePath))
                    {
                        var fileName = Path.GetFileName(result.FilePath);
                        result.DownloadUrl = $"/api/FinanceExcelExport/Download/{fileName}";
                    }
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
        /// Xuất Excel danh sách đơn hàng khách hàng ra Excel
        /// </summary>
        [HttpPost("TransferPaymentBill/ExportCustomerTransferableOrdersExcel")]
        [Authorize(Roles = "TransferPaymentBill.ExportCustomerTransferableOrdersExcel")]
        public async Task<IActionResult> ExportCustomerTransferableOrdersExcel([FromBody] CustomerTransferableOrdersExcelExportModel model)
        {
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

                // Thêm UpdatedBy vào model
                model.UpdatedBy = currentUser.UserId;
                model.UpdatedByUserName = currentUser.UserName;


                // No DownloadUrl fallback is applied here, so the client gets only what the
                // service put into the result.
                var result = await _transferPaymentBillExcelService.ExportCustomerTransferableOrdersAsync(model);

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
                // In this action an exception produces a 400 with the message prefixed, whereas
                // the other export actions answer with a 500.
                return BadRequest(new Soldevel.BackEnd.Infrastructures.DTO.Results.Finance.TransferPaymentBillExcelExportResult
                {
                    Result = Lada.Framework.DTO.Result.Error,
                    Message = "Lỗi khi xuất Excel: " + ex.Message
                });
            }
        }

        /// <summary>
        /// Download file Excel đã xuất
        /// </summary>
        [HttpGet("Download/{fileName}")]
        [Authorize(Roles = "Reconciliation.ExportExcel,TransferPaymentBill.ExportExcel,TransferPaymentBill.ExportCustomerTransferableOrdersExcel,CustomerReconciliationSlip.ExportExcel,Order.ExportExcel,Order.Export")]
        public async Task<IActionResult> DownloadFile(string fileName)
        {
            try
            {
                // A rejected name gets the same 404 as a missing file, and no path is ever built
                // from it.
                if (!IsPlainFileName(fileName))
                {
                    return NotFound("File không tồn tại");
                }

                // Kiểm tra file trong cả reconciliations và transfer-payment-bills folder
                var filePath = Path.Combine(
                    Directory.GetCurrentDirectory(), 
                    "wwwroot", 
                    "exports", 
                    "reconciliations", 
                    fileName
                );

                // The three candidate paths match the folders scanned by GetExportedFiles and
                // probed by DeleteFile, so any listed file can be downloaded.
                var transferFilePath = Path.Combine(
                    Directory.GetCurrentDirectory(), 
                    "wwwroot", 
                    "exports", 
                    "transfer-payment-bills", 
                    fileName
                );

                var paymentProposalFilePath = Path.Combine(
                    Directory.GetCurrentDirectory(), 
                    "wwwroot", 
                    "exports", 
                    fileName
                );

                // The probe order is reconciliations, then transfer-payment-bills, then the
                // exports root. When the same name exists in more than one folder, the first match
                // is the one served.
                string? actualFilePath = null;

                // Kiểm tra file tồn tại ở đâu
                if (System.IO.File.Exists(filePath))
                {
                    actualFilePath = filePath;
                }
                else if (System.IO.File.Exists(transferFilePath))
                {
                    actualFilePath = transferFilePath;
                }
                else if (System.IO.File.Exists(paymentProposalFilePath))
                {
                    actualFilePath = paymentProposalFilePath;
                }

                if (string.IsNullOrEmpty(actualFilePath))
                {
                    return NotFound("File không tồn tại");
                }

                // The whole file is read into memory before the response is sent.
                var fileBytes = await System.IO.File.ReadAllBytesAsync(actualFilePath);
                // The content type is always the .xlsx type, whatever extension the requested name
                // has.
                var contentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

                // Passing fileName sets the download name in the response, so the client saves the
                // file under the name it asked for.
                return File(fileBytes, contentType, fileName);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi khi download file: " + ex.Message);
            }
        }

        /// <summary>
        /// Lấy danh sách file đã xuất gần đây
        /// </summary>
        [HttpGet("Files")]
        [Authorize(Roles = "Reconciliation.ExportExcel,TransferPaymentBill.ExportExcel,TransferPaymentBill.ExportCustomerTransferableOrdersExcel,CustomerReconciliationSlip.ExportExcel,Order.ExportExcel,Order.Export")]
        public ActionResult<List<object>> GetExportedFiles()
        {
            try
            {
                // The third folder is the parent of the first two. GetFiles does not search
                // subfolders, so the files in the first two folders are not listed twice.
                var folderPaths = new[]
                {
                    Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "exports", "reconciliations"),
                    Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "exports", "transfer-payment-bills"),
                    Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "exports"),
                };
                var allFiles = new List<object>();
                foreach (var folder in folderPaths)
                {
                    // A missing folder is skipped, so an absent export folder simply adds nothing
                    // to the list.
                    if (Directory.Exists(folder))
                    {
                        // Each entry is an anonymous object, and FileType comes from the folder
                        // being scanned, not from the file itself.
                        var files = Directory.GetFiles(folder, "*.xlsx")
                            .Select(filePath => new
                            {
                                FileName = Path.GetFileName(filePath),
                                FileSize = new FileInfo(filePath).Length,
                                CreatedTime = System.IO.File.GetCreationTime(filePath),
                                DownloadUrl = $"/api/FinanceExcelExport/Download/{Path.GetFileName(filePath)}",
                                FileType = GetFileType(folder)
                            }).ToList();
                        allFiles.AddRange(files);
                    }
                }
                // Because the list holds object, dynamic is used to read CreatedTime back out of
                // the anonymous type. The newest files come first across all three folders.
                return Ok(allFiles.OrderByDescending(f => ((dynamic)f).CreatedTime).ToList());
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi khi lấy danh sách file: " + ex.Message);
            }
        }

        /// <summary>
        /// Xóa file đã xuất
        /// </summary>
        [HttpDelete("Delete/{fileName}")]
        [Authorize(Roles = "FinanceExcelExport.Delete")]
        public IActionResult DeleteFile(string fileName)
        {
            try
            {
                // Same name check as DownloadFile, with the same 404 response for rejected names.
                if (!IsPlainFileName(fileName))
                {
                    return NotFound("File không tồn tại");
                }

                var filePath = Path.Combine(
                    Directory.GetCurrentDirectory(), 
                    "wwwroot", 
                    "exports", 
                    "reconciliations", 
                    fileName
                );

                var transferFilePath = Path.Combine(
                    Directory.GetCurrentDirectory(), 
                    "wwwroot", 
                    "exports", 
                    "transfer-payment-bills", 
                    fileName
                );

                var paymentProposalFilePath = Path.Combine(
                    Directory.GetCurrentDirectory(), 
                    "wwwroot", 
                    "exports", 
                    fileName
                );

                // Only the first match in the same probe order as DownloadFile is deleted, so a
                // file with the same name in a later folder stays.
                string? actualFilePath = null;

                // Kiểm tra file tồn tại ở đâu
                if (System.IO.File.Exists(filePath))
                {
                    actualFilePath = filePath;
                }
                else if (System.IO.File.Exists(transferFilePath))
                {
                    actualFilePath = transferFilePath;
                }
                else if (System.IO.File.Exists(paymentProposalFilePath))
                {
                    actualFilePath = paymentProposalFilePath;
                }

                if (string.IsNullOrEmpty(actualFilePath))
                {
                    return NotFound("File không tồn tại");
                }

                System.IO.File.Delete(actualFilePath);
                return Ok(new { Message = "Xóa file thành công" });
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi khi xóa file: " + ex.Message);
            }
        }

        /// <summary>
        /// Accepts only a bare file name: not empty or whitespace, not . or .., no characters
        /// invalid in file names, no forward or back slash, and unchanged by Path.GetFileName. For
        /// example, report.xlsx passes, while ../report.xlsx and sub/report.xlsx fail on the slash
        /// check.
        /// </summary>
        private static bool IsPlainFileName(string fileName)
        {
            return !string.IsNullOrWhiteSpace(fileName)
                && fileName != "."
                && fileName != ".."
                && fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && fileName.IndexOfAny(new[] { '/', '\\' }) < 0
                && string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Classifies a folder by substring match on its full path: a path containing
        /// reconciliations gets the reconciliation slip label, one containing
        /// transfer-payment-bills gets the transfer slip label, and anything else gets the other
        /// label. The reconciliations test runs first.
        /// </summary>
        private string GetFileType(string folderPath)
        {
            if (folderPath.Contains("reconciliations")) return "Phiếu đối soát";
            if (folderPath.Contains("transfer-payment-bills")) return "Phiếu chuyển khoản";
            return "Khác";
        }
    }
} 
