using System.Globalization;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Infrastructures.Helpers;

namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>
/// Quy tắc phiếu quyết toán tháng: kỳ (yyyyMM, giờ Việt Nam), mã phiếu, chuyển trạng thái, hạn xác
/// nhận theo ngày làm việc, bút toán thuộc kỳ, tổng hợp, biên bản và bảng kê.
/// </summary>
public static class FranchiseSettlementRules
{
    public static readonly TimeSpan VietnamOffset = TimeSpan.FromHours(7);

    /// <summary>The month before <paramref name="now"/> (Vietnam time) as yyyyMM.</summary>
    public static int PreviousPeriodOf(DateTimeOffset now)
    {
        var vn = now.ToOffset(VietnamOffset);
        var first = new DateTime(vn.Year, vn.Month, 1).AddMonths(-1);
        return first.Year * 100 + first.Month;
    }

    public static bool IsValidPeriod(int period) => period / 100 is >= 2000 and <= 2100 && period % 100 is >= 1 and <= 12;

    /// <summary>From the first day of the month 00:00 (+07:00) to the first day of the next month, exclusive.</summary>
    public static (DateTimeOffset From, DateTimeOffset To) PeriodRange(int period)
    {
        var from = new DateTimeOffset(period / 100, period % 100, 1, 0, 0, 0, VietnamOffset);
        return (from, from.AddMonths(1));
    }

    /// <summary>"QT-{agency code}-{yyyyMM}".</summary>
    public static string Code(string agencyCode, int period) =>
        $"QT-{agencyCode}-{period.ToString(CultureInfo.InvariantCulture)}";

    public static string StatusName(FranchiseSettlementStatus status) => EnumHelper.GetDescription(status);

    /// <summary>Draft → Published → Confirmed → Locked → Invoiced, one step at a time.</summary>
    public static bool CanTransition(FranchiseSettlementStatus from, FranchiseSettlementStatus to) => (from, to) switch
    {
        (FranchiseSettlementStatus.Draft, FranchiseSettlementStatus.Published) => true,
        (FranchiseSettlementStatus.Published, FranchiseSettlementStatus.Confirmed) => true,
        (FranchiseSettlementStatus.Confirmed, FranchiseSettlementStatus.Locked) => true,
        (FranchiseSettlementStatus.Locked, FranchiseSettlementStatus.Invoiced) => true,
        _ => false
    };

    /// <summary>The day <paramref name="workingDays"/> working days after <paramref name="today"/>, skipping Sundays and holidays.</summary>
    public static DateTime ConfirmDeadline(DateTime today, int workingDays, ISet<DateTime> holidays)
    {
        var day = today.Date;
        var left = Math.Max(0, workingDays);
        while (left > 0)
        {
            day = day.AddDays(1);
            if (day.DayOfWeek != DayOfWeek.Sunday && !holidays.Contains(day)) left--;
        }
        return day;
    }

    /// <summary>Auto confirmation runs the day after the deadline.</summary>
    public static bool IsAutoConfirmDue(DateTime? deadline, DateTime today) => deadline != null && today.Date > deadline.Value.Date;

    /// <summary>
    /// An entry belongs to the settlement when it is bound to it, or when it is unbound, counts in
    /// the balance and happened before the period end.
    /// </summary>
    public static bool BelongsTo(FranchiseWalletEntry e, int settlementId, DateTimeOffset periodTo)
    {
        if (e.IsDeleted) return false;
        if (e.SettlementId is { } sid) return settlementId > 0 && sid == settlementId;
        return FranchiseLedgerPlanner.CountsInBalance(e) && e.EventAt < periodTo;
    }

    /// <summary>Sum and count of the balance-counting entries by type, ordered by entry code.</summary>
    public static List<FranchiseSettlementTotal> Totals(IEnumerable<FranchiseWalletEntry> entries) =>
        entries.Where(FranchiseLedgerPlanner.CountsInBalance)
            .GroupBy(e => e.EntryType)
            .Select(g => new FranchiseSettlementTotal
            {
                EntryType = g.Key,
                EntryCode = FranchiseLedgerPlanner.EntryCode(g.Key),
                Amount = g.Sum(e => e.Amount),
                EntryCount = g.Count()
            })
            .OrderBy(t => t.EntryCode, StringComparer.Ordinal)
            .ToList();

    public static FranchiseSettlementMinutes Minutes(IEnumerable<FranchiseWalletEntry> entries, decimal opening)
    {
        var list = entries.Where(FranchiseLedgerPlanner.CountsInBalance).ToList();
        var deposit = list.Where(e => e.EntryType == WalletEntryType.TopUp).Sum(e => e.Amount);
        var withdrawal = list.Where(e => e.EntryType is WalletEntryType.Withdrawal or WalletEntryType.WithdrawalRequested
                                          or WalletEntryType.RedrawRejected).Sum(e => e.Amount);
        var all = list.Sum(e => e.Amount);
        var movementEntries = list.Where(e => e.EntryType is not (WalletEntryType.TopUp or WalletEntryType.Withdrawal
                                                  or WalletEntryType.WithdrawalRequested or WalletEntryType.RedrawRejected));
        return new FranchiseSettlementMinutes(opening, all - deposit - withdrawal, deposit, withdrawal, opening + all,
            Totals(movementEntries));
    }

    /// <summary>
    /// Positive entries go on the Fenlelix-to-agency statement, negative ones (as positive amounts)
    /// on the agency-to-Fenlelix one; amounts include VAT at <paramref name="vatRate"/> (0.08 = 8%).
    /// Wallet movements (top-ups, withdrawals) are not services and stay off both.
    /// </summary>
    public static FranchiseStatements Statements(IEnumerable<FranchiseWalletEntry> entries, decimal vatRate)
    {
        var services = entries.Where(FranchiseLedgerPlanner.CountsInBalance)
            .Where(e => e.EntryType is not (WalletEntryType.TopUp or WalletEntryType.Withdrawal
                        or WalletEntryType.WithdrawalRequested or WalletEntryType.RedrawRejected or WalletEntryType.Transfer))
            .ToList();

        List<FranchiseStatementLine> Lines(IEnumerable<FranchiseWalletEntry> side, int sign) => side
            .GroupBy(e => e.EntryType)
            .Select(g =>
            {
                var gross = g.Sum(e => e.Amount) * sign;
                var beforeVat = Math.Round(gross / (1 + vatRate), 0, MidpointRounding.AwayFromZero);
                return new FranchiseStatementLine(g.Key, FranchiseLedgerPlanner.EntryCode(g.Key),
                    FranchiseLedgerPlanner.EntryName(g.Key), g.Count(), gross, beforeVat, gross - beforeVat);
            })
            .OrderBy(l => l.EntryCode, StringComparer.Ordinal)
            .ToList();

        var toAgency = Lines(services.Where(e => e.Amount > 0), 1);
        var toFenlelix = Lines(services.Where(e => e.Amount < 0), -1);
        return new FranchiseStatements(toAgency, toFenlelix,
            toAgency.Sum(l => l.AmountIncludingVat), toFenlelix.Sum(l => l.AmountIncludingVat)) { VatRate = vatRate };
    }

    /// <summary>
    /// Sales to customers: COD collected and fees of orders without COD. A fee order takes the
    /// order's own price when <paramref name="feeOf"/> knows it, else the ledger amount. One line
    /// an order and kind.
    /// </summary>
    public static List<FranchiseSaleToCustomerLine> SaleToCustomer(IEnumerable<FranchiseWalletEntry> entries, Func<int, decimal?> feeOf)
    {
        var list = entries.Where(e => !e.IsDeleted && e.Status != WalletEntryStatus.Cancelled)
            .DistinctBy(e => e.Id).ToList();
        var codOrders = list.Where(e => e.EntryType == WalletEntryType.CodCollection && e.OrderId != null)
            .Select(e => e.OrderId!.Value).ToHashSet();

        var lines = new List<FranchiseSaleToCustomerLine>();
        foreach (var g in list.Where(e => e.EntryType is WalletEntryType.CodCollection or WalletEntryType.SaleToCustomer)
                     .GroupBy(e => (e.OrderId, e.EntryType)))
        {
            var first = g.OrderBy(e => e.EventAt).First();
            lines.Add(new FranchiseSaleToCustomerLine(g.Key.OrderId, first.OrderCode,
                g.Key.EntryType == WalletEntryType.CodCollection ? "COD" : "Bán cho khách",
                Math.Abs(g.Sum(e => e.Amount)), first.EventAt));
        }
        foreach (var g in list.Where(e => e.EntryType == WalletEntryType.ShippingFee && e.OrderId != null
                                          && !codOrders.Contains(e.OrderId.Value))
                     .GroupBy(e => e.OrderId!.Value))
        {
            var first = g.OrderBy(e => e.EventAt).First();
            var amount = feeOf(g.Key) ?? Math.Abs(g.Sum(e => e.Amount));
            lines.Add(new FranchiseSaleToCustomerLine(g.Key, first.OrderCode, "Cước", amount, first.EventAt));
        }
        return lines.OrderBy(l => l.EventAt).ThenBy(l => l.OrderId).ToList();
    }
}
