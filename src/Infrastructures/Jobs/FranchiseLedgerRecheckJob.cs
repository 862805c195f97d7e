using Hangfire;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
/// Job rà soát lại sổ cái tài chính của các đơn nhượng quyền và ghi nhật ký kết quả.
/// </summary>
public class FranchiseLedgerRecheckJob
{
    private readonly IFranchiseLedgerService _ledger;
    private readonly ILogger<FranchiseLedgerRecheckJob> _logger;

    public FranchiseLedgerRecheckJob(IFranchiseLedgerService ledger, ILogger<FranchiseLedgerRecheckJob> logger)
    {
        _ledger = ledger;
        _logger = logger;
    }

    /// <summary>
    /// Only one recheck runs at a time; a second run waits up to 30 minutes for the lock. There is
    /// no try/catch here, so exceptions go straight to the scheduler.
    /// </summary>
    [DisableConcurrentExecution(timeoutInSeconds: 1800)]
    public async Task Execute()
    {
        // Per-order problems are reported as counts in the result rather than thrown.
        var result = await _ledger.RecheckAsync();
        _logger.LogInformation(
            "[FranchiseLedgerRecheckJob] {Orders} đơn · chèn {Inserted} · đổi {Changed} · vấn đề {Issues} · lỗi {Errors}",
            result.OrderCount, result.InsertedCount, result.ChangedCount, result.IssueCount, result.ErrorCount);
    }
}
