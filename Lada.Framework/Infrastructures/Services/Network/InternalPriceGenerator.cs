using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>Counts of a regeneration: cells recomputed, and hand-corrected cells left as they were.</summary>
public sealed record InternalPriceRegenerateOutcome(int RegeneratedCount, int KeptOverriddenCount);

/// <summary>
/// Sinh giá nội bộ từ bảng niêm yết: giá = giá niêm yết × hệ số, làm tròn lên theo bước làm tròn.
/// </summary>
public static class InternalPriceGenerator
{
    public const decimal MinCoefficient = 0.01m;
    public const decimal MaxCoefficient = 10m;
    public static readonly IReadOnlyList<int> RoundingSteps = [1, 10, 100, 500, 1000];

    public static string? ValidateCoefficient(decimal? coefficient)
    {
        if (coefficient == null) return "Thiếu hệ số.";
        if (coefficient < MinCoefficient || coefficient > MaxCoefficient)
            return $"Hệ số phải từ {MinCoefficient} đến {MaxCoefficient}.";
        if (decimal.Round(coefficient.Value, 4) != coefficient.Value) return "Hệ số tối đa 4 chữ số thập phân.";
        return null;
    }

    public static string? ValidateRoundingStep(int roundingStep) =>
        RoundingSteps.Contains(roundingStep) ? null : "Bước làm tròn phải là " + string.Join(", ", RoundingSteps) + " đồng.";

    /// <summary>A price must be whole đồng and not negative.</summary>
    public static string? ValidateValue(decimal value) =>
        value < 0 ? "Giá không được âm." : decimal.Round(value, 0) != value ? "Giá phải là số đồng chẵn." : null;

    /// <summary>
    /// Base price times coefficient, rounded up to the rounding step (a zero or negative step means
    /// whole đồng). Prices per step (step/range-step types) round the same way.
    /// </summary>
    public static decimal Apply(decimal basePrice, decimal coefficient, PriceType priceType, int roundingStep)
    {
        var raw = basePrice * coefficient;
        var step = roundingStep > 0 ? roundingStep : 1;
        return Math.Ceiling(raw / step) * step;
    }

    /// <summary>New cells from the listed frame at one coefficient.</summary>
    public static List<InternalPriceCell> CreateCells(IReadOnlyList<InternalPriceFrameEntry> frame, decimal? coefficient, int roundingStep) =>
        frame.Select(e => new InternalPriceCell
        {
            RouteId = e.Key.RouteId,
            RouteName = e.RouteName,
            PriceType = e.Key.PriceType,
            MinWeight = e.Key.MinWeight,
            MaxWeight = e.Key.MaxWeight,
            StepWeight = e.StepWeight,
            BasePrice = e.BasePrice,
            Coefficient = coefficient,
            Value = coefficient is { } k ? Apply(e.BasePrice, k, e.Key.PriceType, roundingStep) : e.BasePrice,
            SortOrder = e.SortOrder
        }).ToList();

    /// <summary>
    /// New cells from the frame, each taking the coefficient, value and override flag of the source
    /// version's cell at the same step; steps the source lacks are generated at <paramref name="coefficient"/>.
    /// </summary>
    public static List<InternalPriceCell> CopyCells(IReadOnlyList<InternalPriceFrameEntry> frame, IEnumerable<InternalPriceCell> sourceCells,
        decimal? coefficient, int roundingStep)
    {
        var source = sourceCells.GroupBy(InternalPriceTierKey.Of).ToDictionary(g => g.Key, g => g.First());
        var cells = CreateCells(frame, coefficient, roundingStep);
        foreach (var cell in cells)
        {
            if (!source.TryGetValue(InternalPriceTierKey.Of(cell), out var s)) continue;
            cell.Coefficient = s.Coefficient;
            cell.IsOverridden = s.IsOverridden;
            cell.Value = s.IsOverridden || s.Coefficient == null
                ? s.Value
                : Apply(cell.BasePrice, s.Coefficient.Value, cell.PriceType, roundingStep);
        }
        return cells;
    }

    /// <summary>
    /// Recomputes every cell at the coefficient; hand-corrected cells keep their value unless
    /// <paramref name="overwriteOverridden"/>.
    /// </summary>
    public static InternalPriceRegenerateOutcome Regenerate(IEnumerable<InternalPriceCell> cells, decimal coefficient, int roundingStep,
        bool overwriteOverridden)
    {
        int regenerated = 0, kept = 0;
        foreach (var cell in cells)
        {
            if (cell.IsOverridden && !overwriteOverridden) { kept++; continue; }
            cell.Coefficient = coefficient;
            cell.Value = Apply(cell.BasePrice, coefficient, cell.PriceType, roundingStep);
            cell.IsOverridden = false;
            regenerated++;
        }
        return new InternalPriceRegenerateOutcome(regenerated, kept);
    }
}
