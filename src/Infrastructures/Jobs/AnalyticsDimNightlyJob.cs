using Hangfire;
using Soldevel.BackEnd.Infrastructures.AppSettings;
using Soldevel.BackEnd.Infrastructures.Services.Analytics;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
/// Lượt nạp danh mục AnalyticsDb hằng đêm qua IAnalyticsDimBuilder; bỏ qua khi Analytics:Enabled = false.
/// </summary>
public class AnalyticsDimNightlyJob
{
    private readonly AnalyticsMcpSettings _settings;
    private readonly IAnalyticsDimBuilder _builder;
    private readonly ILogger<AnalyticsDimNightlyJob> _logger;

    public AnalyticsDimNightlyJob(
        AnalyticsMcpSettings settings,
        IAnalyticsDimBuilder builder,
        ILogger<AnalyticsDimNightlyJob> logger)
    {
        _settings = settings;
        _builder = builder;
        _logger = logger;
    }

    /// <summary>Entry point của Hangfire job — gọi IAnalyticsDimBuilder để nạp danh mục; lỗi được ném ra để Hangfire ghi nhận và retry.</summary>
    [DisableConcurrentExecution(timeoutInSeconds: 600)]
    public async Task Execute()
    {
        // With the switch off, the run returns as a success. Hangfire does not retry it, and
        // nothing is loaded.
        if (!_settings.Enabled)
        {
            _logger.LogInformation("AnalyticsDimNightlyJob: Analytics:Enabled = false — bỏ qua lượt nạp danh mục.");
            return;
        }

        // Exceptions from the builder are not caught, so Hangfire records the failure and retries.
        await _builder.BuildAsync();
    }
}
