using Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi;
using Soldevel.BackEnd.Infrastructures.Services.Kpi;
using Lada.Framework.Infrastructures;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
/// Job chốt KPI tự động.
///
/// Mỗi lần chạy: chốt toàn bộ chỉ tiêu của <b>tháng trước</b> qua
/// <see cref="IKpiPeriodCloseService.CloseAllAsync"/>. Không chạy tháng hiện
/// tại (còn đang diễn ra → số liệu chưa chốt).
/// </summary>
public class KpiPeriodCloseJob
{
    /// <summary>
    /// User hệ thống dùng cho chốt tự động (job không xác định được người
    /// thao tác thật).
    /// </summary>
    private static readonly CurrentUser SystemUser = new() { UserId = 0, UserName = "SYSTEM" };

    private readonly IKpiPeriodCloseService _closeService;
    private readonly ILogger<KpiPeriodCloseJob> _logger;

    public KpiPeriodCloseJob(
        IKpiPeriodCloseService closeService,
        ILogger<KpiPeriodCloseJob> logger)
    {
        _closeService = closeService;
        _logger = logger;
    }

    /// <summary>
    /// Unlike the other jobs, there is no concurrency lock here, so two overlapping runs would both
    /// try to close the same month.
    /// </summary>
    public async Task Execute()
    {
        // The month is worked out from local server time; for example, a run at any time in
        // 03/2025 closes 02/2025, and a run in 01/2025 closes 12/2024.
        var (year, month) = KpiPeriod.PreviousMonthOf(DateTimeOffset.Now);
        _logger.LogInformation(
            "KpiPeriodCloseJob: Bắt đầu chốt kỳ KPI {Month:00}/{Year}", month, year);

        try
        {
            var summary = await _closeService.CloseAllAsync(year, month, SystemUser);
            // Nothing closed and no errors means there was nothing to do, so the detailed summary
            // is left out.
            if (summary.ClosedCount == 0 && summary.ErrorCount == 0)
            {
                _logger.LogInformation(
                    "KpiPeriodCloseJob: Kỳ {Month:00}/{Year} không có chỉ tiêu nào ở trạng thái Đã giao — bỏ qua",
                    month, year);
                return;
            }
            _logger.LogInformation(
                "KpiPeriodCloseJob: Kỳ {Month:00}/{Year} chốt {Closed} chỉ tiêu ({Updated} cập nhật lại), {Errors} dòng lỗi. Kỳ thử nghiệm: {IsTrial}",
                month, year,
                summary.ClosedCount, summary.UpdatedCount, summary.ErrorCount, summary.IsTrial);
            // Errors for single rows are logged one at a time as warnings, and the rest of the
            // period still counts as closed.
            foreach (var error in summary.Errors)
            {
                _logger.LogWarning(
                    "KpiPeriodCloseJob: Kỳ {Month:00}/{Year} chưa chốt được {Error}",
                    month, year, error);
            }
        }
        catch (Exception ex)
        {
            // The exception is swallowed, so the job run counts as a success and does not retry by
            // itself; the failure shows up only in the log.
            _logger.LogError(ex,
                "KpiPeriodCloseJob: Lỗi hạ tầng khi chốt kỳ {Month:00}/{Year}",
                month, year);
        }
    }
}
