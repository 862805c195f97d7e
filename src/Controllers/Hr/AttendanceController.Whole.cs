/*
 * Exposes HTTP endpoints for attendance records: punching in or out, searching, manual entry and
 * check-out, overlap checks, check-out time suggestions, deletion, Excel import and export, and
 * monthly and per-user summaries. Each action requires its own role, validates its query, form or
 * body input, stamps the caller's identity from the authenticated principal onto the model, and
 * hands the work to the injected attendance service, mostly returning the service result as 200
 * OK. Export first builds a per-user, dated target path under the web root with InitFilePath, lets
 * the service write the workbook there, then turns the returned physical path into a site-relative
 * URL with ConvertToUrl. Neither helper throws; each reports failure as an empty string.
 */
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Hr;
using Soldevel.BackEnd.Infrastructures.Services.Hr;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Linq;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Export;

namespace Soldevel.BackEnd.Controllers.Hr
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize] 
    public class AttendanceController : ControllerBase
    {
        /// <summary>
        /// Does all persistence and calculation; every action here only validates, stamps identity
        /// and forwards.
        /// </summary>
        private readonly IAttendanceService _attendanceService;
        /// <summary>
        /// Supplies WebRootPath, the root for both the export folder in InitFilePath and the
        /// relative URL in ConvertToUrl, so both helpers work against the same base.
        /// </summary>
        private readonly IWebHostEnvironment _hostEnvironment;

        public AttendanceController(IAttendanceService attendanceService, IWebHostEnvironment hostEnvironment)
        {
            _attendanceService = attendanceService;
            _hostEnvironment = hostEnvironment;
        }

        [HttpPost("Punch")]
        [Authorize(Roles = "Attendance.PunchAsync")]
        public async Task<IActionResult> PunchAsync([FromForm] CheckInOutModel model)
        {
            // lấy thông tin từ user đang đăng nhập
            var currentUser = Lada.Framework.Infrastructures.Helpers.UserHelper.GetCurrentUser(User);
            // The caller's id and name overwrite whatever the client put into these audit fields
            // of the form.
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;

            // A non-positive id or missing user name means the token gave no usable identity, so
            // the service is never called.
            if(model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
            {
                return BadRequest("Không xác định được người dùng");
            }
            
            // UserId luôn lấy từ token
            model.UserId = model.UpdatedBy;

            // The result is returned with 200 whatever its outcome; the client reads success or
            // failure from the result body.
            var result = await _attendanceService.PunchAsync(model);
            return Ok(result);
        }

        [HttpPost("search")]
        [Authorize(Roles = "Attendance.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            // Paging, sorting and filtering in SmartTableParam are applied by the service.
            var result = await _attendanceService.SearchAsync(param);
            return Ok(result);
        }

        [HttpPost("CreateOrUpdateManual")]
        [Authorize(Roles = "Attendance.CreateOrUpdateManual")]
        public async Task<IActionResult> CreateOrUpdateManual([FromBody] ManualAttendanceModel model)
        {
            var currentUser = Lada.Framework.Infrastructures.Helpers.UserHelper.GetCurrentUser(User);
            // Unlike PunchAsync, the model's UserId is kept as sent, so a holder of this role
            // records attendance for the chosen employee while the audit fields name the caller.
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;

            if (model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
            {
                return BadRequest("Không xác định được người dùng");
            }

            var result = await _attendanceService.CreateOrUpdateManualAsync(model);
            return Ok(result);
        }

        [HttpGet("SuggestCheckOutTime")]
        [Authorize(Roles = "Attendance.CreateOrUpdateManual")]
        public async Task<IActionResult> SuggestCheckOutTime([FromQuery] int userId, [FromQuery] DateTimeOffset checkInTime)
        {
            // Only userId is checked here; checkInTime reaches the service as bound.
            if (userId <= 0)
            {
                return BadRequest("ID nhân viên không hợp lệ.");
            }

            var result = await _attendanceService.SuggestCheckOutTimeAsync(userId, checkInTime);
            return Ok(result);
        }

        [HttpGet("CheckOverlap")]
        [Authorize(Roles = "Attendance.CreateOrUpdateManual")]
        public async Task<IActionResult> CheckOverlap([FromQuery] int userId, [FromQuery] DateTimeOffset? checkInTime, [FromQuery] DateTimeOffset? checkOutTime, [FromQuery] Guid? excludeId)
        {
            // The nullable times and excludeId go to the service unchanged, including when they
            // are absent from the query.
            if (userId <= 0)
            {
                return BadRequest("ID nhân viên không hợp lệ.");
            }

            var result = await _attendanceService.CheckOverlapAsync(userId, checkInTime, checkOutTime, excludeId);
            return Ok(result);
        }

        /// <summary>
        /// Shares the manual-create role, so the same users who enter manual records can close
        /// them.
        /// </summary>
        [HttpPost("ManualCheckOut")]
        [Authorize(Roles = "Attendance.CreateOrUpdateManual")]
        public async Task<IActionResult> ManualCheckOut([FromForm] ManualCheckOutModel model)
        {
            var currentUser = Lada.Framework.Infrastructures.Helpers.UserHelper.GetCurrentUser(User);
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;

            if (model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
            {
                return BadRequest("Không xác định được người dùng");
            }

            var result = await _attendanceService.ManualCheckOutAsync(model);
            return Ok(result);
        }

        /// <summary>
        /// Restricted to the Founder role; unlike the other actions, a non-successful service
        /// result is returned as 400 with the result as body.
        /// </summary>
        [HttpDelete("Delete")]
        [Authorize(Roles = "Founder")]
        public async Task<IActionResult> Delete([FromQuery] Guid id)
        {
            // Lấy thông tin user đang đăng nhập để ghi log
            var currentUser = Lada.Framework.Infrastructures.Helpers.UserHelper.GetCurrentUser(User);
            if (currentUser.UserId <= 0 || string.IsNullOrEmpty(currentUser.UserName))
            {
                return BadRequest("Không xác định được người dùng");
            }

            // The caller's id and name go to the service as separate arguments because there is no
            // model to carry them.
            var result = await _attendanceService.DeleteAsync(id, currentUser.UserId, currentUser.UserName);
            
            if (result.Result != Result.Successfully)
            {
                return BadRequest(result);
            }
            
            return Ok(result);
        }

        [HttpPost("ImportExcel")]
        [Authorize(Roles = "Attendance.ImportExcel")]
        public async Task<IActionResult> ImportExcel(IFormFile file)
        {
            // A missing or zero-length upload is rejected before the extension or the user is
            // checked.
            if (file == null || file.Length == 0)
            {
                return BadRequest("Vui lòng chọn file Excel");
            }

            // Kiểm tra định dạng file
            var fileExtension = Path.GetExtension(file.FileName).ToLowerInvariant();
            // The test uses the lowercased extension only, so "Data.XLSX" passes; the file content
            // is not inspected here.
            if (fileExtension != ".xlsx" && fileExtension != ".xls")
            {
                return BadRequest("Chỉ hỗ trợ file Excel (.xlsx, .xls)");
            }

            // Lấy thông tin user đang đăng nhập
            var currentUser = Lada.Framework.Infrastructures.Helpers.UserHelper.GetCurrentUser(User);
            if (currentUser.UserId <= 0 || string.IsNullOrEmpty(currentUser.UserName))
            {
                return BadRequest("Không xác định được người dùng");
            }

            // The using declaration keeps the stream open until the action returns, which is after
            // the awaited import has finished reading it.
            using var stream = file.OpenReadStream();
            var result = await _attendanceService.ImportFromExcelAsync(stream, file.FileName, currentUser.UserId, currentUser.UserName);
            
            return Ok(result);
        }

        [HttpPost("ExportToExcel")]
        [Authorize(Roles = "Attendance.ExportToExcel")]
        public async Task<IActionResult> ExportToExcel([FromBody] SmartTableParam param)
        {
            // Khởi tạo file path
            var filePath = InitFilePath();

            // Starts as an empty ExportResult so a body can still be returned when no path could
            // be built.
            var result = new ExportResult();

            // An empty path means InitFilePath caught an exception, so the service is not called.
            if (!string.IsNullOrEmpty(filePath))
            {
                result = await _attendanceService.ExportToExcelAsync(param, filePath);

                // The service returns a physical path in Url, which is turned into a site-relative
                // URL; an empty Url is left as is.
                if (!string.IsNullOrEmpty(result.Url))
                {
                    result.Url = ConvertToUrl(result.Url);
                }
            }
            else
            {
                // Path failure is reported as a Warning inside a 200 response, not as an error
                // status.
                result.Result = Result.Warning;
                result.Message = "Không lấy được đường dẫn";
            }

            return Ok(result);
        }
        
        [HttpGet("GetMonthlySummary")]
        [Authorize(Roles = "Attendance.GetMonthlySummary")]
        public async Task<IActionResult> GetMonthlySummary([FromQuery] int month, [FromQuery] int year)
        {   
            // Month must be 1 to 12 inclusive.
            if (month < 1 || month > 12)
            {
                return BadRequest("Tháng không hợp lệ. Vui lòng nhập từ 1 đến 12.");
            }
            // Year is limited to 2000 through 2100 inclusive.
            if (year < 2000 || year > 2100)
            {
                return BadRequest("Năm không hợp lệ.");
            }

            var result = await _attendanceService.GetAttendanceSummaryByMonthAsync(month, year);
            return Ok(result);
        } 

        /// <summary>
        /// Lấy chi tiết thời gian làm việc theo từng ngày của một nhân viên
        /// </summary>
        [HttpGet("GetUserAttendanceDetail")]
        [Authorize(Roles = "Attendance.GetUserAttendanceDetail")]
        public async Task<IActionResult> GetUserAttendanceDetail([FromQuery] int month, [FromQuery] int year, [FromQuery] int userId)
        {
            if (month < 1 || month > 12)
            {
                return BadRequest("Tháng không hợp lệ. Vui lòng nhập từ 1 đến 12.");
            }
            if (year < 2000 || year > 2100)
            {
                return BadRequest("Năm không hợp lệ.");
            }
            // The employee id is checked after month and year, so a request with several bad
            // values only reports the first one.
            if (userId <= 0)
            {
                return BadRequest("ID nhân viên không hợp lệ.");
            }

            var result = await _attendanceService.GetAttendanceDetailByUserAsync(month, year, userId);
            return Ok(result);
        }
        
        /// <summary>
        /// Builds WebRootPath/UserName/Year/Month/Day with month and day unpadded (month 5 gives
        /// folder "5"), creates the folder, and returns attendance_yyyyMMdd_HHmmss.xlsx inside it;
        /// the time is server local time read separately for each part.
        /// </summary>
        private string InitFilePath()
        {
            try
            {
                // Lấy thông tin người dùng hiện tại
                var currentUser = Lada.Framework.Infrastructures.Helpers.UserHelper.GetCurrentUser(User);
                // Second precision only, so two exports by the same user within one second get the
                // same file path.
                var fileName = DateTime.Now.ToString("yyyyMMdd_HHmmss");

                // Định dạng đường dẫn folder: wwwroot/{UserName}/{Year}/{Month}/{Day}
                var folderPath = Path.Combine(_hostEnvironment.WebRootPath,
                    currentUser.UserName,
                    DateTime.Now.Year.ToString(),
                    DateTime.Now.Month.ToString(),
                    DateTime.Now.Day.ToString());

                // Tạo thư mục nếu chưa tồn tại
                Directory.CreateDirectory(folderPath);

                // Tạo đường dẫn file với định dạng attendance_{DateTime}.xlsx
                return Path.Combine(folderPath, $"attendance_{fileName}.xlsx");
            }
            catch(Exception)
            {
                // Any failure, such as a missing user name or an unwritable folder, yields an
                // empty path that ExportToExcel treats as a warning.
                return string.Empty;
            }                     
        }
        
        /// <summary>
        /// Convert file path to relative URL
        /// </summary>
        private string ConvertToUrl(string filePath)
        {
            try
            {
                // Get relative path from wwwroot
                var webRootPath = _hostEnvironment.WebRootPath;
                // Strips the web root from the physical path; for web root "/srv/www" and file
                // "/srv/www/user1/a.xlsx" the relative part is "user1/a.xlsx", which becomes
                // "/user1/a.xlsx" after the slash replacement.
                var relativePath = Path.GetRelativePath(webRootPath, filePath);
                
                // Convert backslashes to forward slashes for URL
                return "/" + relativePath.Replace("\\", "/");
            }
            catch(Exception)
            {
                // An empty string is returned on failure, and ExportToExcel stores it in Url
                // without further checks.
                return string.Empty;
            }                     
        }
    }
}
