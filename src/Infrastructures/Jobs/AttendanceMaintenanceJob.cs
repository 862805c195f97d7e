using Soldevel.BackEnd.Infrastructures.Services.Hr;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
/// Tác vụ bảo trì điểm danh: tự đóng các ca điểm danh bị bỏ quên (nhân viên quên check-out).
/// </summary>
public class AttendanceMaintenanceJob
{
    private readonly IAttendanceService _attendanceService;
    private readonly ILogger<AttendanceMaintenanceJob> _logger;

    public AttendanceMaintenanceJob(
        IAttendanceService attendanceService,
        ILogger<AttendanceMaintenanceJob> logger)
    {
        _attendanceService = attendanceService;
        _logger = logger;
    }

    /// <summary>Entry point của Hangfire job — gọi <see cref="IAttendanceService.CloseStaleShiftsAsync"/> để tự đóng các ca treo; lỗi được ném ra để Hangfire ghi nhận và retry.</summary>
    public async Task Execute()
    {
        _logger.LogInformation("AttendanceMaintenanceJob: Bắt đầu quét ca treo để tự đóng...");

        try
        {
            // Which shifts count as stale, and how they are closed, is decided by the service.
            // This job only logs the count.
            int closed = await _attendanceService.CloseStaleShiftsAsync();

            _logger.LogInformation("AttendanceMaintenanceJob: Đã tự đóng {Count} ca treo bằng giờ đơn hàng", closed);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AttendanceMaintenanceJob: Lỗi khi tự đóng ca treo");
            // Rethrown after logging so Hangfire records the failure and retries.
            throw;
        }
    }
}
