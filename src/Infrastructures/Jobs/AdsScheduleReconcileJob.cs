using Soldevel.BackEnd.Infrastructures.Services.Ads;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
/// Hangfire job dò lệch lịch quảng cáo: so lịch trong DB với lịch thực tế của các chiến dịch, ghi log chiến dịch bị lệch và chiến dịch không kiểm tra được.
/// </summary>
public class AdsScheduleReconcileJob
{
    private readonly IAdsScheduleService _scheduleService;
    private readonly ILogger<AdsScheduleReconcileJob> _logger;

    private const string SystemUserName = "System";
    private const int SystemUserId = 0;

    public AdsScheduleReconcileJob(
        IAdsScheduleService scheduleService,
        ILogger<AdsScheduleReconcileJob> logger)
    {
        _scheduleService = scheduleService;
        _logger = logger;
    }

    /// <summary>Entry point của Hangfire job — gọi nghiệp vụ dò lệch lịch quảng cáo rồi log kết quả; ném exception để Hangfire ghi nhận và retry.</summary>
    public async Task Execute()
    {
        _logger.LogInformation("AdsScheduleReconcileJob: Bắt đầu dò lệch lịch quảng cáo");

        try
        {
            // The run is not failed because of drift or per-campaign errors. Those are only logged
            // below. Only an exception from the service call fails the run.
            var result = await _scheduleService.ReconcileAllAsync(SystemUserId, SystemUserName);

            _logger.LogInformation("AdsScheduleReconcileJob: {Summary}", result.Summary);

            // One warning per drifting campaign, with all its drifting windows joined on one line.
            foreach (var drift in result.Items.Where(x => x.HasDrift))
            {
                _logger.LogWarning(
                    "AdsScheduleReconcileJob: Chiến dịch \"{CampaignName}\" ({CampaignId}) lệch {Count} khung giờ: {Detail}",
                    drift.CampaignName, drift.CampaignId, drift.Items.Count,
                    string.Join("; ", drift.Items.Select(d => $"{d.Window} — {d.KindStr}")));
            }

            // A campaign with Error set could not be compared and is logged separately from drift.
            foreach (var failed in result.Items.Where(x => x.Error != null))
            {
                _logger.LogError(
                    "AdsScheduleReconcileJob: Không kiểm tra được chiến dịch \"{CampaignName}\" ({CampaignId}): {Error}",
                    failed.CampaignName, failed.CampaignId, failed.Error);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AdsScheduleReconcileJob: Lỗi khi dò lệch lịch quảng cáo");
            throw;
        }
    }
}
