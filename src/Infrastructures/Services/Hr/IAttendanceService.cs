using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Export;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Hr;
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr;

/// <summary>
/// Attendance: punching in and out, overlap checks, manual entries, Excel import and export, and
/// monthly summaries.
/// </summary>
public interface IAttendanceService
{
    /// <summary>
    /// Chấm công: tự phát hiện trạng thái (vào / ra) từ bản ghi đang mở
    /// </summary>
    Task<CheckInOutResult> PunchAsync(CheckInOutModel model);

    /// <summary>
    /// Lấy bản ghi chấm công hiện tại của nhân viên (đang chấm công, chưa check-out)
    /// </summary>
    Task<AttendanceItem?> GetCurrentAttendance(int userId);

    /// <summary>
    /// Gợi ý thời gian ra khi quên check-out theo lịch làm việc nhân viên
    /// </summary>
    Task<SuggestCheckOutTimeResult> SuggestCheckOutTimeAsync(int userId, DateTimeOffset checkInTime);

    /// <summary>
    /// Kiểm tra trùng lặp ca làm của nhân viên trong khoảng thời gian
    /// Hỗ trợ cả trường hợp chỉ có checkInTime (kiểm tra điểm) hoặc cả 2 checkInTime và checkOutTime (kiểm tra khoảng)
    /// </summary>
    /// <param name="userId">User ID</param>
    /// <param name="checkInTime">Giờ vào (nullable)</param>
    /// <param name="checkOutTime">Giờ ra (nullable)</param>
    /// <param name="excludeId">ID bản ghi cần loại trừ (nullable, dùng khi update)</param>
    Task<AttendanceOverlapResult> CheckOverlapAsync(int userId, DateTimeOffset? checkInTime, DateTimeOffset? checkOutTime, Guid? excludeId);

    /// <summary>
    /// Tự động đóng ca cũ quên check-out
    /// </summary>
    Task<int> CloseStaleShiftsAsync();

    /// <summary>
    /// Lấy danh sách bản ghi chấm công
    /// </summary>
    Task<SmartTableResult<AttendanceItem>> SearchAsync(SmartTableParam param);

    /// <summary>
    /// Lấy bản ghi chấm công theo userId - sử dụng cho driver xem chấm công của mình
    /// </summary>
    /// <param name="param">Tham số phân trang</param>
    /// <param name="userId">User ID của driver</param>
    Task<SmartTableResult<AttendanceItem>> SearchByUserAsync(SmartTableParam param, int userId);

    /// <summary>
    /// Tạo bản ghi chấm công
    /// </summary>
    /// <param name="attendance">Dữ liệu bản ghi chấm công</param>
    /// <returns>Bản ghi chấm công đã tạo</returns>
    Task<Attendance> CreateAsync(Attendance attendance);

    /// <summary>
    /// Cập nhật bản ghi chấm công
    /// </summary>
    /// <param name="attendance">Dữ liệu bản ghi chấm công</param>
    /// <returns>Bản ghi chấm công đã cập nhật</returns>
    Task<Attendance> UpdateAsync(Attendance attendance);

    /// <summary>
    /// Xóa bản ghi chấm công (soft delete)
    /// </summary>
    /// <param name="id">ID bản ghi chấm công</param>
    /// <param name="deletedBy">ID người xóa</param>
    /// <param name="deletedByUserName">Tên người xóa</param>
    /// <returns>Kết quả thao tác</returns>
    Task<BaseResult> DeleteAsync(Guid id, int deletedBy, string deletedByUserName);

    /// <summary>
    /// Lấy thông tin bản ghi chấm công theo ID
    /// </summary>
    /// <param name="id">ID bản ghi chấm công</param>
    /// <returns>Thông tin bản ghi chấm công</returns>
    Task<Attendance?> GetByIdAsync(Guid id);

    /// <summary>
    /// Xuất dữ liệu chấm công ra Excel
    /// </summary>
    /// <param name="param">Tham số lọc</param>
    /// <param name="filePath">Đường dẫn file</param>
    /// <returns>Thông tin kết quả export</returns>
    Task<ExportResult> ExportToExcelAsync(SmartTableParam param, string filePath);

    /// <summary>
    /// Lấy bảng công tổng hợp theo tháng (tất cả nhân viên)
    /// </summary>
    /// <param name="month">Tháng (1-12)</param>
    /// <param name="year">Năm</param>
    /// <returns>Danh sách bảng công theo nhân viên</returns>
    Task<List<AttendanceSummaryItem>> GetAttendanceSummaryByMonthAsync(int month, int year);

    /// <summary>
    /// Lấy chi tiết chấm công của một nhân viên theo tháng
    /// </summary>
    /// <param name="month">Tháng (1-12)</param>
    /// <param name="year">Năm</param>
    /// <param name="userId">ID nhân viên</param>
    /// <returns>Danh sách chi tiết chấm công từng ngày</returns>
    Task<List<AttendanceDetailItem>> GetAttendanceDetailByUserAsync(int month, int year, int userId);

    /// <summary>
    /// Tạo hoặc cập nhật chấm công thủ công (CHECK-IN + CHECK-OUT cùng lúc)
    /// </summary>
    /// <param name="model">Thông tin chấm công thủ công</param>
    /// <returns>Kết quả thao tác</returns>
    Task<BaseResult> CreateOrUpdateManualAsync(ManualAttendanceModel model);

    /// <summary>
    /// Check-out thủ công (nhập vào ngày mai)
    /// </summary>
    /// <param name="model">Thông tin check-out thủ công</param>
    /// <returns>Kết quả thao tác</returns>
    Task<BaseResult> ManualCheckOutAsync(ManualCheckOutModel model);

    /// <summary>
    /// Import chấm công từ file Excel
    /// Cấu trúc file: Hàng 7 là ngày 1..31, Cột I là CheckIn, Cột J là CheckOut
    /// Bắt đầu từ Sheet 3
    /// </summary>
    /// <param name="fileStream">Stream file Excel</param>
    /// <param name="fileName">Tên file</param>
    /// <param name="updatedBy">ID người thực hiện</param>
    /// <param name="updatedByUserName">Tên người thực hiện</param>
    /// <returns>Kết quả import</returns>
    Task<AttendanceImportResult> ImportFromExcelAsync(Stream fileStream, string fileName, int updatedBy, string updatedByUserName);
}
