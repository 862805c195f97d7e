/*
 * Turns the OCR text of a repair invoice into VehicleInvoiceFields. Parse splits the text into NFC
 * lines plus a parallel copy folded to plain letters, and ReadAmounts, ReadDates and ReadPlates
 * then each scan both lists, fill their own fields and add warnings for the user to check. Labels
 * and numbers are found on the folded, lowercased copy. Because Fold keeps one character per
 * character, the same positions cut the accented original for the stored Label and Text values.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks;

/// <summary>
/// Tách số tổng, ngày hoá đơn / ngày hoàn thành và biển số từ chữ đọc được của một hoá đơn sửa xe.
/// Labels are matched without diacritics and case, so OCR text that lost its accents still reads.
/// </summary>
public static class VehicleInvoiceFieldParser
{
    /// <summary>Amounts are VND; smaller numbers on a total line are counts or rates, not money.</summary>
    private const decimal MinAmount = 1_000m;

    // Checked in this order: a payment label wins over the tax words it may carry
    // ("tổng thanh toán (đã gồm VAT)"), and tax and discount come before the plain "tổng".
    private static readonly (string Label, VehicleInvoiceAmountKind Kind)[] AmountLabels =
    {
        ("tong cong tien thanh toan", VehicleInvoiceAmountKind.PaymentTotal),
        ("tong tien thanh toan", VehicleInvoiceAmountKind.PaymentTotal),
        ("tong thanh toan", VehicleInvoiceAmountKind.PaymentTotal),
        ("so tien thanh toan", VehicleInvoiceAmountKind.PaymentTotal),
        ("tien thanh toan", VehicleInvoiceAmountKind.PaymentTotal),
        ("phai thanh toan", VehicleInvoiceAmountKind.PaymentTotal),
        ("khach phai tra", VehicleInvoiceAmountKind.PaymentTotal),
        ("con phai tra", VehicleInvoiceAmountKind.PaymentTotal),
        ("thanh toan", VehicleInvoiceAmountKind.PaymentTotal),
        ("chiet khau", VehicleInvoiceAmountKind.Discount),
        ("giam gia", VehicleInvoiceAmountKind.Discount),
        ("tien thue", VehicleInvoiceAmountKind.Tax),
        ("thue gtgt", VehicleInvoiceAmountKind.Tax),
        ("vat", VehicleInvoiceAmountKind.Tax),
        ("cong tien hang", VehicleInvoiceAmountKind.Subtotal),
        ("cong tien dich vu", VehicleInvoiceAmountKind.Subtotal),
        ("chua thue", VehicleInvoiceAmountKind.Subtotal),
        ("truoc thue", VehicleInvoiceAmountKind.Subtotal),
        ("chua co thue", VehicleInvoiceAmountKind.Subtotal),
        ("cong tien", VehicleInvoiceAmountKind.Subtotal),
        ("tong cong", VehicleInvoiceAmountKind.GrandTotal),
        ("tong so tien", VehicleInvoiceAmountKind.GrandTotal),
        ("tong tien", VehicleInvoiceAmountKind.GrandTotal),
        ("tong", VehicleInvoiceAmountKind.GrandTotal),
        ("total", VehicleInvoiceAmountKind.GrandTotal),
    };

    // Lines that carry long numbers which are not amounts (accounts, tax codes, phones, numbers).
    private static readonly string[] NotAmountLines =
    {
        "tai khoan", "so tk", "stk", "ma so thue", "mst", "dien thoai", "dt:", "hotline", "so hoa don",
        "ky hieu", "mau so", "hinh thuc", "bang chu", "viet bang chu"
    };

    private static readonly string[] CompletionDateLabels =
    {
        "ngay hoan thanh", "hoan thanh", "ngay giao xe", "giao xe", "ngay ra xuong", "ra xuong", "xuat xuong", "ngay tra xe"
    };

    /// <summary>
    /// These phrases, a bare "ngay" or a word-form date within the 40 characters before a date make
    /// it the invoice date, unless a completion or other-date label is also there, because those
    /// lists are checked first.
    /// </summary>
    private static readonly string[] InvoiceDateLabels =
    {
        "ngay hoa don", "ngay xuat hoa don", "ngay lap", "ngay chung tu", "ngay in", "ngay ban", "ngay thanh toan", "ngay ky"
    };

    // Dates that are neither the invoice date nor the completion date.
    private static readonly string[] OtherDateLabels =
    {
        "vao xuong", "nhan xe", "ngay vao", "dang kiem", "han", "ngay sinh", "cap ngay", "ngay cap"
    };

    /// <summary>
    /// Any of these anywhere on a line marks every plate on that line as labelled, and the first
    /// labelled plate is preferred over the first plate found.
    /// </summary>
    private static readonly string[] PlateLabels = { "bien so", "bks", "bien kiem soat", "so xe" };

    /// <summary>
    /// Group 1 is the integer part, either grouped in threes by dots or commas ("1.250.000",
    /// "1,250,000") or 4 to 10 plain digits, and group 2 is an optional 1- or 2-digit fraction. The
    /// lookarounds refuse a match that starts or ends inside a longer number or is followed by a
    /// percent sign, so "1.250,5" gives 1250 and 5, while "12.50" gives no match.
    /// </summary>
    private static readonly Regex AmountRegex = new(
        @"(?<![\d.,])(\d{1,3}(?:[.,]\d{3})+|\d{4,10})(?:[.,](\d{1,2}))?(?![\d.,]*\d)(?!\s*%)", RegexOptions.Compiled);

    /// <summary>
    /// Day, then month, then a four-digit year. DatesIn later drops impossible values, so
    /// "03/15/2024" matches here but is refused there for month 15.
    /// </summary>
    private static readonly Regex NumericDateRegex = new(
        @"(?<!\d)(\d{1,2})\s*[/\-.]\s*(\d{1,2})\s*[/\-.]\s*(\d{4})(?!\d)", RegexOptions.Compiled);

    private static readonly Regex WordDateRegex = new(
        @"ngay\s*(\d{1,2})\s*thang\s*(\d{1,2})\s*nam\s*(\d{4})", RegexOptions.Compiled);

    private static readonly Regex TimeRegex = new(
        @"(?<!\d)([01]?\d|2[0-3])\s*[:hH]\s*([0-5]\d)(?:\s*:\s*([0-5]\d))?(?!\d)", RegexOptions.Compiled);

    /// <summary>
    /// Runs on the upper-cased folded line: two digits, a series of one or two letters with an
    /// optional digit, then a serial of 3+2 digits with a dot or 4 to 5 digits, with an optional
    /// space, dash or dot between parts, e.g. "51F-123.45" or "29LD 1234".
    /// </summary>
    private static readonly Regex PlateRegex = new(
        @"(?<![A-Z0-9])(\d{2})\s?[-.]?\s?([A-Z]{1,2}\d?)\s?[-.]?\s?(\d{3}\.\d{2}|\d{4,5})(?![A-Z0-9])", RegexOptions.Compiled);

    /// <summary>
    /// Applied after all separators are stripped: "51F-123.45" becomes "51F12345", which passes as
    /// 2 digits, "F" and 5 digits.
    /// </summary>
    private static readonly Regex NormalizedPlateRegex = new(@"^\d{2}[A-Z]{1,2}\d{4,6}$", RegexOptions.Compiled);

    public static VehicleInvoiceFields Parse(string? text)
    {
        var fields = new VehicleInvoiceFields();
        if (string.IsNullOrWhiteSpace(text)) return fields;

        // NFC makes each accented letter a single character, which Fold needs to keep positions
        // aligned. Trim also drops the '\r' of "\r\n" endings, and empty lines are removed, so the
        // "next line" in ReadAmounts is the next non-empty one.
        var lines = text.Normalize(NormalizationForm.FormC)
            .Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToList();
        // Same count as lines, and line by line the same length, so an index found in folded[i] is
        // valid in lines[i].
        var folded = lines.Select(Fold).ToList();

        ReadAmounts(lines, folded, fields);
        ReadDates(lines, folded, fields);
        ReadPlates(lines, folded, fields);
        return fields;
    }

    /// <summary>
    /// A plate in one comparable form: upper case, no diacritics, spaces, dashes or dots
    /// ("51F-123.45" gives "51F12345"); null when it does not have the shape of a plate.
    /// </summary>
    public static string? NormalizePlate(string? plate)
    {
        if (string.IsNullOrWhiteSpace(plate)) return null;
        var sb = new StringBuilder(plate.Length);
        // Folding before upper-casing turns "đ" into "D"; the filter below then keeps only A-Z and
        // 0-9, dropping spaces, dashes and dots.
        foreach (var c in Fold(plate.Normalize(NormalizationForm.FormC)).ToUpperInvariant())
        {
            if (c is >= 'A' and <= 'Z' or >= '0' and <= '9') sb.Append(c);
        }
        var normalized = sb.ToString();
        return NormalizedPlateRegex.IsMatch(normalized) ? normalized : null;
    }

    private static void ReadAmounts(List<string> lines, List<string> folded, VehicleInvoiceFields fields)
    {
        for (var i = 0; i < lines.Count; i++)
        {
            var key = folded[i].ToLowerInvariant();
            // A plain substring test, so these words also exclude a line when they sit inside a
            // longer word.
            if (NotAmountLines.Any(key.Contains)) continue;

            // Array order decides: the first label present as whole words wins, so "tong thanh
            // toan (da gom vat)" is a PaymentTotal, not a Tax line. When nothing matches, the
            // default tuple has a null Label.
            var label = AmountLabels.FirstOrDefault(l => ContainsWord(key, l.Label));
            if (label.Label == null) continue;
            var labelEnd = key.IndexOf(label.Label, StringComparison.Ordinal) + label.Label.Length;

            // The value sits after the label on its line, or alone on the next line in tables read
            // column by column.
            var found = LastAmount(folded[i], labelEnd);
            // The next line is borrowed only when it carries no amount label of its own, so a
            // separately labelled total below is not claimed by this line.
            if (found == null && i + 1 < lines.Count && AmountLabels.All(l => !ContainsWord(folded[i + 1].ToLowerInvariant(), l.Label)))
            {
                found = LastAmount(folded[i + 1], 0);
            }
            if (found == null) continue;

            var (value, valueText, index) = found.Value;
            var labelText = lines[i];
            // When the value text appears after the start of the original line, the stored label
            // is the accented text before it. Example: "Tổng thanh toán: 1.250.000" gives Label
            // "Tổng thanh toán", Value 1250000 and ValueText "1.250.000".
            if (index <= labelText.Length && labelText.IndexOf(valueText, StringComparison.Ordinal) > 0)
            {
                labelText = labelText.Substring(0, labelText.IndexOf(valueText, StringComparison.Ordinal));
            }
            fields.AmountLines.Add(new VehicleInvoiceAmountLine
            {
                Kind = label.Kind,
                Label = labelText.Trim().TrimEnd(':', '-', '=', '.').Trim(),
                Value = value,
                ValueText = valueText
            });
        }

        // The priority is PaymentTotal, then GrandTotal, then Subtotal. Tax and Discount lines
        // stay in AmountLines but never become TotalAmount, and the break stops at the first kind
        // that has any line.
        foreach (var kind in new[] { VehicleInvoiceAmountKind.PaymentTotal, VehicleInvoiceAmountKind.GrandTotal, VehicleInvoiceAmountKind.Subtotal })
        {
            var candidates = fields.AmountLines.Where(l => l.Kind == kind).ToList();
            if (candidates.Count == 0) continue;

            // Totals come at the foot of an invoice, so the last one of the kind is taken.
            var chosen = candidates[^1];
            fields.TotalAmount = chosen.Value;
            fields.TotalAmountText = chosen.ValueText;
            fields.TotalAmountLabel = chosen.Label;
            fields.TotalAmountKind = kind;

            // Only values of the chosen kind are compared, and repeats of one value raise no
            // warning; the values are listed with vi-VN number formatting.
            var distinct = candidates.Select(c => c.Value).Distinct().ToList();
            if (distinct.Count > 1)
            {
                fields.Warnings.Add($"Chứng từ có nhiều số tổng khác nhau ({string.Join(", ", distinct.Select(v => v.ToString("N0", CultureInfo.GetCultureInfo("vi-VN"))))}) — kiểm lại số tiền.");
            }
            // Reaching Subtotal means no payment or grand total was found, so the pre-tax sum is
            // used with a warning.
            if (kind == VehicleInvoiceAmountKind.Subtotal)
            {
                fields.Warnings.Add("Chỉ thấy số cộng trước thuế, chưa thấy tổng thanh toán — kiểm lại số tiền.");
            }
            break;
        }
    }

    /// <summary>The last amount on the line at or after start: value, raw text, position.</summary>
    private static (decimal Value, string Text, int Index)? LastAmount(string line, int start)
    {
        (decimal, string, int)? last = null;
        foreach (Match m in AmountRegex.Matches(line))
        {
            if (m.Index < start) continue;
            var value = ParseAmount(m.Groups[1].Value, m.Groups[2].Success ? m.Groups[2].Value : null);
            // Drops numbers below MinAmount or above MaintenanceSlipValidator.MaxAmount, and the
            // last one left wins, so "Tổng: 3 x 150.000 = 450.000" gives 450000.
            if (value == null || value < MinAmount || value > MaintenanceSlipValidator.MaxAmount) continue;
            last = (value.Value, m.Value, m.Index);
        }
        return last;
    }

    private static decimal? ParseAmount(string integerPart, string? fraction)
    {
        var digits = new string(integerPart.Where(char.IsDigit).ToArray());
        if (!decimal.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var value)) return null;
        if (fraction != null)
        {
            // A one-digit fraction is tenths and a two-digit one is hundredths: "5" adds 0.5 and
            // "05" adds 0.05.
            value += decimal.Parse(fraction, CultureInfo.InvariantCulture) / (fraction.Length == 1 ? 10m : 100m);
        }
        return value;
    }

    private static void ReadDates(List<string> lines, List<string> folded, VehicleInvoiceFields fields)
    {
        (DateTime Date, string Text, string Label, bool HasTime)? firstUnlabelled = null;

        for (var i = 0; i < lines.Count; i++)
        {
            var key = folded[i].ToLowerInvariant();
            foreach (var (date, index, length, hasTime) in DatesIn(key))
            {
                // Only the words just before the date label it; earlier text on the line may
                // belong to another date.
                var before = key.Substring(Math.Max(0, index - 40), Math.Min(index, 40));
                var text = lines[i].Substring(index, length).Trim();
                var prefix = lines[i].Substring(0, index);
                // The label is the text since the previous number on the line.
                var lastDigit = prefix.LastIndexOfAny("0123456789".ToCharArray());
                var label = prefix.Substring(lastDigit + 1).Trim().TrimEnd(':', '-', '(').Trim();
                var isWordDate = key.Substring(index, length).StartsWith("ngay", StringComparison.Ordinal);
                if (isWordDate)
                {
                    label = "Ngày … tháng … năm";
                }

                // Completion labels are tested before the other lists, and only the first
                // completion date in the text is kept.
                if (CompletionDateLabels.Any(l => ContainsWord(before, l)))
                {
                    if (fields.CompletionDate == null)
                    {
                        fields.CompletionDate = date;
                        fields.CompletionDateText = text;
                        fields.CompletionDateLabel = label;
                        fields.CompletionDateHasTime = hasTime;
                    }
                }
                else if (OtherDateLabels.Any(l => ContainsWord(before, l)))
                {
                    continue;
                }
                else if (isWordDate || InvoiceDateLabels.Any(l => ContainsWord(before, l)) || ContainsWord(before, "ngay"))
                {
                    if (fields.InvoiceDate == null)
                    {
                        fields.InvoiceDate = date;
                        fields.InvoiceDateText = text;
                        fields.InvoiceDateLabel = label;
                        fields.InvoiceDateHasTime = hasTime;
                    }
                }
                else if (firstUnlabelled == null)
                {
                    firstUnlabelled = (date, text, label, hasTime);
                }
            }
        }

        // The fallback applies only when no labelled invoice date exists, and it adds a warning
        // asking the user to check it.
        if (fields.InvoiceDate == null && firstUnlabelled != null)
        {
            fields.InvoiceDate = firstUnlabelled.Value.Date;
            fields.InvoiceDateText = firstUnlabelled.Value.Text;
            fields.InvoiceDateLabel = firstUnlabelled.Value.Label;
            fields.InvoiceDateHasTime = firstUnlabelled.Value.HasTime;
            fields.Warnings.Add("Ngày hoá đơn lấy theo ngày đầu tiên đọc được trên chứng từ — kiểm lại.");
        }
        // Compares calendar days only. An invoice dated 10/05/2024 with completion 01/03/2024
        // warns, since 1 March is before 11 March, which is the invoice day minus 60.
        if (fields.InvoiceDate != null && fields.CompletionDate != null && fields.CompletionDate.Value.Date < fields.InvoiceDate.Value.Date.AddDays(-60))
        {
            fields.Warnings.Add("Ngày hoàn thành sớm hơn ngày hoá đơn khá nhiều — kiểm lại ngày.");
        }
    }

    /// <summary>Valid dates on a folded line, with their position, length and whether a time goes with them.</summary>
    private static IEnumerable<(DateTime Date, int Index, int Length, bool HasTime)> DatesIn(string key)
    {
        foreach (var regex in new[] { WordDateRegex, NumericDateRegex })
        {
            foreach (Match m in regex.Matches(key))
            {
                var day = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                var month = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                var year = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
                // Skips years outside 2000 to 2100 and impossible days. DaysInMonth covers leap
                // years, so 29/02/2024 passes and 29/02/2023 is dropped.
                if (year < 2000 || year > 2100 || month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(year, month)) continue;

                var date = new DateTime(year, month, day);
                var index = m.Index;
                var length = m.Length;
                var hasTime = false;

                // A time right after the date, or right before it ("10:30 15/03/2024").
                var after = TimeRegex.Match(key, m.Index + m.Length);
                var gapAfter = after.Success ? key.Substring(m.Index + m.Length, after.Index - m.Index - m.Length) : null;
                if (after.Success && gapAfter!.Trim(' ', ',', '-', 'l', 'u', 'c').Length == 0)
                {
                    date = date.Add(TimeOf(after));
                    length = after.Index + after.Length - index;
                    hasTime = true;
                }
                else
                {
                    // Every time before the date is tried, but only the one right before it can
                    // pass, because an earlier time's gap contains the later time's digits. For
                    // "10:30 15/03/2024" the span starts at "10:30".
                    foreach (Match t in TimeRegex.Matches(key.Substring(0, m.Index)))
                    {
                        var gap = key.Substring(t.Index + t.Length, m.Index - t.Index - t.Length);
                        if (gap.Trim(' ', ',', '-').Length == 0 || gap.Trim().Equals("ngay", StringComparison.Ordinal))
                        {
                            date = date.Add(TimeOf(t));
                            length = m.Index + m.Length - t.Index;
                            index = t.Index;
                            hasTime = true;
                        }
                    }
                }
                yield return (date, index, length, hasTime);
            }
        }
    }

    private static TimeSpan TimeOf(Match time) => new(
        int.Parse(time.Groups[1].Value, CultureInfo.InvariantCulture),
        int.Parse(time.Groups[2].Value, CultureInfo.InvariantCulture),
        time.Groups[3].Success ? int.Parse(time.Groups[3].Value, CultureInfo.InvariantCulture) : 0);

    private static void ReadPlates(List<string> lines, List<string> folded, VehicleInvoiceFields fields)
    {
        string? labelledPlate = null, labelledText = null, firstPlate = null, firstText = null;
        var plates = new List<string>();

        for (var i = 0; i < lines.Count; i++)
        {
            // PlateRegex expects capitals, so it runs on the upper-cased line, while labels are
            // sought in the lowercased one.
            var upper = folded[i].ToUpperInvariant();
            var key = folded[i].ToLowerInvariant();
            var labelled = PlateLabels.Any(l => ContainsWord(key, l));
            foreach (Match m in PlateRegex.Matches(upper))
            {
                var plate = NormalizePlate(m.Value);
                if (plate == null) continue;
                var raw = lines[i].Substring(m.Index, m.Length).Trim();
                if (!plates.Contains(plate)) plates.Add(plate);
                if (firstPlate == null)
                {
                    firstPlate = plate;
                    firstText = raw;
                }
                if (labelled && labelledPlate == null)
                {
                    labelledPlate = plate;
                    labelledText = raw;
                }
            }
        }

        if (plates.Count == 0) return;
        fields.LicensePlate = labelledPlate ?? firstPlate;
        fields.LicensePlateText = labelledPlate != null ? labelledText : firstText;
        // The chosen plate moves to the front; OrderBy is stable, so the others keep their order
        // of appearance.
        fields.LicensePlates = plates.OrderBy(p => p == fields.LicensePlate ? 0 : 1).ToList();
        // Plates are counted in normalized form, so "51F-123.45" and "51F 12345" are one plate and
        // give no warning.
        if (plates.Count > 1)
        {
            fields.Warnings.Add($"Chứng từ có nhiều biển số ({string.Join(", ", fields.LicensePlates)}) — kiểm lại xe.");
        }
    }

    /// <summary>
    /// The text without diacritics (đ gives d), one character for one, so positions in the folded
    /// text are positions in the original (NFC) text too.
    /// </summary>
    private static string Fold(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            if (c == 'đ') { sb.Append('d'); continue; }
            if (c == 'Đ') { sb.Append('D'); continue; }
            // Each character is decomposed alone and replaced by its first non-mark part, so "ệ"
            // gives "e". A lone combining mark has no such part and is kept as it is, so the
            // output always matches the input's length.
            var decomposed = c.ToString().Normalize(NormalizationForm.FormD);
            var baseChar = decomposed.FirstOrDefault(d => CharUnicodeInfo.GetUnicodeCategory(d) != UnicodeCategory.NonSpacingMark);
            sb.Append(baseChar == default(char) ? c : baseChar);
        }
        return sb.ToString();
    }

    /// <summary>Whether the phrase stands in the text as whole words.</summary>
    private static bool ContainsWord(string text, string phrase)
    {
        var index = text.IndexOf(phrase, StringComparison.Ordinal);
        while (index >= 0)
        {
            // An occurrence counts only with no letter or digit on either side, so "han" is not
            // found in "thanh". A phrase ending in ':' such as "dt:" needs no check after it, and
            // every occurrence is tried, not only the first.
            var startOk = index == 0 || !char.IsLetterOrDigit(text[index - 1]);
            var end = index + phrase.Length;
            var endOk = end >= text.Length || !char.IsLetterOrDigit(text[end]) || phrase.EndsWith(':');
            if (startOk && endOk) return true;
            index = text.IndexOf(phrase, index + 1, StringComparison.Ordinal);
        }
        return false;
    }
}
