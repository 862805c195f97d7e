/*
 * Turns a set of order ids or order codes into an Excel workbook, and serves those workbooks back.
 * The three POST actions follow the same path: they resolve the current user, check the input,
 * stamp the user's id and name onto an export model and pass it to the export service. On success
 * they add a download URL built from the returned file path, answer any other status with 400 and
 * turn exceptions into 500. The two GET actions work on the wwwroot/exports folder under the
 * process's current directory, listing its .xlsx files or returning one by name.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;
using Soldevel.BackEnd.Infrastructures.Services.Finance;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Finance
{
    /// <summary>
    /// The class-level Authorize makes every action require an authenticated caller, and the route
    /// resolves to api/ExportOrder from the class name.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class ExportOrderController : ControllerBase
    {
        /// <summary>
        /// The only source of export results; every POST action hands its model to this service and
        /// reads Result and FilePath from what comes back.
        /// </summary>
        private readonly IExportOrderService _exportOrderService;
        private readonly IUserService _userService;

        public ExportOrderController(
            IExportOrderService exportOrderService,
            IUserService userService)
        {
            _exportOrderService = exportOrderService;
            _userService = userService;
        }

        /// <summary>
        /// Export thông tin đơn hàng ra file Excel
        /// </summary>
        /// <param name="model">Danh sách OrderId hoặc OrderCode cần export</param>
        /// <returns>Kết quả export kèm đường dẫn tải file</returns>
        [HttpPost("export")]
        public async Task<ActionResult<ExportOrderResult>> ExportOrders([FromBody] ExportOrderModel model)
        {
            try
            {
                // Lấy thông tin user hiện tại
                var currentUser = UserHelper.GetCurrentUser(User);
                // The user check runs before any body check, so a request with no usable user gets
                // 401 even when its body is also null or empty.
                if (currentUser == null)
                    return Unauthorized("Không thể xác định người dùng hiện tại");

                // Kiểm tra model hợp lệ
                if (model == null)
                {
                    return BadRequest("Dữ liệu đầu vào không hợp lệ");
                }

                // Kiểm tra phải có ít nhất OrderIds hoặc OrderCodes
                if ((model.OrderIds == null || !model.OrderIds.Any()) &&
                    (model.OrderCodes == null || !model.OrderCodes.Any()))
                {
                    // One list may be null or empty as long as the other has an entry; only when
                    // both lack entries is the request rejected here, before the service is
                    // called.
                    return BadRequest("Vui lòng cung cấp danh sách OrderId hoặc OrderCode");
                }

                // Gán thông tin user
                model.UpdatedBy = currentUser.UserId;
                // The identity from the request overwrites any UpdatedBy values sent in the body.
                model.UpdatedByUserName = currentUser.UserName;

                // Gọi service export (tạo file Excel thật)
                var result = await _exportOrderService.ExportOrdersToExcelAsync(model);

                // Thêm URL để download file
                if (result.Result == Lada.Framework.DTO.Result.Success && !string.IsNullOrEmpty(result.FilePath))
                {
                    var fileName = Path.GetFileName(result.FilePath);
                    // Only the name part of the service's path is kept, so a FilePath such as
                    // C:\app\wwwroot\exports\Orders.xlsx gives the site-relative URL
                    // /exports/Orders.xlsx.
                    result.DownloadUrl = $"/exports/{fileName}";
                }

                if (result.Result == Lada.Framework.DTO.Result.Success)
                {
                    return Ok(result);
                }
                else
                {
                    // Every status other than Success, whatever message the service set, becomes
                    // 400 and carries the whole result object.
                    return BadRequest(result);
                }
            }
            catch (Exception ex)
            {
                // An exception returns an ExportOrderResult in Error state with the exception
                // message, so clients get the same shape as a normal reply.
                return StatusCode(500, new ExportOrderResult
                {
                    Result = Lada.Framework.DTO.Result.Error,
                    Message = $"Lỗi hệ thống: {ex.Message}"
                });
            }
        }

        /// <summary>
        /// Export đơn hàng theo danh sách OrderId
        /// </summary>
        /// <param name="orderIds">Danh sách OrderId</param>
        /// <returns>Kết quả export kèm đường dẫn tải file</returns>
        [HttpPost("export-by-ids")]
        public async Task<ActionResult<ExportOrderResult>> ExportOrdersByIds([FromBody] List<int> orderIds)
        {
            try
            {
                // Lấy thông tin user hiện tại
                var currentUser = UserHelper.GetCurrentUser(User);
                if (currentUser == null)
                    return Unauthorized("Không thể xác định người dùng hiện tại");

                // A null or empty body is rejected here, after the user check, so the service only
                // ever receives a non-empty id list from this action.
                if (orderIds == null || !orderIds.Any())
                {
                    return BadRequest("Danh sách OrderId không được để trống");
                }

                // The file name uses local server time down to the second (yyyyMMdd_HHmmss), so
                // requests within the same second produce the same name. Only OrderIds is set,
                // leaving OrderCodes null.
                var model = new ExportOrderModel
                {
                    OrderIds = orderIds,
                    FileName = $"DanhSachDonHang_Ids_{DateTime.Now:yyyyMMdd_HHmmss}",
                    UpdatedBy = currentUser.UserId,
                    UpdatedByUserName = currentUser.UserName
                };

                // This calls the same service method as the general endpoint, so the download URL
                // and status handling below match it.
                var result = await _exportOrderService.ExportOrdersToExcelAsync(model);

                // Thêm URL để download file
                if (result.Result == Lada.Framework.DTO.Result.Success && !string.IsNullOrEmpty(result.FilePath))
                {
                    var fileName = Path.GetFileName(result.FilePath);
                    result.DownloadUrl = $"/exports/{fileName}";
                }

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
                return StatusCode(500, new ExportOrderResult
                {
                    Result = Lada.Framework.DTO.Result.Error,
                    Message = $"Lỗi hệ thống: {ex.Message}"
                });
            }
        }

        /// <summary>
        /// Export đơn hàng theo danh sách OrderCode
        /// </summary>
        /// <param name="orderCodes">Danh sách OrderCode</param>
        /// <returns>Kết quả export kèm đường dẫn tải file</returns>
        [HttpPost("export-by-codes")]
        public async Task<ActionResult<ExportOrderResult>> ExportOrdersByCodes([FromBody] List<string> orderCodes)
        {
            try
            {
                // Lấy thông tin user hiện tại
                var currentUser = UserHelper.GetCurrentUser(User);
                if (currentUser == null)
                    return Unauthorized("Không thể xác định người dùng hiện tại");

                if (orderCodes == null || !orderCodes.Any())
                {
                    return BadRequest("Danh sách OrderCode không được để trống");
                }

                // This mirrors the id variant, but sets only OrderCodes and uses the Codes
                // file-name prefix.
                var model = new ExportOrderModel
                {
                    OrderCodes = orderCodes,
                    FileName = $"DanhSachDonHang_Codes_{DateTime.Now:yyyyMMdd_HHmmss}",
                    UpdatedBy = currentUser.UserId,
                    UpdatedByUserName = currentUser.UserName
                };

                var result = await _exportOrderService.ExportOrdersToExcelAsync(model);

                // Thêm URL để download file
                if (result.Result == Lada.Framework.DTO.Result.Success && !string.IsNullOrEmpty(result.FilePath))
                {
                    var fileName = Path.GetFileName(result.FilePath);
                    result.DownloadUrl = $"/exports/{fileName}";
                }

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
                return StatusCode(500, new ExportOrderResult
                {
                    Result = Lada.Framework.DTO.Result.Error,
                    Message = $"Lỗi hệ thống: {ex.Message}"
                });
            }
        }

        /// <summary>
        /// Download file Excel đã export
        /// </summary>
        /// <param name="fileName">Tên file cần download</param>
        /// <returns>File Excel</returns>
        [HttpGet("download/{fileName}")]
        [Authorize(Roles = "Order.ExportExcel,Order.Export")]
        public async Task<IActionResult> DownloadFile(string fileName)
        {
            try
            {
                // GetFullPath normalizes the folder path, so it can be compared character by
                // character with the resolved file path below.
                var exportPath = Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "exports"));
                // Resolving the combined path collapses segments such as "..", so the containment
                // check sees where the name really points.
                var filePath = Path.GetFullPath(Path.Combine(exportPath, fileName));

                // The resolved path must start with the exports folder plus a separator. For
                // example, "../other.xlsx" resolves to wwwroot/other.xlsx and fails the check.
                // Appending the separator also rejects a sibling folder such as "exports2", which
                // would pass a bare prefix test.
                if (!filePath.StartsWith(exportPath + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                {
                    // A path outside the folder gets the same 404 text as a missing file, so the
                    // two cases look alike to the caller.
                    return NotFound("File không tồn tại");
                }
                
                if (!System.IO.File.Exists(filePath))
                {
                    return NotFound("File không tồn tại");
                }

                // The whole file is read into memory, then returned with the standard .xlsx MIME
                // type and the requested name as the download name.
                var fileBytes = await System.IO.File.ReadAllBytesAsync(filePath);
                var contentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

                return File(fileBytes, contentType, fileName);
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Lỗi khi download file: {ex.Message}");
            }
        }

        /// <summary>
        /// Lấy danh sách file đã export
        /// </summary>
        /// <returns>Danh sách file</returns>
        [HttpGet("files")]
        [Authorize(Roles = "Order.ExportExcel,Order.Export")]
        public async Task<ActionResult<List<object>>> GetExportedFiles()
        {
            try
            {
                // The folder path is built the same way as in DownloadFile. If the folder is
                // missing, the action returns an empty list rather than an error.
                var exportPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "exports");
                
                if (!Directory.Exists(exportPath))
                {
                    return Ok(new List<object>());
                }

                // Only .xlsx files directly in the folder are listed, newest creation time first.
                // Each DownloadUrl points to the DownloadFile action rather than to the static
                // /exports path that the POST actions return.
                var files = Directory.GetFiles(exportPath, "*.xlsx")
                    .Select(filePath => new
                    {
                        FileName = Path.GetFileName(filePath),
                        FileSize = new FileInfo(filePath).Length,
                        CreatedTime = System.IO.File.GetCreationTime(filePath),
                        DownloadUrl = $"/api/ExportOrder/download/{Path.GetFileName(filePath)}"
                    })
                    .OrderByDescending(f => f.CreatedTime)
                    .ToList();

                return Ok(files);
            }
            catch (Exception ex)
            {
                // Exceptions from file-system access while listing become 500 with a plain message
                // string rather than a result object.
                return StatusCode(500, $"Lỗi khi lấy danh sách file: {ex.Message}");
            }
        }
    }
}
