/*
 * Finds cashiers who still hold collected order money past a deadline and records a violation for
 * each, plus a ticket when a penalty level matches. Execute loads the current config, then
 * GetCashierDebts reads every order finance row, resolves franchise wallet holders and passes both
 * to the static ComputeCashierDebts. That method totals, per cashier, the COD and fees they hold
 * and the earliest collection time. For each cashier past the deadline, ProcessUserDebt compares
 * that total with wallet deposits made up to the deadline, counts earlier violations in the reset
 * cycle to choose a level, and then writes the violation and the ticket.
 */
using Lada.Framework.Data.Domains.Rewards;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Domains.Finance.Wallets;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
/// Job tự động xử phạt thu ngân giữ quá hạn nộp tiền
/// Tìm user đang giữ tiền quá deadline → tạo violation + ticket
/// </summary>
public class AutoPenaltyJob
{
    private readonly IRepository<AutoPenaltyConfig> _configRepo;
    private readonly IRepository<AutoPenaltyLevel> _levelRepo;
    private readonly IRepository<UserCashViolation> _violationRepo;
    private readonly IRepository<RewardPenaltyTicket> _ticketRepo;
    private readonly IRepository<OrderFin> _orderFinRepo;
    private readonly IRepository<Transaction> _transactionRepo;
    private readonly ILogger<AutoPenaltyJob> _logger;
    /// <summary>
    /// Optional dependency; when it is not supplied, no franchise wallet holders are resolved and
    /// no collected amount is excluded from a cashier's debt.
    /// </summary>
    private readonly IFranchiseLedgerService? _franchiseLedger;

    public AutoPenaltyJob(
        IRepository<AutoPenaltyConfig> configRepo,
        IRepository<AutoPenaltyLevel> levelRepo,
        IRepository<UserCashViolation> violationRepo,
        IRepository<RewardPenaltyTicket> ticketRepo,
        IRepository<OrderFin> orderFinRepo,
        IRepository<Transaction> transactionRepo,
        ILogger<AutoPenaltyJob> logger,
        IFranchiseLedgerService? franchiseLedger = null)
    {
        _configRepo = configRepo;
        _levelRepo = levelRepo;
        _violationRepo = violationRepo;
        _ticketRepo = ticketRepo;
        _orderFinRepo = orderFinRepo;
        _transactionRepo = transactionRepo;
        _logger = logger;
        _franchiseLedger = franchiseLedger;
    }

    /// <summary>
    /// Entry point của job
    /// </summary>
    public async Task Execute()
    {
        _logger.LogInformation("AutoPenaltyJob: Bắt đầu chạy...");

        // 1. Lấy config đang hoạt động
        var config = await _configRepo.Query()
            .Include(c => c.Levels)
            .Where(c => c.EffectiveTo == null)
            .OrderByDescending(c => c.EffectiveFrom)
            .FirstOrDefaultAsync();

        // The active config is the newest one with no EffectiveTo, loaded with its Levels for the
        // later level lookup; a missing, disabled or paused config ends the run before any data is
        // read.
        if (config == null || !config.IsEnabled || config.IsPaused)
        {
            _logger.LogInformation("AutoPenaltyJob: Skipped (disabled/paused hoặc chưa có config)");
            return;
        }

        // 2. Tìm tất cả thu ngân đang giữ tiền
        var cashierDebts = await GetCashierDebts();

        if (!cashierDebts.Any())
        {
            _logger.LogInformation("AutoPenaltyJob: Không có user nào đang cầm tiền");
            return;
        }

        _logger.LogInformation("AutoPenaltyJob: Tìm thấy {Count} user cầm tiền", cashierDebts.Count);

        // 3. Xử lý từng user
        foreach (var debt in cashierDebts)
        {
            // Each cashier is handled inside its own try/catch, so an exception for one is logged
            // and the loop moves on to the next.
            try
            {
                // Tính deadline từ thời điểm nhận tiền sớm nhất
                if (!debt.EarliestCollectedTime.HasValue)
                {
                    _logger.LogDebug("AutoPenaltyJob: User {UserId} không có EarliestCollectedTime, skip", debt.UserId);
                    continue;
                }
                var earliestTime = debt.EarliestCollectedTime.Value;
                // The deadline is the cutoff time on the collection day if collection came before
                // the cutoff, otherwise on the following day, then one more day is added below.
                // Example with a 10:00 cutoff: collected 08:30 on day D gives D 10:00, then D+1
                // 10:00; collected 14:00 on D gives D+1 10:00, then D+2 10:00.
                var deadlineDate = earliestTime.TimeOfDay < config.CutoffTimeNextDay 
                    ? earliestTime.Date.Add(config.CutoffTimeNextDay)
                    : earliestTime.Date.AddDays(1).Add(config.CutoffTimeNextDay);
                
                // The wall-clock deadline is pinned to the server's current offset, whatever
                // offset the collection time carried.
                var deadlineAt = new DateTimeOffset(deadlineDate, DateTimeOffset.Now.Offset).AddDays(1);
                // The business date is the calendar day of the earliest collection, and it is the
                // key for the one-violation-per-user-per-day check.
                var businessDate = earliestTime.Date;

                // Nếu còn chưa tới deadline thì skip
                if (DateTimeOffset.Now < deadlineAt)
                {
                    _logger.LogDebug("AutoPenaltyJob: User {UserId} chưa tới deadline ({DeadlineAt}), skip", debt.UserId, deadlineAt);
                    continue;
                }

                // Log để kiểm tra logic
                _logger.LogInformation(
                    "AutoPenaltyJob: User {UserId}, EarliestCollectedTime={EarliestCollectedTime}, BusinessDate={BusinessDate}, Deadline={DeadlineAt}",
                    debt.UserId, earliestTime, businessDate, deadlineAt);
                
                await ProcessUserDebt(debt, businessDate, deadlineAt, config);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "AutoPenaltyJob: Lỗi xử lý user {UserId}", debt.UserId);
            }
        }

        _logger.LogInformation("AutoPenaltyJob: Hoàn thành");
    }

    /// <summary>
    /// Xử lý một user debt: kiểm tra đã nộp chưa, tạo violation + ticket nếu cần
    /// </summary>
    private async Task ProcessUserDebt(
        CashierDebt debt,
        DateTime businessDate,
        DateTimeOffset deadlineAt,
        AutoPenaltyConfig config)
    {
        // 1. Kiểm tra đã có violation cho ngày này chưa (idempotent)
        var existingViolation = await _violationRepo.Query()
            .AnyAsync(v => v.UserId == debt.UserId && v.BusinessDate == businessDate);

        // This check ignores violation status, so any existing row for the user and date, whether
        // Open, Penalized or Canceled, prevents a second one.
        if (existingViolation)
        {
            _logger.LogDebug("AutoPenaltyJob: User {UserId} / {BusinessDate} đã có violation, skip", debt.UserId, businessDate);
            return;
        }

        // 2. Tính số tiền đã nộp trước deadline
        var amountPaid = await CalculateAmountPaid(debt.UserId, deadlineAt);

        // 3. Nếu đã nộp đủ thì không cần phạt
        if (amountPaid >= debt.AmountDue)
        {
            _logger.LogDebug("AutoPenaltyJob: User {UserId} đã nộp đủ ({AmountPaid} >= {AmountDue})", debt.UserId, amountPaid, debt.AmountDue);
            return;
        }

        var outstandingAmount = debt.AmountDue - amountPaid;

        // 4. Tính số lần vi phạm trong chu kỳ
        var cycleStart = GetCycleStart(config.ResetPolicy);
        // Canceled violations do not count toward the level. For example, two other violations
        // earlier in the cycle give violationCount 3 for the new one.
        var currentCount = await _violationRepo.Query()
            .Where(v => v.UserId == debt.UserId && v.BusinessDate >= cycleStart.DateTime && v.Status != ViolationStatus.Canceled)
            .CountAsync();
        var violationCount = currentCount + 1;

        // 5. Tạo violation
        var violation = new UserCashViolation
        {
            UserId = debt.UserId,
            BusinessDate = businessDate,
            DeadlineAt = deadlineAt,
            AmountDue = debt.AmountDue,
            AmountPaid = amountPaid,
            OutstandingAmount = outstandingAmount,
            ViolationCountAtCreation = violationCount,
            ConfigIdApplied = config.Id,
            Status = ViolationStatus.Open,
            CreatedTime = DateTimeOffset.Now
        };

        // A DbUpdateException on insert is treated as another run having already stored this user
        // and date, so the method stops without creating a ticket.
        try
        {
            await _violationRepo.InsertAsync(violation);
        }
        catch (DbUpdateException)
        {
            // Race condition: job khác đã insert rồi
            _logger.LogWarning("AutoPenaltyJob: Duplicate violation cho User {UserId} / {BusinessDate}, skip", debt.UserId, businessDate);
            return;
        }

        _logger.LogInformation("AutoPenaltyJob: Tạo violation #{ViolationId} cho User {UserId}, lần thứ {Count}", violation.Id, debt.UserId, violationCount);

        // 6. Lookup level matching
        var level = config.Levels?
            .Where(l => l.FromCount <= violationCount && (l.ToCount == null || l.ToCount >= violationCount))
            .FirstOrDefault();

        // With no matching level the violation stays Open and no ticket is written, and later runs
        // skip this date because a violation already exists.
        if (level == null)
        {
            _logger.LogWarning("AutoPenaltyJob: Không tìm thấy level cho violationCount={Count}", violationCount);
            return;
        }

        // 7. Tạo ticket
        var ticket = new RewardPenaltyTicket
        {
            Code = $"RP-{DateTime.Now:yyyyMMdd}-{Guid.NewGuid().ToString("N")[..6].ToUpper()}",
            UserId = debt.UserId,
            TicketType = TicketType.Debit,
            Source = TicketSource.AutoPenalty,
            Amount = level.PenaltyAmount,
            Reason = level.ActionType == PenaltyActionType.Warning
                ? $"Nhắc nhở: Nộp tiền trễ ngày {businessDate:dd/MM/yyyy} (lần {violationCount})"
                : $"Phạt nộp tiền trễ ngày {businessDate:dd/MM/yyyy} (lần {violationCount}), còn thiếu {outstandingAmount:N0}đ",
            Status = level.ActionType == PenaltyActionType.Warning ? TicketStatus.Completed : TicketStatus.Executed,
            ViolationId = violation.Id,
            BusinessDate = businessDate,
            CreatedTime = DateTimeOffset.Now
        };

        // The ticket is inserted before the violation is moved to Penalized. If the insert throws,
        // the error reaches the per-user catch in Execute and the violation is left Open.
        await _ticketRepo.InsertAsync(ticket);

        // 8. Cập nhật violation status
        violation.Status = ViolationStatus.Penalized;
        await _violationRepo.UpdateAsync(violation);

        _logger.LogInformation("AutoPenaltyJob: Tạo ticket #{TicketId} ({ActionType}, {Amount}đ) cho User {UserId}", ticket.Id, level.ActionType, level.PenaltyAmount, debt.UserId);
    }

    /// <summary>
    /// Trả về số tiền mỗi thu ngân đang giữ, bỏ qua các khoản
    /// thuộc ví nhượng quyền tại thời điểm tạo đơn.
    /// </summary>
    private async Task<List<CashierDebt>> GetCashierDebts()
    {
        // All non-deleted order finance rows are loaded into memory together with their order's
        // creation time, which is needed for the franchise coverage check.
        var rows = await _orderFinRepo.Query()
            .Where(of => !of.IsDeleted)
            .Select(of => new { Fin = of, of.Order.CreatedTime })
            .ToListAsync();

        var walletHolders = new Dictionary<int, FranchiseWalletHolder>();
        if (_franchiseLedger != null)
        {
            // Ids come from all three cashier roles; zero or negative ids are dropped and
            // duplicates removed, so each cashier is resolved once, one awaited call at a time.
            var candidateIds = rows
                .SelectMany(r => new[] { r.Fin.CodCashierId, r.Fin.SourceFeeCashierId, r.Fin.DestFeeCashierId })
                .Where(id => id > 0)
                .Distinct();

            foreach (var id in candidateIds)
            {
                var holder = await _franchiseLedger.ResolveWalletHolderAsync(id);
                // Only cashiers that resolve to a holder are added, so a missing key means the
                // cashier's collections are never excluded.
                if (holder != null)
                    walletHolders[id] = holder;
            }
        }

        return ComputeCashierDebts(rows.Select(r => (r.Fin, r.CreatedTime)), walletHolders);
    }

    /// <summary>
    /// Lõi tính toán (tách riêng để test được):
    /// cộng COD, cước gửi và cước phát theo thu ngân đã nhận,
    /// bỏ qua khoản mà ví nhượng quyền của thu ngân bao phủ tại thời điểm tạo đơn.
    /// </summary>
    public static List<CashierDebt> ComputeCashierDebts(
        IEnumerable<(OrderFin Fin, DateTimeOffset? CreatedTime)> rows,
        IReadOnlyDictionary<int, FranchiseWalletHolder> walletHolders)
    {
        var debts = new Dictionary<int, decimal>();
        var earliestTimes = new Dictionary<int, DateTimeOffset>();

        // Returns false when the cashier has no holder; otherwise the holder decides whether it
        // covers the order's creation time.
        bool Covers(int cashierId, DateTimeOffset? created) =>
            walletHolders.TryGetValue(cashierId, out var holder) && holder.Covers(created);

        // Each row can add up to three amounts, COD, source fee and destination fee, each to the
        // cashier who collected it. A part counts only if it has a positive cashier id and a
        // collection time, its stage is not NotCollectedYet, Canceled or Adjusted, and it is not
        // covered.
        foreach (var (of, created) in rows)
        {
            // Tiền COD
            if (of.CodCashierId > 0 && of.CodCollectedTime.HasValue
                && of.CodStage != OrderFinEnum.OrderCodStage.NotCollectedYet
                && of.CodStage != OrderFinEnum.OrderCodStage.Canceled
                && of.CodStage != OrderFinEnum.OrderCodStage.Adjusted
                && !Covers(of.CodCashierId, created))
            {
                // Example: a cashier collected COD 500,000 at 09:00 and a source fee of 30,000 at
                // 08:00; the total is 530,000 and the earliest time is 08:00.
                AddDebt(debts, of.CodCashierId, of.CollectAmount);
                UpdateEarliestTime(earliestTimes, of.CodCashierId, of.CodCollectedTime.Value);
            }

            // Cước gửi
            if (of.SourceFeeCashierId > 0 && of.SourceFeeCollectedTime.HasValue
                && of.SourceFeeStage != OrderFinEnum.OrderFeeStage.NotCollectedYet
                && of.SourceFeeStage != OrderFinEnum.OrderFeeStage.Canceled
                && of.SourceFeeStage != OrderFinEnum.OrderFeeStage.Adjusted
                && !Covers(of.SourceFeeCashierId, created))
            {
                AddDebt(debts, of.SourceFeeCashierId, of.SourceFee);
                UpdateEarliestTime(earliestTimes, of.SourceFeeCashierId, of.SourceFeeCollectedTime.Value);
            }

            // Cước phát
            if (of.DestFeeCashierId > 0 && of.DestFeeCollectedTime.HasValue
                && of.DestFeeStage != OrderFinEnum.OrderFeeStage.NotCollectedYet
                && of.DestFeeStage != OrderFinEnum.OrderFeeStage.Canceled
                && of.DestFeeStage != OrderFinEnum.OrderFeeStage.Adjusted
                && !Covers(of.DestFeeCashierId, created))
            {
                AddDebt(debts, of.DestFeeCashierId, of.DestFee);
                UpdateEarliestTime(earliestTimes, of.DestFeeCashierId, of.DestFeeCollectedTime.Value);
            }
        }

        // Cashiers whose summed amount is zero or negative are dropped. Every AddDebt call is
        // paired with UpdateEarliestTime, so each remaining cashier has an earliest time.
        return debts
            .Where(d => d.Value > 0)
            .Select(d => new CashierDebt
            {
                UserId = d.Key,
                AmountDue = d.Value,
                EarliestCollectedTime = earliestTimes.ContainsKey(d.Key) ? earliestTimes[d.Key] : null
            })
            .ToList();
    }

    /// <summary>
    /// Cộng tiền vào debt
    /// </summary>
    private static void AddDebt(Dictionary<int, decimal> debts, int cashierId, decimal amount)
    {
        // The first amount for a cashier starts the total from zero.
        if (!debts.ContainsKey(cashierId))
            debts[cashierId] = 0;
        debts[cashierId] += amount;
    }

    /// <summary>
    /// Cập nhật thời gian sớm nhất cashier nhận tiền
    /// </summary>
    private static void UpdateEarliestTime(Dictionary<int, DateTimeOffset> earliestTimes, int cashierId, DateTimeOffset collectedTime)
    {
        // Keeps the minimum: a later collection never replaces an earlier one already stored.
        if (!earliestTimes.ContainsKey(cashierId) || collectedTime < earliestTimes[cashierId])
        {
            earliestTimes[cashierId] = collectedTime;
        }
    }

    /// <summary>
    /// Tính số tiền đã nộp từ wallet transactions trước deadline
    /// </summary>
    private async Task<decimal> CalculateAmountPaid(int userId, DateTimeOffset deadlineAt)
    {
        // Tính tiền nộp VÀO ví nội bộ (TransactionType.Deposit = 4), không phải tiền rút ra
        var amountPaid = await _transactionRepo.Query()
            .Where(t => !t.IsDeleted
                && t.Wallet != null && t.Wallet.UserId == userId
                && t.TransactionType == TransactionType.Deposit
                && t.CreatedTime.HasValue
                && t.CreatedTime <= deadlineAt)
            .SumAsync(t => t.Amount);

        return amountPaid;
    }

    /// <summary>
    /// Lấy đầu chu kỳ dựa trên ResetPolicy
    /// </summary>
    private static DateTimeOffset GetCycleStart(ResetPolicy policy)
    {
        var now = DateTimeOffset.Now;

        // Quarterly maps the current month to the first month of its quarter; for August, (8 - 1)
        // / 3 * 3 + 1 = 7, so the cycle starts on July 1. Never returns MinValue so every
        // violation counts, and any other value falls back to the monthly start.
        return policy switch
        {
            ResetPolicy.Monthly => new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, now.Offset),
            ResetPolicy.Quarterly => new DateTimeOffset(now.Year, ((now.Month - 1) / 3) * 3 + 1, 1, 0, 0, 0, now.Offset),
            ResetPolicy.Never => DateTimeOffset.MinValue,
            _ => new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, now.Offset)
        };
    }

    /// <summary>
    /// Lớp chứa debt của 1 thu ngân
    /// </summary>
    public sealed class CashierDebt
    {
        public int UserId { get; set; }
        public decimal AmountDue { get; set; }
        /// <summary>
        /// Null makes Execute skip the cashier, since no deadline can be derived without it.
        /// </summary>
        public DateTimeOffset? EarliestCollectedTime { get; set; }
    }
}
