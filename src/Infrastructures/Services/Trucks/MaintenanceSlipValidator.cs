/*
 * Turns the model's slip transcription into bounded, normalized data and derives warnings from it.
 * Clean builds a new SlipExtraction field by field: it collapses and truncates text, maps unknown
 * enum values to fallbacks and drops out-of-range numbers. LineWarnings and DocumentWarnings then
 * check amounts and dates on the cleaned result, and ParseDate and ToActionType read the date and
 * action values.
 */
using System.Globalization;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks;

/// <summary>
/// Làm sạch kết quả model trả; đừng dựa vào việc schema ràng buộc là đủ.
/// </summary>
public static class MaintenanceSlipValidator
{
    /// <summary>Ngưỡng hợp lý của một số tiền trên phiếu sửa xe, VND.</summary>
    public static readonly decimal MaxAmount = 10_000_000_000m;

    private const int MaxText = 300;
    private const int MaxLines = 100;

    /// <summary>
    /// These sets hold the allowed enum values and compare them case-sensitively. Actions leaves
    /// out none, so Clean maps a none action to null, the same as any unknown value.
    /// </summary>
    private static readonly HashSet<string> Kinds =
        new(new[] { "part", "labor", "service", "fee", "other" }, StringComparer.Ordinal);
    private static readonly HashSet<string> Actions =
        new(new[] { "replace", "repair", "inspect", "rotate", "other" }, StringComparer.Ordinal);
    private static readonly HashSet<string> DocumentKinds =
        new(new[] { "invoice", "slip", "quote", "other" }, StringComparer.Ordinal);

    public static SlipExtraction Clean(SlipExtraction raw, out List<string> warnings)
    {
        warnings = [];
        var lines = new List<SlipLine>();
        foreach (var line in raw.Lines ?? [])
        {
            // Lines with no raw text are dropped and the rest are renumbered from 1, so the
            // model's own index is discarded. Three kept lines get indexes 1, 2 and 3 even if the
            // model skipped numbers.
            if (line == null || string.IsNullOrWhiteSpace(line.RawText)) continue;
            // The count is checked before adding, so at most 100 lines are kept. The warning
            // appears only when a 101st non-blank line exists.
            if (lines.Count == MaxLines)
            {
                warnings.Add($"Phiếu có hơn {MaxLines} dòng — chỉ giữ {MaxLines} dòng đầu.");
                break;
            }
            lines.Add(new SlipLine
            {
                Index = lines.Count + 1,
                RawText = Text(line.RawText, MaxText),
                NormalizedName = Text(line.NormalizedName, MaxText) ?? Text(line.RawText, MaxText),
                Kind = Kinds.Contains(line.Kind ?? string.Empty) ? line.Kind : "other",
                Quantity = Amount(line.Quantity, allowZero: true),
                Unit = Text(line.Unit, 32),
                UnitPrice = Amount(line.UnitPrice, allowZero: true),
                Amount = Amount(line.Amount, allowZero: true),
                Action = line.Action is null || Actions.Contains(line.Action) ? line.Action : null,
                Position = Text(line.Position, 64)
            });
        }

        // The odometer value is kept only from 1 to 9,999,999 km; zero, negative or larger
        // readings become null. The document kind falls back to other when Document is null,
        // because an empty string is never in DocumentKinds.
        var odo = raw.Vehicle?.OdoKm;
        return new SlipExtraction
        {
            Document = new SlipDocument
            {
                Kind = DocumentKinds.Contains(raw.Document?.Kind ?? string.Empty) ? raw.Document!.Kind : "other",
                Number = Text(raw.Document?.Number, 64),
                Date = ParseDate(raw.Document?.Date) is { } d ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null
            },
            Garage = new SlipGarage
            {
                Name = Text(raw.Garage?.Name),
                Phone = Text(raw.Garage?.Phone, 32),
                Address = Text(raw.Garage?.Address),
                TaxCode = Text(raw.Garage?.TaxCode, 32)
            },
            Vehicle = new SlipVehicle
            {
                LicensePlate = Text(raw.Vehicle?.LicensePlate, 32),
                OdoKm = odo is > 0 and < 10000000 ? odo : null
            },
            Lines = lines,
            Totals = new SlipTotals
            {
                Subtotal = Amount(raw.Totals?.Subtotal, allowZero: true),
                Vat = Amount(raw.Totals?.Vat, allowZero: true),
                Total = Amount(raw.Totals?.Total, allowZero: true)
            },
            Confidence = raw.Confidence is "high" or "medium" or "low" ? raw.Confidence : "low",
            Warnings = (raw.Warnings ?? [])
                .Select(w => Text(w))
                .Where(w => w != null)
                .Take(20)
                .ToList()!
        };
    }

    /// <summary>
    /// Cảnh báo từng dòng — chỉ khi model trả đủ cả số lượng, đơn giá, thành tiền.
    /// </summary>
    public static IEnumerable<string> LineWarnings(SlipLine line)
    {
        // This needs all three numbers, with a positive quantity and unit price. It warns when the
        // amount differs from quantity × unit price by more than 5%. For example, 2 × 150,000 =
        // 300,000 allows a gap of 15,000, so 320,000 warns and 310,000 does not.
        if (line.Quantity is not { } qty || line.UnitPrice is not { } price || line.Amount is not { } amount) yield break;
        if (qty <= 0 || price <= 0) yield break;
        var computed = qty * price;
        if (Math.Abs(computed - amount) > computed * 0.05m)
            yield return $"Thành tiền {amount:N0} đ lệch số lượng × đơn giá ({computed:N0} đ) — kiểm lại trên phiếu.";
    }

    /// <summary>
    /// Cảnh báo cả phiếu: tổng cộng các dòng so với tổng trên phiếu, ngày trong tương lai.
    /// </summary>
    public static IEnumerable<string> DocumentWarnings(SlipExtraction extraction, DateTimeOffset now)
    {
        var amounts = extraction.Lines.Where(l => l.Amount != null).Select(l => l.Amount!.Value).ToList();
        // The comparison runs only when every line has an amount. The reference is the subtotal;
        // the total is used only when both subtotal and VAT are null, because a total that
        // includes VAT would not match the pre-tax sum of the lines. The tolerance is the larger
        // of 1,000 VND and 1%, so a reference of 5,000,000 allows a gap of 50,000.
        if (amounts.Count > 0 && amounts.Count == extraction.Lines.Count &&
            (extraction.Totals.Subtotal ?? (extraction.Totals.Vat is null ? extraction.Totals.Total : null)) is { } reference)
        {
            var sum = amounts.Sum();
            if (Math.Abs(reference - sum) > Math.Max(1000m, reference * 0.01m))
                yield return $"Cộng các dòng ({sum:N0} đ) khác tổng trên phiếu ({reference:N0} đ) — có thể sót hoặc đọc sai dòng.";
        }
        // A date counts as future only when it is more than one day past now's calendar date.
        if (ParseDate(extraction.Document.Date) is { } date && date.Date > now.Date.AddDays(1))
            yield return $"Ngày trên phiếu ({date:dd/MM/yyyy}) ở tương lai — kiểm lại.";
    }

    public static DateTime? ParseDate(string? text)
    {
        if (!DateTime.TryParseExact(text?.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            return null;
        // Only exact yyyy-MM-dd after trimming is accepted, so null input, other layouts and years
        // before 2000 all give null.
        return date.Year >= 2000 ? date : null;
    }

    /// <summary>Kiểu kết quả của LLM -> ActionType.</summary>
    public static int? ToActionType(string? action) => action switch
    {
        "replace" => 1,
        "repair" => 3,
        "inspect" => 4,
        "rotate" => 2,
        _ => null
    };

    private static decimal? Amount(decimal? value, bool allowZero)
    {
        if (value is not { } n) return null;
        // Negative values and anything from 10,000,000,000 (the same figure as MaxAmount) upward
        // become null. Kept values are rounded to two decimals.
        if (n < 0 || (!allowZero && n == 0) || n >= 10_000_000_000m) return null;
        return decimal.Round(n, 2);
    }

    private static string? Text(string? text, int max = MaxText)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Splitting on whitespace and removing empty entries collapses runs of spaces, tabs and
        // newlines into single spaces and trims both ends before the length cut.
        var collapsed = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return collapsed.Length <= max ? collapsed : collapsed[..max];
    }
}
