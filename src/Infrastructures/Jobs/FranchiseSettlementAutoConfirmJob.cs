using Hangfire;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
/// Job tự xác nhận phiếu quyết toán quá hạn chót.
///
/// <para>
/// <c>[DisableConcurrentExecution]</c> 10 phút: Hangfire chặn 2 instance job
/// này chạy song song; lock tự nhả sau 10 phút.
/// </para>
/// </summary>
public class FranchiseSettlementAutoConfirmJob
{
    private readonly IFranchiseSettlementService _service;
    private readonly ILogger<FranchiseSettlementAutoConfirmJob> _logger;

    public FranchiseSettlementAutoConfirmJob(
        IFranchiseSettlementService service,
        ILogger<FranchiseSettlementAutoConfirmJob> logger)
    {
        _service = service;
        _logger = logger;
    }

    [DisableConcurrentExecution(timeoutInSeconds: 600)]
    public async Task Execute()
    {
        // Returns the count of slips confirmed in this run; the 600-second concurrency lock keeps
        // two runs from confirming the same overdue slips at once.
        var count = await _service.AutoConfirmDueAsync();
        // Logged on every run, even when the count is zero, so each run leaves a trace.
        _logger.LogInformation(
            "[FranchiseSettlementAutoConfirmJob] Tự xác nhận {Count} phiếu", count);
    }
}
