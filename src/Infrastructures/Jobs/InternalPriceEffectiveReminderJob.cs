using Hangfire;
using Lada.Framework.Infrastructures.Services.Network;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
/// Job nhắc trước 2 loại hạn chót: bảng giá sắp áp dụng và phiếu quyết toán
/// sắp tự xác nhận.
/// </summary>
public class InternalPriceEffectiveReminderJob
{
    private readonly IInternalPriceService _prices;
    private readonly IFranchiseNotifier _notifier;
    private readonly ILogger<InternalPriceEffectiveReminderJob> _logger;

    public InternalPriceEffectiveReminderJob(
        IInternalPriceService prices,
        IFranchiseNotifier notifier,
        ILogger<InternalPriceEffectiveReminderJob> logger)
    {
        _prices = prices;
        _notifier = notifier;
        _logger = logger;
    }

    [DisableConcurrentExecution(timeoutInSeconds: 600)]
    public async Task Execute()
    {
        // "Hôm nay" theo giờ Việt Nam
        var vietnamToday = DateTimeOffset.Now.ToOffset(FranchiseSettlementRules.VietnamOffset).Date;

        // 1. Bảng giá sắp áp dụng
        var priceReminded = await _prices.SendEffectiveSoonRemindersAsync(vietnamToday);

        // 2. Phiếu quyết toán sắp tự xác nhận
        var settlementReminded = await _notifier.NotifySettlementAutoConfirmSoonAsync(vietnamToday);

        _logger.LogInformation(
            "[InternalPriceEffectiveReminderJob] Nhắc bảng giá sắp áp dụng: {Price} người; nhắc hạn xác nhận phiếu: {Settlement} người",
            priceReminded, settlementReminded);
    }
}
