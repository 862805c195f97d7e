using Hangfire;
using Soldevel.BackEnd.Infrastructures.AppSettings;
using Soldevel.BackEnd.Infrastructures.Services.Analytics;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
/// Lượt nạp fact cho AnalyticsDb theo chế độ nạp: fact vận đơn và fact điểm dừng chạy trước, lỗi ở đó làm cả job lỗi;
/// sau đó fact lần đổ dầu, lượt qua trung tâm và khiếu nại chạy cô lập — lỗi ở một builder chỉ được ghi log.
/// </summary>
public class AnalyticsShipmentFactJob
{
    private readonly AnalyticsMcpSettings _settings;
    private readonly IAnalyticsShipmentFactBuilder _builder;
    private readonly IAnalyticsStopFactBuilder _stopBuilder;
    private readonly IAnalyticsFuelFactBuilder _fuelBuilder;
    private readonly IAnalyticsHubEventFactBuilder _hubBuilder;
    private readonly IAnalyticsComplaintFactBuilder _complaintBuilder;
    private readonly ILogger<AnalyticsShipmentFactJob> _logger;

    public AnalyticsShipmentFactJob(
        AnalyticsMcpSettings settings,
        IAnalyticsShipmentFactBuilder builder,
        IAnalyticsStopFactBuilder stopBuilder,
        IAnalyticsFuelFactBuilder fuelBuilder,
        IAnalyticsHubEventFactBuilder hubBuilder,
        IAnalyticsComplaintFactBuilder complaintBuilder,
        ILogger<AnalyticsShipmentFactJob> logger)
    {
        _settings = settings;
        _builder = builder;
        _stopBuilder = stopBuilder;
        _fuelBuilder = fuelBuilder;
        _hubBuilder = hubBuilder;
        _complaintBuilder = complaintBuilder;
        _logger = logger;
    }

    /// <summary>Entry point của Hangfire job — gọi lần lượt các builder nạp fact theo chế độ nạp đã chọn.</summary>
    [DisableConcurrentExecution(timeoutInSeconds: 1800)]
    public async Task Execute(AnalyticsShipmentLoadMode mode)
    {
        // A disabled run ends as a success for every mode, so no builder runs and nothing is
        // retried.
        if (!_settings.Enabled)
        {
            _logger.LogInformation("AnalyticsShipmentFactJob: Analytics:Enabled = false — bỏ qua lượt nạp fact vận đơn ({Mode}).", mode);
            return;
        }

        // The shipment and stop builders run in order without a catch. If either throws, the later
        // builders never run and the whole job fails and retries.
        await _builder.BuildAsync(mode);
        await _stopBuilder.BuildAsync(mode);

        // The remaining builders run isolated: a failure in one is logged with the builder's name
        // and does not fail the job once the shipment and stop facts are done.
        await RunIsolatedAsync(() => _fuelBuilder.BuildAsync(mode), "lần đổ dầu", mode);
        await RunIsolatedAsync(() => _hubBuilder.BuildAsync(mode), "lượt qua trung tâm", mode);
        await RunIsolatedAsync(() => _complaintBuilder.BuildAsync(mode), "khiếu nại", mode);
    }

    /// <summary>
    /// Only OperationCanceledException passes through, so cancellation still stops the job. Any
    /// other exception is logged and swallowed.
    /// </summary>
    private async Task RunIsolatedAsync(Func<Task> build, string what, AnalyticsShipmentLoadMode mode)
    {
        try
        {
            await build();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "AnalyticsShipmentFactJob: nạp {What} lỗi ({Mode}) — fact vận đơn + điểm dừng đã xong, không chạy lại cả job.", what, mode);
        }
    }
}
