/*
 * Runs the truck maintenance-alert scan job repeatedly for the life of the host. Each pass
 * resolves the job from a fresh DI scope, runs it, then waits 24 hours. A failed pass is logged
 * and retried after 5 minutes instead of waiting a full day. Cancelling the stopping token ends
 * the loop during either wait.
 */
using Soldevel.BackEnd.Infrastructures.Jobs;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks;

/// <summary>
/// Background service chạy Job quét cảnh báo bảo dưỡng mỗi 24 giờ.
/// </summary>
public class TruckMaintenanceBackgroundService : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<TruckMaintenanceBackgroundService> _logger;

    /// <summary>
    /// The wait starts after a pass finishes, so scan start times drift later by each run's
    /// duration.
    /// </summary>
    private static readonly TimeSpan ScanInterval = TimeSpan.FromHours(24);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(5);

    public TruckMaintenanceBackgroundService(
        IServiceProvider serviceProvider,
        ILogger<TruckMaintenanceBackgroundService> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("[TruckMaintenanceBackgroundService] Khởi động...");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Tạo scope mới cho mỗi lần scan (vì TruckMaintenanceScanJob inject TruckMaintenanceCommandManager dạng Scoped)
                using (var scope = _serviceProvider.CreateScope())
                {
                    var job = scope.ServiceProvider.GetRequiredService<TruckMaintenanceScanJob>();
                    await job.Execute();
                }

                await Task.Delay(ScanInterval, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // This path is taken only when the host token is cancelled. An
                // OperationCanceledException raised by the job otherwise goes to the general
                // handler and is retried.
                _logger.LogInformation("[TruckMaintenanceBackgroundService] Đang dừng do ứng dụng shutdown.");
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[TruckMaintenanceBackgroundService] Lỗi khi quét cảnh báo bảo dưỡng");

                // Đợi ngắn hơn trước khi thử lại sau lỗi
                try
                {
                    await Task.Delay(RetryDelay, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    // A shutdown during the retry wait leaves the loop without the shutdown log
                    // line and goes straight to the final log.
                    break;
                }
            }
        }

        _logger.LogInformation("[TruckMaintenanceBackgroundService] Đã dừng.");
    }
}
