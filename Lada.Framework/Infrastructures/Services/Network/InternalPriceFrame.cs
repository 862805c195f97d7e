using System.Globalization;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>Where a price cell sits: route (none for column-only tables), price type and weight band.</summary>
public readonly record struct InternalPriceTierKey(int? RouteId, PriceType PriceType, int MinWeight, int MaxWeight)
{
    /// <summary>"0–0,5 kg".</summary>
    public string WeightLabel => InternalPriceFrame.FormatKg(MinWeight) + "–" + InternalPriceFrame.FormatKg(MaxWeight) + " kg";

    public static InternalPriceTierKey Of(InternalPriceCell cell) => new(cell.RouteId, cell.PriceType, cell.MinWeight, cell.MaxWeight);
}

/// <summary>One step of the listed price table a version is built from.</summary>
public sealed record InternalPriceFrameEntry(
    InternalPriceTierKey Key,
    string? RouteName,
    int StepWeight,
    decimal BasePrice,
    int SortOrder);

/// <summary>The listed frame of a kind, with what could not be read into it.</summary>
public sealed record InternalPriceFrameResult(IReadOnlyList<InternalPriceFrameEntry> Entries, IReadOnlyList<string> Warnings);

public enum InternalPriceFrameDiffKind
{
    /// <summary>A step of the listed table the version lacks.</summary>
    DroppedFromRef = 1,
    /// <summary>A step of the version no longer in the listed table.</summary>
    AddedToRef = 2,
    BasePriceChanged = 3,
    StepWeightChanged = 4
}

/// <summary>One difference between a version's cells and the current listed table.</summary>
public sealed record InternalPriceFrameDiff(
    InternalPriceFrameDiffKind Kind,
    InternalPriceTierKey Key,
    string? RouteName,
    decimal? SnapshotBasePrice,
    decimal? CurrentBasePrice,
    int? SnapshotStepWeight,
    int? CurrentStepWeight,
    string Message);

/// <summary>How far a version's cells are from the current listed table.</summary>
public sealed record InternalPriceFrameCheck(IReadOnlyList<InternalPriceFrameDiff> Diffs)
{
    public int MissingCount => Diffs.Count(d => d.Kind == InternalPriceFrameDiffKind.DroppedFromRef);
    public int ExtraCount => Diffs.Count(d => d.Kind == InternalPriceFrameDiffKind.AddedToRef);
    public int ChangedCount => Diffs.Count(d => d.Kind is InternalPriceFrameDiffKind.BasePriceChanged or InternalPriceFrameDiffKind.StepWeightChanged);
    public bool IsAligned => Diffs.Count == 0;
}

/// <summary>The listed price frame: weight formatting, step description and comparison with version cells.</summary>
public static class InternalPriceFrame
{
    /// <summary>Grams as kilograms in Vietnamese notation: 500 → "0,5", 2000 → "2".</summary>
    public static string FormatKg(int grams) =>
        (grams / 1000m).ToString("0.###", CultureInfo.GetCultureInfo("vi-VN"));

    /// <summary>"Tuyến X · ByWeight 0–0,5 kg", the route part left out for column-only tables.</summary>
    public static string Describe(InternalPriceTierKey key, string? routeName)
    {
        var route = key.RouteId == null ? string.Empty : (string.IsNullOrWhiteSpace(routeName) ? $"Tuyến #{key.RouteId}" : routeName) + " · ";
        return $"{route}{key.PriceType} {key.WeightLabel}";
    }

    /// <summary>Compares the cells with the frame by key; the first entry/cell of a key counts.</summary>
    public static InternalPriceFrameCheck Compare(IReadOnlyList<InternalPriceFrameEntry> frame, IEnumerable<InternalPriceCell> cells)
    {
        var refByKey = frame.GroupBy(e => e.Key).ToDictionary(g => g.Key, g => g.First());
        var cellByKey = cells.GroupBy(InternalPriceTierKey.Of).ToDictionary(g => g.Key, g => g.First());
        var diffs = new List<InternalPriceFrameDiff>();

        foreach (var (key, e) in refByKey)
        {
            if (!cellByKey.TryGetValue(key, out var c))
            {
                diffs.Add(new InternalPriceFrameDiff(InternalPriceFrameDiffKind.DroppedFromRef, key, e.RouteName, null, e.BasePrice,
                    null, e.StepWeight, $"{Describe(key, e.RouteName)}: bảng niêm yết có, bản giá thiếu."));
                continue;
            }
            if (c.BasePrice != e.BasePrice)
                diffs.Add(new InternalPriceFrameDiff(InternalPriceFrameDiffKind.BasePriceChanged, key, e.RouteName, c.BasePrice, e.BasePrice,
                    c.StepWeight, e.StepWeight, $"{Describe(key, e.RouteName)}: giá niêm yết {c.BasePrice:#,##0} → {e.BasePrice:#,##0}."));
            else if (c.StepWeight != e.StepWeight)
                diffs.Add(new InternalPriceFrameDiff(InternalPriceFrameDiffKind.StepWeightChanged, key, e.RouteName, c.BasePrice, e.BasePrice,
                    c.StepWeight, e.StepWeight, $"{Describe(key, e.RouteName)}: bước cân {FormatKg(c.StepWeight)} → {FormatKg(e.StepWeight)} kg."));
        }
        foreach (var (key, c) in cellByKey.Where(kv => !refByKey.ContainsKey(kv.Key)))
            diffs.Add(new InternalPriceFrameDiff(InternalPriceFrameDiffKind.AddedToRef, key, c.RouteName, c.BasePrice, null,
                c.StepWeight, null, $"{Describe(key, c.RouteName)}: bản giá có, bảng niêm yết không còn."));

        return new InternalPriceFrameCheck(diffs);
    }

    /// <summary>
    /// The listed frame of a table kind from the listed prices (the default customer's, without
    /// goods category). Route tables (distance, internal cost) take every route's steps; the pickup
    /// and delivery tables have no route and take the steps of the shortest route as their columns.
    /// Prices on a route that no longer exists are left out with a warning.
    /// </summary>
    public static InternalPriceFrameResult Build(InternalPriceTableKind kind, IEnumerable<Lada.Framework.Data.Domains.Finance.Quotations.Price> prices,
        IEnumerable<Lada.Framework.Data.Domains.Finance.Quotations.Route> routes)
    {
        var warnings = new List<string>();
        var routeList = routes.Where(r => !r.IsDeleted)
            .OrderBy(r => r.DistanceMin ?? int.MaxValue).ThenBy(r => r.DisplayOrder).ThenBy(r => r.Id).ToList();
        var routeOrder = routeList.Select((r, i) => (r.Id, i)).ToDictionary(x => x.Id, x => x.i);
        var live = prices.Where(p => !p.IsDeleted && p.GoodsCategoryId == null).ToList();

        var orphan = live.Where(p => !routeOrder.ContainsKey(p.RouteId)).Select(p => p.RouteId).Distinct().ToList();
        if (orphan.Count > 0)
            warnings.Add($"Bảng niêm yết có giá trên tuyến không còn: #{string.Join(", #", orphan)} — bỏ qua.");
        live = live.Where(p => routeOrder.ContainsKey(p.RouteId)).ToList();
        if (live.Count == 0)
        {
            warnings.Add("Bảng niêm yết chưa có giá nào.");
            return new InternalPriceFrameResult(Array.Empty<InternalPriceFrameEntry>(), warnings);
        }

        var byRoute = kind is InternalPriceTableKind.Pickup or InternalPriceTableKind.Delivery
            ? live.Where(p => p.RouteId == live.OrderBy(x => routeOrder[x.RouteId]).First().RouteId)
            : live;
        var columnOnly = kind is InternalPriceTableKind.Pickup or InternalPriceTableKind.Delivery;
        var entries = byRoute
            .OrderBy(p => routeOrder[p.RouteId]).ThenBy(p => p.PriceType).ThenBy(p => p.MinWeight).ThenBy(p => p.DisplayOrder)
            .Select(p => new InternalPriceFrameEntry(
                new InternalPriceTierKey(columnOnly ? null : p.RouteId, p.PriceType, p.MinWeight, p.MaxWeight),
                columnOnly ? null : routeList[routeOrder[p.RouteId]].Name,
                p.StepWeight, p.Value, 0))
            .ToList();

        var duplicates = entries.GroupBy(e => e.Key).Where(g => g.Count() > 1).ToList();
        foreach (var d in duplicates)
            warnings.Add($"{Describe(d.Key, d.First().RouteName)}: bảng niêm yết có {d.Count()} dòng trùng nấc — lấy dòng đầu.");
        entries = entries.GroupBy(e => e.Key).Select(g => g.First()).ToList();
        return new InternalPriceFrameResult(entries.Select((e, i) => e with { SortOrder = i + 1 }).ToList(), warnings);
    }
}
