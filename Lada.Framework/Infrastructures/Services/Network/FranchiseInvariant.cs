using System.Globalization;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>Whether the booked lines of an order add up to what a replay from an empty ledger expects, and where not.</summary>
public sealed record FranchiseInvariantCheck(bool Balanced, string Explanation);

/// <summary>
/// The check run on ended orders: per office and line code, the booked lines (reversals included)
/// must add up to the lines a plan from an empty ledger would insert. Reconciliation lines (E8)
/// come only from a reconciliation and are left out.
/// </summary>
public static class FranchiseInvariant
{
    /// <summary>Delivered, finished, returned, cancelled or destroyed: nothing more will move.</summary>
    public static bool IsEnded(OrderStatus status) => status is OrderStatus.Delivered or OrderStatus.Completed
        or OrderStatus.Closed or OrderStatus.Cancel or OrderStatus.Returned or OrderStatus.ReturnToSenderSuccess
        or OrderStatus.Destroy or OrderStatus.ReturnDestroy or OrderStatus.Archived;

    public static FranchiseInvariantCheck CheckReplay(
        FranchiseLedgerOrder order, IReadOnlyList<FranchiseWalletEntry> entries, IReadOnlyList<FranchiseWalletEntry> expected)
    {
        static bool counts(FranchiseWalletEntry e) =>
            !e.IsDeleted && FranchiseLedgerPlanner.IsOrderCode(e.EntryCode) && e.EntryCode != FranchiseLedgerPlanner.CodeReconcileSale
            && e.Status is not (WalletEntryStatus.Voided or WalletEntryStatus.Cancelled or WalletEntryStatus.Superseded);

        var booked = entries.Where(e => e.OrderId == order.OrderId && counts(e))
            .GroupBy(e => (e.AgencyId, e.EntryCode)).ToDictionary(g => g.Key, g => g.Sum(e => e.Amount));
        var wanted = expected.Where(counts)
            .GroupBy(e => (e.AgencyId, e.EntryCode)).ToDictionary(g => g.Key, g => g.Sum(e => e.Amount));

        var gaps = booked.Keys.Union(wanted.Keys)
            .OrderBy(k => k.EntryCode, StringComparer.Ordinal).ThenBy(k => k.AgencyId)
            .Select(k => (Key: k, Booked: booked.GetValueOrDefault(k), Wanted: wanted.GetValueOrDefault(k)))
            .Where(x => x.Booked != x.Wanted)
            .Select(x => $"{x.Key.EntryCode} bưu cục #{x.Key.AgencyId}: sổ {Money(x.Booked)}, kỳ vọng {Money(x.Wanted)}")
            .ToList();

        return gaps.Count == 0
            ? new FranchiseInvariantCheck(true, string.Empty)
            : new FranchiseInvariantCheck(false, $"Đơn {order.OrderCode}: sổ Ví lệch bản dựng lại — " + string.Join("; ", gaps) + ".");
    }

    private static string Money(decimal v) => v.ToString("#,##0", CultureInfo.GetCultureInfo("vi-VN")) + " đ";
}
