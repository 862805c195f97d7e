/*
 * Runs the promotion jobs in a loop until the host stops. Each pass runs the expiration and
 * budget-alert jobs, then runs the cashback job if the UTC date is the first of the month, then
 * waits six hours. Each pass resolves its jobs from a new DI scope, so scoped services last for
 * one pass. If a job fails, it is logged and the next job still runs; any other failure in a pass
 * is logged and the pass is retried after thirty seconds.
 */
using Soldevel.BackEnd.Infrastructures.Jobs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.Promotions;

/// <summary>
/// Background service cho Promotion System
/// Chạy các job định kỳ: hết hạn, cashback, cảnh báo ngân sách
/// </summary>
public class PromotionBackgroundService : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<PromotionBackgroundService> _logger;

    public PromotionBackgroundService(
        IServiceProvider serviceProvider,
        ILogger<PromotionBackgroundService> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    /// <summary>
    /// The host's stoppingToken is the only way out of the loop. Cancelling it ends the six-hour or
    /// thirty-second wait, and the method then writes its final log line.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("[PromotionBackgroundService] Khởi động...");

        while (!stoppingToken.IsCancellationRequested)
        {
            // The first catch matches only when the host token has been cancelled. A cancellation
            // from any other source goes to the general handler and is retried like any other
            // error.
            try
            {
                // Chạy jobs hàng ngày
                await RunDailyJobs(stoppingToken);

                // Chạy jobs hàng tháng (kiểm tra ngày 1)
                await RunMonthlyJobs(stoppingToken);

                // Đợi 6 tiếng trước khi chạy lại
                await Task.Delay(TimeSpan.FromHours(6), stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                _logger.LogInformation("[PromotionBackgroundService] Đang dừng do ứng dụng shutdown.");
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[PromotionBackgroundService] Lỗi khi chạy jobs");
                
                // Đợi 30s trước khi retry
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        _logger.LogInformation("[PromotionBackgroundService] Đã dừng.");
    }

    private async Task RunDailyJobs(CancellationToken ct)
    {
        // Both daily jobs share this one scope, which is disposed when the method returns.
        using var scope = _serviceProvider.CreateScope();

        // 1. Job hết hạn khuyến mãi
        try
        {
            // Each job is resolved inside its own try. A missing registration for one job is
            // therefore logged like a failed run and does not stop the other job.
            var expirationJob = scope.ServiceProvider.GetRequiredService<PromotionExpirationJob>();
            await expirationJob.Execute();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[PromotionBackgroundService] Lỗi PromotionExpirationJob");
        }

        // 2. Job cảnh báo ngân sách
        try
        {
            var alertJob = scope.ServiceProvider.GetRequiredService<PromotionBudgetAlertJob>();
            await alertJob.Execute();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[PromotionBackgroundService] Lỗi PromotionBudgetAlertJob");
        }
    }

    private async Task RunMonthlyJobs(CancellationToken ct)
    {
        // Chỉ chạy vào ngày 1 hàng tháng
        if (DateTime.UtcNow.Day != 1)
            return;

        // The loop passes every six hours, so the cashback job can run on several passes during
        // UTC day 1. On every other day the method returns before any scope is created.
        using var scope = _serviceProvider.CreateScope();

        // Job ghi nhận cashback cho cửa hàng
        try
        {
            var cashbackJob = scope.ServiceProvider.GetRequiredService<PromotionCashbackJob>();
            await cashbackJob.Execute();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[PromotionBackgroundService] Lỗi PromotionCashbackJob");
        }
    }
}
