using Hangfire;
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.Services.Finances;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
/// Đồng bộ hoá đơn VAT của ngày hôm trước (bán ra rồi mua vào) qua IVatInvoiceSyncService.
/// </summary>
public class VatInvoiceSyncJob
{
    private readonly IVatInvoiceSyncService _syncService;
    private readonly ILogger<VatInvoiceSyncJob> _logger;

    public VatInvoiceSyncJob(IVatInvoiceSyncService syncService, ILogger<VatInvoiceSyncJob> logger)
    {
        _syncService = syncService;
        _logger = logger;
    }

    /// <summary>Entry point của Hangfire job.</summary>
    [DisableConcurrentExecution(timeoutInSeconds: 1800)]
    public async Task Execute()
    {
        var output = await _syncService.SyncYesterdayInvoices();
        _logger.LogInformation("VatInvoiceSyncJob: bán ra — {Result} {Message}", output.Result, output.Message);

        var input = await _syncService.SyncYesterdayPurchaseInvoices();
        _logger.LogInformation("VatInvoiceSyncJob: mua vào — {Result} {Message}", input.Result, input.Message);

        // A sync that failed inside returns its failure as a result; throwing marks the Hangfire run failed.
        if (output.Result != Result.Success || input.Result != Result.Success)
            throw new InvalidOperationException($"Đồng bộ hoá đơn VAT lỗi — bán ra: {output.Message}; mua vào: {input.Message}");
    }
}
