/*
 * Works out the settlement period before the current time, asks the settlement service to generate
 * settlements for it, then logs created, refreshed and skipped counts. Hangfire allows one run at
 * a time, waiting up to 1800 seconds for the lock. There is no try/catch, so exceptions go
 * straight to Hangfire.
 */
using Hangfire;
using Lada.Framework.Infrastructures.Services.Network;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
/// Job hàng tháng tạo đối soát nhượng quyền cho kỳ trước của thời điểm job chạy.
/// </summary>
public class FranchiseSettlementMonthlyJob
{
    private readonly IFranchiseSettlementService _service;
    private readonly ILogger<FranchiseSettlementMonthlyJob> _logger;

    public FranchiseSettlementMonthlyJob(IFranchiseSettlementService service, ILogger<FranchiseSettlementMonthlyJob> logger)
    {
        _service = service;
        _logger = logger;
    }

    [DisableConcurrentExecution(timeoutInSeconds: 1800)]
    public async Task Execute()
    {
        var period = FranchiseSettlementRules.PreviousPeriodOf(DateTimeOffset.Now);
        // agencyId is left null, and this job's fixed name is passed as the actor instead of a
        // user name.
        var result = await _service.GenerateForPeriodAsync(period, agencyId: null, actorUserName: "franchise-settlement-monthly");
        _logger.LogInformation("[FranchiseSettlementMonthlyJob] Kỳ {Period}: tạo {Created}, làm mới {Refreshed}, bỏ qua {Skipped}",
            period, result.Created, result.Refreshed, result.Skipped);
    }
}
