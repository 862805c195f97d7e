using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>What a side keeps of the listed price: the amount and its share of the listed price in percent.</summary>
public sealed record InternalPriceRetain(decimal? Amount, decimal? Percent);

/// <summary>
/// One route/weight step of the balance check: the listed price, what the agency pays for the
/// carriage, the pickup and delivery fees, and what each side keeps when it sells at the listed
/// price — at the step's own weight and at its upper weight.
/// </summary>
public sealed record InternalPriceBalanceRow
{
    public int RouteId { get; init; }
    public string? RouteName { get; init; }
    public PriceType PriceType { get; init; }
    public int MinWeight { get; init; }
    public int MaxWeight { get; init; }
    public int StepWeight { get; init; }
    public int UpperWeight { get; init; }
    public decimal ListedPrice { get; init; }
    public decimal? PurchasePrice { get; init; }
    public decimal? PickupFee { get; init; }
    public decimal? DeliveryFee { get; init; }
    public decimal? ListedAtUpper { get; init; }
    public decimal? PurchaseAtUpper { get; init; }
    public decimal? PickupAtUpper { get; init; }
    public decimal? DeliveryAtUpper { get; init; }

    /// <summary>An agency selling at the listed price keeps the listed price less its purchase price.</summary>
    public InternalPriceRetain AgencySells { get; init; } = new(null, null);

    /// <summary>Fenlelix selling at the listed price keeps it less the pickup and delivery fees it pays the agencies.</summary>
    public InternalPriceRetain FenlelixSells { get; init; } = new(null, null);
    public InternalPriceRetain AgencySellsAtUpper { get; init; } = new(null, null);
    public InternalPriceRetain FenlelixSellsAtUpper { get; init; } = new(null, null);
    public InternalPriceBalanceLevel Level { get; init; }
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}

public sealed record InternalPriceBalanceResult(
    IReadOnlyList<InternalPriceBalanceRow> Rows,
    IReadOnlyList<string> Messages,
    int NegativeCount,
    int BelowThresholdCount,
    int IncompleteCount);

/// <summary>
/// Checks that the internal tables leave each side something of the listed price: per step of the
/// listed frame, a negative retain is an error, one under the minimum percent a warning, and a
/// step some table lacks is incomplete.
/// </summary>
public static class InternalPriceBalanceCheck
{
    public static InternalPriceBalanceResult Compute(
        IReadOnlyList<InternalPriceFrameEntry> frame,
        IReadOnlyList<InternalPriceCell> purchaseCells,
        IReadOnlyList<InternalPriceCell> pickupCells,
        IReadOnlyList<InternalPriceCell> deliveryCells,
        decimal minRetainPercent)
    {
        var rows = new List<InternalPriceBalanceRow>();
        int negative = 0, below = 0, incomplete = 0;

        foreach (var e in frame.Where(e => e.Key.RouteId != null))
        {
            var notes = new List<string>();
            var purchase = Find(purchaseCells, e.Key);
            var pickup = Find(pickupCells, e.Key with { RouteId = null }) ?? Find(pickupCells, e.Key);
            var delivery = Find(deliveryCells, e.Key with { RouteId = null }) ?? Find(deliveryCells, e.Key);
            if (purchase == null) notes.Add("Thiếu giá mua (bảng cước theo tuyến).");
            if (pickup == null) notes.Add("Thiếu phí lấy hàng.");
            if (delivery == null) notes.Add("Thiếu phí giao hàng.");

            var upper = e.Key.MaxWeight > 0 ? e.Key.MaxWeight : e.Key.MinWeight + Math.Max(e.StepWeight, 0);
            decimal? atUpper(decimal? value) => value is { } v ? v * Steps(e.Key, e.StepWeight, upper) : null;

            var agency = Retain(e.BasePrice, purchase?.Value);
            var lada = Retain(e.BasePrice, pickup == null || delivery == null ? null : pickup.Value + delivery.Value);
            var listedUpper = atUpper(e.BasePrice)!.Value;
            var agencyUpper = Retain(listedUpper, atUpper(purchase?.Value));
            var ladaUpper = Retain(listedUpper, pickup == null || delivery == null ? null : atUpper(pickup.Value + delivery.Value));

            var retains = new[] { agency, lada, agencyUpper, ladaUpper };
            var level = InternalPriceBalanceLevel.Ok;
            if (retains.Any(r => r.Amount < 0))
            {
                level = InternalPriceBalanceLevel.Error;
                negative++;
                notes.Add("Một bên bán theo giá niêm yết bị lỗ.");
            }
            else if (retains.Any(r => r.Percent is { } p && p < minRetainPercent))
            {
                level = InternalPriceBalanceLevel.Warning;
                below++;
                notes.Add($"Một bên giữ lại dưới {minRetainPercent:0.##}% giá niêm yết.");
            }
            if (purchase == null || pickup == null || delivery == null)
            {
                incomplete++;
                if (level == InternalPriceBalanceLevel.Ok) level = InternalPriceBalanceLevel.Warning;
            }

            rows.Add(new InternalPriceBalanceRow
            {
                RouteId = e.Key.RouteId!.Value,
                RouteName = e.RouteName,
                PriceType = e.Key.PriceType,
                MinWeight = e.Key.MinWeight,
                MaxWeight = e.Key.MaxWeight,
                StepWeight = e.StepWeight,
                UpperWeight = upper,
                ListedPrice = e.BasePrice,
                PurchasePrice = purchase?.Value,
                PickupFee = pickup?.Value,
                DeliveryFee = delivery?.Value,
                ListedAtUpper = listedUpper,
                PurchaseAtUpper = atUpper(purchase?.Value),
                PickupAtUpper = atUpper(pickup?.Value),
                DeliveryAtUpper = atUpper(delivery?.Value),
                AgencySells = agency,
                FenlelixSells = lada,
                AgencySellsAtUpper = agencyUpper,
                FenlelixSellsAtUpper = ladaUpper,
                Level = level,
                Notes = notes
            });
        }

        var messages = new List<string>();
        if (frame.Count == 0) messages.Add("Chưa có bảng niêm yết để đối chiếu.");
        if (negative > 0) messages.Add($"{negative} nấc có bên bán bị lỗ.");
        if (below > 0) messages.Add($"{below} nấc có bên giữ lại dưới {minRetainPercent:0.##}%.");
        if (incomplete > 0) messages.Add($"{incomplete} nấc thiếu giá ở ít nhất một bảng.");
        return new InternalPriceBalanceResult(rows, messages, negative, below, incomplete);
    }

    private static InternalPriceCell? Find(IReadOnlyList<InternalPriceCell> cells, InternalPriceTierKey key) =>
        cells.FirstOrDefault(c => InternalPriceTierKey.Of(c) == key);

    /// <summary>Step prices are per started step of weight; other prices are flat over their band.</summary>
    private static int Steps(InternalPriceTierKey key, int stepWeight, int upper) =>
        key.PriceType is PriceType.StepPrice or PriceType.RangeStepPrice && stepWeight > 0
            ? Math.Max(1, (int)Math.Ceiling((upper - key.MinWeight) / (decimal)stepWeight))
            : 1;

    private static InternalPriceRetain Retain(decimal listed, decimal? cost)
    {
        if (cost is not { } c) return new InternalPriceRetain(null, null);
        var amount = listed - c;
        return new InternalPriceRetain(amount, listed > 0 ? Math.Round(amount * 100m / listed, 2) : null);
    }
}
