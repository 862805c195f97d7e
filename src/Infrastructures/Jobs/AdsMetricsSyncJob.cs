using Lada.Framework.Data.Domains.Ads;
using Lada.Framework.Data.Repositories;
using Soldevel.BackEnd.Infrastructures.Services.Ads;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
/// Hangfire job đồng bộ số liệu quảng cáo của các tài khoản quảng cáo đang hoạt động (không phải tài khoản quản lý) trong cửa sổ LookbackDays ngày gần nhất.
/// </summary>
public class AdsMetricsSyncJob
{
    /// <summary>Số ngày của cửa sổ kéo số liệu, tính cả hôm nay.</summary>
    public const int LookbackDays = 7;

    private const string SystemUserName = "System";
    private const int SystemUserId = 0;

    private readonly IAdsMetricService _metricService;
    private readonly IRepository<AdsAccount> _accountRepository;
    private readonly ILogger<AdsMetricsSyncJob> _logger;

    public AdsMetricsSyncJob(
        IAdsMetricService metricService,
        IRepository<AdsAccount> accountRepository,
        ILogger<AdsMetricsSyncJob> logger)
    {
        _metricService = metricService;
        _accountRepository = accountRepository;
        _logger = logger;
    }

    /// <summary>Entry point của Hangfire job — kéo số liệu của tất cả tài khoản đang hoạt động; ném exception để Hangfire ghi nhận và retry.</summary>
    public async Task Execute()
    {
        // This count only decides whether to skip and what to log. The service call below picks
        // its own accounts.
        var activeAccountCount = await _accountRepository.Query()
            .CountAsync(x => x.IsActive && !x.IsManager && !x.IsDeleted);
        if (activeAccountCount == 0)
        {
            _logger.LogInformation("AdsMetricsSyncJob: Chưa có tài khoản quảng cáo nào bật đồng bộ định kỳ — bỏ qua.");
            return;
        }

        // Uses server local time. With LookbackDays = 7, a run on the 10th pulls the 4th through
        // the 10th.
        var toDate = DateOnly.FromDateTime(DateTime.Now);
        var fromDate = toDate.AddDays(-(LookbackDays - 1));

        _logger.LogInformation(
            "AdsMetricsSyncJob: Bắt đầu kéo số liệu {From} → {To} cho {Count} tài khoản",
            fromDate, toDate, activeAccountCount);

        try
        {
            var result = await _metricService.SyncAllActiveAccountsAsync(
                fromDate, toDate, SystemUserId, SystemUserName);

            // A non-success result becomes an exception, so Hangfire marks the run failed and
            // retries it.
            if (result.Result != Lada.Framework.DTO.Result.Success)
            {
                throw new InvalidOperationException(result.Message);
            }

            // A successful summary that contains "Lỗi:" means some accounts failed. It is logged
            // as a warning without failing the job, so those accounts are not retried until the
            // next run.
            if (result.Message.Contains("Lỗi:", StringComparison.Ordinal))
            {
                _logger.LogWarning("AdsMetricsSyncJob: {Summary}", result.Message);
            }
            else
            {
                _logger.LogInformation("AdsMetricsSyncJob: {Summary}", result.Message);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AdsMetricsSyncJob: Không kéo được số liệu quảng cáo");
            // Rethrown after logging so Hangfire records the failure and retries.
            throw;
        }
    }
}
