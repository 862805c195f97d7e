/*
 * Computes monthly cashback for the previous calendar month in UTC. It loads promotion programs of
 * type 4, with status 2 or 4, whose StartAt–EndAt range overlaps that month. For each program it
 * reads the reward tiers, then counts each customer's Applied usage logs in the month and sums
 * their OriginalFee. It picks one tier per customer, turns it into an amount, and credits that
 * amount through the wallet service tagged with the period string. Programs are handled one after
 * another, and customers within a program likewise.
 */
using Lada.Framework.Data.Domains.Promotions;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;
using Soldevel.BackEnd.Infrastructures.Services.Promotions;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
/// Hangfire recurring job chạy đầu tháng — tính hoàn thưởng cho từng khách dựa trên số đơn tháng trước.
/// </summary>
public class PromotionCashbackJob
{
    private readonly IRepository<PromotionProgram> _programRepo;
    private readonly IRepository<PromotionRewardRule> _ruleRepo;
    private readonly IRepository<PromotionUsageLog> _usageLogRepo;
    private readonly IPromotionWalletService _walletService;
    private readonly ILogger<PromotionCashbackJob> _logger;

    public PromotionCashbackJob(
        IRepository<PromotionProgram> programRepo,
        IRepository<PromotionRewardRule> ruleRepo,
        IRepository<PromotionUsageLog> usageLogRepo,
        IPromotionWalletService walletService,
        ILogger<PromotionCashbackJob> logger)
    {
        _programRepo = programRepo;
        _ruleRepo = ruleRepo;
        _usageLogRepo = usageLogRepo;
        _walletService = walletService;
        _logger = logger;
    }

    public async Task Execute()
    {
        var now = DateTime.UtcNow;
        var previousMonth = now.AddMonths(-1);
        // AddMonths(-1) may clamp the day on a short month, but only Year and Month are kept. The
        // result is midnight UTC on the 1st of the previous month.
        var periodStart = new DateTime(previousMonth.Year, previousMonth.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        // Exclusive upper bound for the usage-log filter (CreatedTime < periodEnd). The program
        // overlap test uses it inclusively (StartAt <= periodEnd).
        var periodEnd = periodStart.AddMonths(1);
        // The same period string is passed to CreditWallet and embedded in each description.
        var period = previousMonth.ToString("yyyy-MM"); // e.g. "2026-06"

        _logger.LogInformation("[PromotionCashbackJob] Bắt đầu tính hoàn thưởng kỳ {Period}", period);

        // Tìm chương trình CashbackPromotionBonus (type=4) đang ACTIVE hoặc đã kết thúc trong tháng trước
        var programs = await _programRepo.QueryAll()
            .Where(p => (int)p.PromotionType == 4
                && ((int)p.Status == 2 || (int)p.Status == 4) // ACTIVE hoặc ENDED
                && p.StartAt <= periodEnd
                && p.EndAt >= periodStart
                && !p.IsDeleted)
            .ToListAsync();

        foreach (var program in programs)
        {
            // Ascending order here does not decide the match; the tier lookup below re-sorts
            // descending.
            var rules = await _ruleRepo.Query()
                .Where(r => r.PromotionProgramId == program.Id)
                .OrderBy(r => r.MinOrders)
                .ToListAsync();

            // A program with no tiers is logged and skipped, so none of its customers are
            // credited.
            if (!rules.Any())
            {
                _logger.LogWarning("[PromotionCashbackJob] Chương trình {ProgramId} không có reward rules", program.Id);
                continue;
            }

            // Group usage logs by customer, đếm số đơn tháng trước
            var customerOrderCounts = await _usageLogRepo.QueryAll()
                .Where(l => l.PromotionProgramId == program.Id
                    && (int)l.UsageStatus == 1 // Applied
                    && l.CreatedTime >= periodStart
                    && l.CreatedTime < periodEnd)
                .GroupBy(l => l.CustomerId)
                .Select(g => new
                {
                    CustomerId = g.Key,
                    OrderCount = g.Count(),
                    TotalFee = g.Sum(l => l.OriginalFee)
                })
                .ToListAsync();

            foreach (var customer in customerOrderCounts)
            {
                // Tìm tier phù hợp nhất
                var matchedRule = rules
                    .Where(r => customer.OrderCount >= r.MinOrders
                        && (r.MaxOrders == 0 || customer.OrderCount <= r.MaxOrders))
                    .OrderByDescending(r => r.MinOrders)
                    .FirstOrDefault();

                // A customer below every tier's MinOrders gets nothing.
                if (matchedRule == null) continue;

                // Tính số tiền hoàn
                decimal cashback = 0;
                // A percentage takes precedence over a fixed amount. For example, a TotalFee of
                // 200000 at 5 percent gives 10000. If both values are zero or negative, cashback
                // stays 0.
                if (matchedRule.RewardPercent > 0)
                {
                    cashback = customer.TotalFee * matchedRule.RewardPercent / 100m;
                }
                else if (matchedRule.RewardFixedAmount > 0)
                {
                    cashback = matchedRule.RewardFixedAmount;
                }

                // Zero or negative amounts are never credited.
                if (cashback <= 0) continue;

                // An open-ended tier prints as "∞", e.g. "tier 6-∞ đơn".
                var description = $"Hoàn thưởng kỳ {period}: {customer.OrderCount} đơn, " +
                    $"tier {matchedRule.MinOrders}-{(matchedRule.MaxOrders > 0 ? matchedRule.MaxOrders.ToString() : "∞")} đơn";

                // Cộng vào ví khách
                var result = await _walletService.CreditWallet(
                    customerId: customer.CustomerId,
                    amount: cashback,
                    programId: program.Id,
                    orderId: null,
                    period: period,
                    description: description);

                _logger.LogInformation(
                    "[PromotionCashbackJob] Hoàn {Amount:N0}đ cho KH {CustomerId}, {OrderCount} đơn, chương trình {ProgramId}",
                    cashback, customer.CustomerId, customer.OrderCount, program.Id);
            }
        }

        _logger.LogInformation("[PromotionCashbackJob] Hoàn tất kỳ {Period}", period);
    }
}
