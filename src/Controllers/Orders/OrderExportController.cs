/*
 * Provides order report export endpoints. Four POST actions either take a model or build an
 * OrderExportModel from a list of order ids or codes. Each stamps the current user onto the model
 * and calls IOrderExportService, which produces the file and returns an OrderExportResult. On
 * Success the controller turns the result's FilePath into a download URL. Any other result is
 * returned as 400, and an exception becomes a 500 whose body has the same result shape with
 * SystemError. Separate GET actions list the service's templates, and read the wwwroot/exports
 * folder directly to list the .xlsx files there and stream one back.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Orders;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.Orders.Exports;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;

namespace Soldevel.BackEnd.Controllers.Orders
{
    /// <summary>
    /// Controller xử lý chức năng xuất báo cáo Order
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize] // Yêu cầu đăng nhập
    public class OrderExportController : ControllerBase
    {
        /// <summary>
        /// Checks template support, runs every export and supplies the template list.
        /// </summary>
        private readonly IOrderExportService _orderExportService;
        private readonly IUserService _userService;

        public OrderExportController(
            IOrderExportService orderExportService,
            IUserService userService)
        {
            _orderExportService = orderExportService;
            _userService = userService;
        }

        /// <summary>
        /// API xuất báo cáo Order với template cụ thể
        /// </summary>
        /// <param name="model">Model chứa thông tin xuất báo cáo</param>
        /// <returns>Kết quả xuất báo cáo</returns>
        [HttpPost("export")]
        public async Task<ActionResult<OrderExportResult>> ExportOrders([FromBody] OrderExportModel model)
        {
            // The try wraps the whole action, so a failure in the service or in building the URL
            // ends in the 500 branch below.
            try
            {
                // Lấy thông tin user hiện tại theo chuẩn Framework
                var currentUser = UserHelper.GetCurrentUser(User);
                if (currentUser == null)
                {
                    // Returns 401 when no user can be read from the claims, even though the
                    // class-level [Authorize] already requires a login.
                    return Unauthorized("Không thể xác định người dùng hiện tại");
                }

                // Validate input
                if (model == null)
                {
                    return BadRequest("Dữ liệu đầu vào không hợp lệ");
                }

                // Kiểm tra template có được hỗ trợ không
                if (!_orderExportService.IsTemplateSupported(model.TemplateType))
                {
                    // The template is checked before any user data is stamped or export work
                    // starts; the message uses the model's own template name.
                    return BadRequest($"Template {model.GetTemplateTypeName()} chưa được hỗ trợ");
                }

                // Gán thông tin user hiện tại
                model.UpdatedBy = currentUser.UserId;
                model.UpdatedByUserName = currentUser.UserName;

                // Gọi service xuất báo cáo
                var result = await _orderExportService.ExportOrdersAsync(model);

                // Only Result.Success counts as success; any other value returns 400 with the
                // whole result, so the client still sees the service's message.
                if (result.Result == Lada.Framework.DTO.Result.Success)
                {
                    // Tạo download URL
                    if (!string.IsNullOrEmpty(result.FilePath))
                    {
                        // Keeps only the file name and drops the server directory. For example, a
                        // FilePath ending in exports/report.xlsx gives "/exports/report.xlsx", a
                        // static path. By contrast, GetExportedFiles builds its URLs through the
                        // download action.
                        var fileName = Path.GetFileName(result.FilePath);
                        result.DownloadUrl = $"/exports/{fileName}";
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
                // Clients get the same result shape as a normal reply, with the exception text in
                // Message.
                return StatusCode(500, new OrderExportResult
                {
                    Result = Lada.Framework.DTO.Result.SystemError,
                    Message = $"Lỗi hệ thống: {ex.Message}"
                });
            }
        }

        /// <summary>
        /// API xuất báo cáo Order với filter theo StatusIds
        /// </summary>
        /// <param name="model">Model chứa thông tin xuất báo cáo và filter</param>
        /// <returns>Kết quả xuất báo cáo</returns>
        [HttpPost("export-with-filter")]
        public async Task<ActionResult<OrderExportResult>> ExportOrdersWithFilter([FromBody] OrderExportWithFilterModel model)
        {
            // Follows the same steps as ExportOrders, but takes the model that carries the status
            // filter and calls ExportOrdersWithFilterAsync.
            try
            {
                // Lấy thông tin user hiện tại theo chuẩn Framework
                var currentUser = UserHelper.GetCurrentUser(User);
                if (currentUser == null)
                {
                    return Unauthorized("Không thể xác định người dùng hiện tại");
                }

                // Validate input
                if (model == null)
                {
                    return BadRequest("Dữ liệu đầu vào không hợp lệ");
                }

                // Kiểm tra template có được hỗ trợ không
                if (!_orderExportService.IsTemplateSupported(model.TemplateType))
                {
                    return BadRequest($"Template {model.GetTemplateTypeName()} chưa được hỗ trợ");
                }

                // Gán thông tin user hiện tại
                model.UpdatedBy = currentUser.UserId;
                model.UpdatedByUserName = currentUser.UserName;

                // Gọi service xuất báo cáo với filter
                var result = await _orderExportService.ExportOrdersWithFilterAsync(model);

                // Success handling matches ExportOrders: a download URL only when FilePath is set,
                // otherwise 400 with the result.
                if (result.Result == Lada.Framework.DTO.Result.Success)
                {
                    // Tạo download URL
                    if (!string.IsNullOrEmpty(result.FilePath))
                    {
                        var fileName = Path.GetFileName(result.FilePath);
                        result.DownloadUrl = $"/exports/{fileName}";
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
                return StatusCode(500, new OrderExportResult
                {
                    Result = Lada.Framework.DTO.Result.SystemError,
                    Message = $"Lỗi hệ thống: {ex.Message}"
                });
            }
        }

        /// <summary>
        /// API xuất file Excel Tài chính theo danh sách OrderIds
        /// </summary>
        /// <param name="orderIds">Danh sách OrderId</param>
        /// <returns>Kết quả xuất báo cáo</returns>
        [HttpPost("export-finance")]
        public async Task<ActionResult<OrderExportResult>> ExportFinanceOrders([FromBody] List<int> orderIds)
        {
            try
            {
                // Lấy thông tin user hiện tại theo chuẩn Framework
                var currentUser = UserHelper.GetCurrentUser(User);
                if (currentUser == null)
                    return Unauthorized("Không thể xác định người dùng hiện tại");

                // A null or empty list is rejected before any model is built or any service call
                // is made.
                if (orderIds == null || !orderIds.Any())
                    return BadRequest("Danh sách OrderId không được để trống");

                // The template is fixed to Finance, so IsTemplateSupported is not consulted here.
                // The file name gets a local-time suffix in the format yyyyMMdd_HHmmss.
                var model = new OrderExportModel
                {
                    TemplateType = OrderExportTemplateType.Finance,
                    OrderIds = orderIds,
                    FileName = $"DanhSachDonHang_TaiChinh_{DateTime.Now:yyyyMMdd_HHmmss}",
                    UpdatedBy = currentUser.UserId,
                    UpdatedByUserName = currentUser.UserName
                };

                // Uses the same service method as ExportOrders; only the template and the OrderIds
                // set here tell the service it is a finance export.
                var result = await _orderExportService.ExportOrdersAsync(model);

                if (result.Result == Lada.Framework.DTO.Result.Success)
                {
                    // Tạo download URL
                    if (!string.IsNullOrEmpty(result.FilePath))
                    {
                        var fileName = Path.GetFileName(result.FilePath);
                        result.DownloadUrl = $"/exports/{fileName}";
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
                return StatusCode(500, new OrderExportResult
                {
                    Result = Lada.Framework.DTO.Result.SystemError,
                    Message = $"Lỗi hệ thống: {ex.Message}"
                });
            }
        }

        /// <summary>
        /// API xuất file Excel Cơ bản theo danh sách OrderCodes
        /// </summary>
        /// <param name="orderCodes">Danh sách OrderCode</param>
        /// <returns>Kết quả xuất báo cáo</returns>
        [HttpPost("export-basic")]
        public async Task<ActionResult<OrderExportResult>> ExportBasicOrders([FromBody] List<string> orderCodes)
        {
            try
            {
                // Lấy thông tin user hiện tại theo chuẩn Framework
                var currentUser = UserHelper.GetCurrentUser(User);
                if (currentUser == null)
                    return Unauthorized("Không thể xác định người dùng hiện tại");

                // Codes are strings, so only a null or empty list is rejected here; blank codes
                // inside the list pass through.
                if (orderCodes == null || !orderCodes.Any())
                    return BadRequest("Danh sách OrderCode không được để trống");

                // The Basic template selects orders by OrderCodes instead of OrderIds. The name
                // uses the same timestamp suffix pattern as the finance export.
                var model = new OrderExportModel
                {
                    TemplateType = OrderExportTemplateType.Basic,
                    OrderCodes = orderCodes,
                    FileName = $"DanhSachDonHang_CoBan_{DateTime.Now:yyyyMMdd_HHmmss}",
                    UpdatedBy = currentUser.UserId,
                    UpdatedByUserName = currentUser.UserName
                };

                var result = await _orderExportService.ExportOrdersAsync(model);

                if (result.Result == Lada.Framework.DTO.Result.Success)
                {
                    // Tạo download URL
                    if (!string.IsNullOrEmpty(result.FilePath))
                    {
                        var fileName = Path.GetFileName(result.FilePath);
                        result.DownloadUrl = $"/exports/{fileName}";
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
                return StatusCode(500, new OrderExportResult
                {
                    Result = Lada.Framework.DTO.Result.SystemError,
                    Message = $"Lỗi hệ thống: {ex.Message}"
                });
            }
        }

        /// <summary>
        /// API lấy danh sách template có sẵn
        /// </summary>
        /// <returns>Danh sách template</returns>
        [HttpGet("templates")]
        public ActionResult<List<OrderExportTemplateInfo>> GetAvailableTemplates()
        {
            try
            {
                // Runs synchronously and needs only a login, with no specific role.
                var templates = _orderExportService.GetAvailableTemplates();
                return Ok(templates);
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Lỗi khi lấy danh sách template: {ex.Message}");
            }
        }

        /// <summary>
        /// API download file Excel đã xuất
        /// </summary>
        /// <param name="fileName">Tên file cần download</param>
        /// <returns>File Excel</returns>
        [HttpGet("download/{fileName}")]
        [Authorize(Roles = "Order.ExportExcel,Order.Export")]
        public async Task<IActionResult> DownloadFile(string fileName)
        {
            try
            {
                // The exports folder is resolved to an absolute path under the process's current
                // working directory, not the content root.
                var exportsPath = Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "exports"));
                // GetFullPath collapses any ".." or separators in the requested name, so the check
                // below sees the real target.
                var filePath = Path.GetFullPath(Path.Combine(exportsPath, fileName));

                // The resolved path must begin with the exports folder plus a separator. For
                // example, "../appsettings.json" resolves outside the folder and gets the same 404
                // as a missing file. The comparison is ordinal and case-sensitive.
                if (!filePath.StartsWith(exportsPath + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                {
                    return NotFound("File không tồn tại");
                }
                
                if (!System.IO.File.Exists(filePath))
                {
                    return NotFound("File không tồn tại");
                }

                // The whole file is loaded into memory before it is sent.
                var fileBytes = await System.IO.File.ReadAllBytesAsync(filePath);
                // The content type is always the xlsx type, whatever extension the requested file
                // has.
                var contentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

                // The requested name is reused as the download file name shown to the client.
                return File(fileBytes, contentType, fileName);
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Lỗi khi download file: {ex.Message}");
            }
        }

        /// <summary>
        /// API lấy danh sách file đã xuất
        /// </summary>
        /// <returns>Danh sách file</returns>
        [HttpGet("files")]
        [Authorize(Roles = "Order.ExportExcel,Order.Export")]
        public async Task<ActionResult<List<object>>> GetExportedFiles()
        {
            try
            {
                // This path is not passed through GetFullPath; it only needs to exist for the
                // listing.
                var exportsPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "exports");
                
                if (!Directory.Exists(exportsPath))
                {
                    // A missing exports folder returns an empty list rather than an error.
                    return Ok(new List<object>());
                }

                // Only top-level .xlsx files are listed. Each entry has its size, creation time
                // and a URL to the download action above, and the list is sorted newest first.
                var files = Directory.GetFiles(exportsPath, "*.xlsx")
                    .Select(filePath => new
                    {
                        FileName = Path.GetFileName(filePath),
                        FileSize = new FileInfo(filePath).Length,
                        CreatedTime = System.IO.File.GetCreationTime(filePath),
                        DownloadUrl = $"/api/OrderExport/download/{Path.GetFileName(filePath)}"
                    })
                    .OrderByDescending(x => x.CreatedTime)
                    .ToList();

                return Ok(files);
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Lỗi khi lấy danh sách file: {ex.Message}");
            }
        }
    }
}
