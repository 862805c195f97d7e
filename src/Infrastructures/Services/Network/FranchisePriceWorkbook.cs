/*
 * Validates an already opened Excel workbook of franchise prices and turns it into typed price
 * lines plus one set of version-level terms, or else into a list of errors with nothing else.
 * Parse finds the two sheets by trimmed, case-insensitive name, then runs ParsePriceSheet and
 * ParseTermsSheet. Both of these append to one shared error list, so a single pass reports every
 * problem in the file. Each sheet maps its headers from row 1 through NormalizeKey and the alias
 * table, then reads data from row 2 onward. The Read and Term helpers convert raw cell values
 * through TryGetLong, TryGetDecimal and TryGetDate. Results are published only when the shared
 * error list stays empty.
 */
using System.Globalization;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using OfficeOpenXml;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Đối soát + chuyển file Excel bảng giá nhượng quyền thành các dòng có kiểu sẵn (Network Platform,
/// spec_07 §5.6 — upload). Hai sheet: <c>BangGia</c> (mỗi dòng 1 phường/xã, bám danh mục 2 cấp) và
/// <c>ThamSo</c> (7 dòng key/value).
///
/// Tách riêng để kiểm thử được phần đối soát thuần (không DB/HttpContext), giống <c>RequestTreeWorkbook</c>.
/// Danh mục: service truyền vào Dictionary&lt;id phường/xã, mục danh mục&gt;.
/// </summary>
public static class FranchisePriceWorkbook
{
    /// <summary>
    /// Sheet names are compared by FindSheet after trimming and ignoring case, so "bangGia " also
    /// matches.
    /// </summary>
    public const string PriceSheet = "BangGia";
    public const string TermsSheet = "ThamSo";

    /// <summary>
    /// Header names are stored in the form NormalizeKey produces. A header cell such as "Gia
    /// Nhuong-Quyen" (no diacritics) normalizes to "gia_nhuong_quyen" and matches ColPrice.
    /// </summary>
    public const string ColProvinceId = "id_tinh";
    public const string ColProvinceName = "ten_tinh";
    public const string ColWardId = "id_xa_phuong";
    public const string ColWardCode = "ma_dvhc";
    public const string ColWardName = "ten_xa_phuong";
    public const string ColWardType = "loai";
    public const string ColTier = "bac";
    public const string ColPrice = "gia_nhuong_quyen";
    public const string ColDeposit = "coc_theo_san_luong";
    public const string ColExpectedVolume = "san_luong_du_kien";
    public const string ColPotentialScore = "diem_tiem_nang";
    public const string ColAreaKm2 = "dien_tich_km2";
    public const string ColPopulation = "dan_so";
    public const string ColFormerUnits = "gom_don_vi_cu";
    public const string ColNote = "ghi_chu";

    /// <summary>
    /// The ThamSo sheet is a two-column key/value list located by these two header names. Its other
    /// columns are ignored.
    /// </summary>
    public const string ColTermKey = "ma_tham_so";
    public const string ColTermValue = "gia_tri";

    /// <summary>
    /// Keys of the ThamSo rows. Each key cell is normalized the same way as headers before it is
    /// looked up.
    /// </summary>
    public const string TermVersionCode = "ma_phien_ban";
    public const string TermEffectiveDate = "ngay_hieu_luc";
    public const string TermMinGuarantee = "tien_bao_dam_toi_thieu";
    public const string TermMaxGuarantee = "tien_bao_dam_toi_da";
    public const string TermGuaranteePerVehicle = "bao_dam_moi_xe_thue";
    public const string TermMinWardCount = "so_phuong_xa_toi_thieu";
    public const string TermVatRate = "thue_suat_gtgt";

    /// <summary>Header sheet BangGia — theo file mẫu (tỉnh, phường/xã, hạng, giá, tiềm năng, thông tin thêm).</summary>
    public static readonly string[] PriceColumns =
    [
        ColProvinceId, ColProvinceName, ColWardId, ColWardCode, ColWardName,
        ColWardType, ColTier, ColPrice, ColDeposit, ColExpectedVolume,
        ColPotentialScore, ColAreaKm2, ColPopulation, ColFormerUnits, ColNote
    ];

    /// <summary>Cột bắt buộc — id để map FK phường/xã (tên chỉ để Admin/Kế toán đọc).</summary>
    public static readonly string[] RequiredPriceColumns =
    [
        ColProvinceId, ColWardId, ColTier, ColPrice, ColDeposit, ColExpectedVolume
    ];

    /// <summary>7 tham số cấp phiên bản — đủ dòng mới cho đợt bảng giá (spec_07 §5.6.4 + FP_5).</summary>
    public static readonly string[] TermKeys =
    [
        TermVersionCode, TermEffectiveDate, TermMinGuarantee, TermMaxGuarantee,
        TermGuaranteePerVehicle, TermMinWardCount, TermVatRate
    ];

    /// <summary>Alias header đã chuẩn hóa (normalize) → tên chuẩn. Cho phép viết ngắn id/tên phường/xã.</summary>
    private static readonly Dictionary<string, string> HeaderAliases = new()
    {
        ["id_phuong_xa"] = ColWardId,
        ["id_phuong"] = ColWardId,
        ["id_xa"] = ColWardId,
        ["ten_phuong_xa"] = ColWardName,
        ["ten_phuong"] = ColWardName,
        ["ten_xa"] = ColWardName
    };

    /// <summary>
    /// Tried by DateTime.TryParseExact with the invariant culture. A string must fully match one
    /// pattern: "5/3/2025" passes through "d/M/yyyy", and "2025/03/05" fails.
    /// </summary>
    private static readonly string[] DateFormats = ["dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd", "dd-MM-yyyy", "d-M-yyyy", "dd/MM/yyyy HH:mm:ss", "yyyy-MM-dd HH:mm:ss"];

    /// <summary>Số kiểu Việt (thousand-separator <c>1.234.567</c> / <c>1,234,567</c>) — KHÔNG kiểu thập phân (<c>123.5</c> hoặc <c>0,08</c>).</summary>
    private static readonly System.Text.RegularExpressions.Regex ThousandsPattern = new(
        @"^-?\d{1,3}([.,]\d{3})+$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Đối soát file (đã mở sẵn) so với <paramref name="catalog"/> và các mã phiên bản đã có.
    /// Thiếu sheet/cột/giá trị, sai kiểu, tham chiếu lệch, trùng dòng, trùng phiên bản ⇒
    /// <see cref="FranchisePriceParseResult.Errors"/> (cả file, 0 thao tác).
    /// </summary>
    public static FranchisePriceParseResult Parse(
        ExcelPackage package,
        IReadOnlyDictionary<int, FranchiseWardCatalogEntry> catalog,
        ISet<string>? existingVersionCodes = null)
    {
        // Errors accumulate in result.Errors across both sheets. Lines and Terms stay empty unless
        // no error was recorded.
        var result = new FranchisePriceParseResult();
        var wsPrice = FindSheet(package, PriceSheet);
        var wsTerms = FindSheet(package, TermsSheet);
        if (wsPrice == null) result.Errors.Add(FileError(PriceSheet, "Không tìm thấy sheet \"BangGia\"."));
        if (wsTerms == null) result.Errors.Add(FileError(TermsSheet, "Không tìm thấy sheet \"ThamSo\"."));
        // Without both sheets, nothing further is checked, so only the sheet-level errors are
        // returned.
        if (wsPrice == null || wsTerms == null) return result;

        // Both sheets are parsed even if the price sheet already produced errors, so one upload
        // reports problems from both sheets together.
        var lines = ParsePriceSheet(wsPrice, catalog, result.Errors);
        var terms = ParseTermsSheet(wsTerms, existingVersionCodes, result.Errors);

        // The "no data rows" error is added only when nothing else failed. A sheet whose rows were
        // all rejected is therefore not also reported as empty.
        if (lines.Count == 0 && result.Errors.Count == 0)
            result.Errors.Add(FileError(PriceSheet, "Sheet BangGia không có dòng dữ liệu nào."));

        // Any single error discards every valid line and the terms: the file is accepted whole or
        // not at all.
        if (result.Errors.Count > 0) return result;

        result.Lines.AddRange(lines);
        result.Terms = terms;
        return result;
    }

    /// <summary>
    /// Returns only rows that passed every check, and adds one error per problem to the shared
    /// list. A row with several bad cells yields several errors.
    /// </summary>
    private static List<FranchisePriceParsedLine> ParsePriceSheet(
        ExcelWorksheet ws,
        IReadOnlyDictionary<int, FranchiseWardCatalogEntry> catalog,
        List<FranchisePriceRowError> errors)
    {
        var lines = new List<FranchisePriceParsedLine>();
        // Missing or unreadable headers give an empty map, which then fails the required-column
        // check below.
        var columns = ReadHeader(ws);
        // Only the six required columns must be present. The optional ones such as ColAreaKm2 may
        // be absent, and Cell then returns null for them.
        var missing = RequiredPriceColumns.Where(c => !columns.ContainsKey(c)).ToList();
        if (missing.Count > 0)
        {
            errors.Add(new FranchisePriceRowError
            {
                Sheet = PriceSheet, Row = 1, Column = string.Join(", ", missing),
                Message = "Thiếu cột bắt buộc: " + string.Join(", ", missing) + ". Giữ đúng tên cột của file mẫu."
            });
            return lines;
        }

        // Dimension is null for an empty sheet, so lastRow falls back to 1 and the loop body never
        // runs.
        var lastRow = ws.Dimension?.End.Row ?? 1;
        var wardFirstRow = new Dictionary<int, int>(); // id phường/xã → dòng lần đầu (chặn trùng)
        for (var row = 2; row <= lastRow; row++)
        {
            // A row counts as blank only if every mapped header column is empty. Text in a column
            // without a header does not keep the row.
            if (IsBlankRow(ws, row, columns)) continue; // bỏ qua dòng trống cuối/ngoài

            // New errors are counted against this snapshot to decide whether the row is kept,
            // since the list also holds errors from earlier rows.
            var errorsBefore = errors.Count;
            var provinceId = ReadInt(ws, row, columns, ColProvinceId, required: true, errors);
            var wardId = ReadInt(ws, row, columns, ColWardId, required: true, errors);
            var tier = ReadInt(ws, row, columns, ColTier, required: true, errors);
            var price = ReadLong(ws, row, columns, ColPrice, required: true, errors);
            var deposit = ReadLong(ws, row, columns, ColDeposit, required: true, errors);
            var expectedVolume = ReadInt(ws, row, columns, ColExpectedVolume, required: true, errors);
            // The score is rounded to two decimals before the 0–100 check: 100.004 becomes 100.00
            // and passes, while 100.005 becomes 100.01 and fails.
            var potential = ReadDecimal(ws, row, columns, ColPotentialScore, errors) is { } sf
                ? (decimal?)Math.Round(sf, 2, MidpointRounding.AwayFromZero) : null;
            var areaKm2 = ReadDecimal(ws, row, columns, ColAreaKm2, errors);
            var population = ReadLong(ws, row, columns, ColPopulation, required: false, errors);
            var formerUnits = ReadText(ws, row, columns, ColFormerUnits, 1000, errors);
            var note = ReadText(ws, row, columns, ColNote, 1000, errors);

            // Danh mục 2 cấp (sau 01/07/2025): id phường/xã phải tồn tại + id tỉnh phải khớp tỉnh của phường đó.
            if (wardId != null)
            {
                // The catalog check and the duplicate check run even if other cells in the row
                // failed, so a bad row still claims its ward id for duplicate detection.
                if (!catalog.TryGetValue(wardId.Value, out var ward))
                    errors.Add(RowError(row, ColWardId, $"id phường/xã {wardId.Value} không có trong danh mục 2 cấp."));
                else if (provinceId != null && ward.ProvinceId != provinceId.Value)
                    errors.Add(RowError(row, ColProvinceId, $"id tỉnh {provinceId.Value} không khớp với tỉnh của phường/xã {wardId.Value} trong danh mục ({ward.ProvinceId})."));

                // The first row that uses a ward id is remembered. Each later row with the same id
                // gets an error that names the earlier row number.
                if (wardFirstRow.TryGetValue(wardId.Value, out var firstRow))
                    errors.Add(RowError(row, ColWardId, $"Trùng dòng: phường/xã {wardId.Value} đã có ở dòng {firstRow}."));
                else
                    wardFirstRow[wardId.Value] = row;
            }

            // Range checks run only on values that parsed. A missing or non-numeric cell is
            // already reported by its Read call and is not reported twice.
            if (tier is { } tierValue && (tierValue < 1 || tierValue > 5))
                errors.Add(RowError(row, ColTier, $"bac phải từ 1 đến 5, đang là {tierValue}."));
            if (price is < 0) errors.Add(RowError(row, ColPrice, "gia_nhuong_quyen không được âm."));
            if (deposit is < 0) errors.Add(RowError(row, ColDeposit, "coc_theo_san_luong không được âm."));
            if (expectedVolume is < 0) errors.Add(RowError(row, ColExpectedVolume, "san_luong_du_kien không được âm."));
            if (potential is { } pot && (pot < 0 || pot > 100))
                errors.Add(RowError(row, ColPotentialScore, $"diem_tiem_nang phải từ 0 đến 100, đang là {pot}."));
            if (areaKm2 is < 0) errors.Add(RowError(row, ColAreaKm2, "dien_tich_km2 không được âm."));
            if (population is < 0) errors.Add(RowError(row, ColPopulation, "dan_so không được âm."));

            // Every required Read call adds an error when it returns null. Reaching the Add below
            // therefore means all required values are non-null, which makes the null-forgiving
            // operators and the byte cast of tier (1–5) valid.
            if (errors.Count > errorsBefore) continue; // dòng lỗi ⇒ không đưa vào kế hoạch
            lines.Add(new FranchisePriceParsedLine(row, provinceId!.Value, wardId!.Value, (byte)tier!.Value,
                price!.Value, deposit!.Value, expectedVolume!.Value, potential, areaKm2, population, formerUnits, note));
        }

        return lines;
    }

    /// <summary>
    /// Returns null whenever this sheet produced any error. Terms are built only when all seven
    /// keys are present and each value is valid.
    /// </summary>
    private static FranchisePriceParsedTerms? ParseTermsSheet(
        ExcelWorksheet ws,
        ISet<string>? existingVersionCodes,
        List<FranchisePriceRowError> errors)
    {
        var columns = ReadHeader(ws);
        if (!columns.ContainsKey(ColTermKey) || !columns.ContainsKey(ColTermValue))
        {
            errors.Add(new FranchisePriceRowError
            {
                Sheet = TermsSheet, Row = 1, Column = $"{ColTermKey}, {ColTermValue}",
                Message = "Sheet ThamSo phải có hai cột ma_tham_so và gia_tri."
            });
            return null;
        }

        var keyColumn = columns[ColTermKey];
        var valueColumn = columns[ColTermValue];
        var lastRow = ws.Dimension?.End.Row ?? 1;
        // Maps each normalized key to its row and raw cell value. The row is kept so later errors
        // can point at the exact line.
        var values = new Dictionary<string, (int Row, object? Raw)>(StringComparer.Ordinal);
        for (var row = 2; row <= lastRow; row++)
        {
            // Rows whose key cell is empty are skipped, so spacer rows or notes without a key do
            // not count.
            var key = NormalizeKey(ws.Cells[row, keyColumn].Value?.ToString());
            if (string.IsNullOrEmpty(key)) continue;
            // The first occurrence of a key is kept and later duplicates are reported. Duplicates
            // also make the method return null through the error count.
            if (values.ContainsKey(key))
                errors.Add(new FranchisePriceRowError
                {
                    Sheet = TermsSheet, Row = row, Column = ColTermKey,
                    Message = $"Tham số {key} xuất hiện hai lần (dòng {values[key].Row} và {row})."
                });
            else
                values[key] = (row, ws.Cells[row, valueColumn].Value);
        }

        // Missing keys produce one combined error with Row 0. The Term readers below then return
        // null for those keys without adding another error.
        var missingKeys = TermKeys.Where(k => !values.ContainsKey(k)).ToList();
        if (missingKeys.Count > 0)
            errors.Add(new FranchisePriceRowError
            {
                Sheet = TermsSheet, Row = 0, Column = ColTermKey,
                Message = "Sheet ThamSo thiếu dòng: " + string.Join(", ", missingKeys) + ". Phải đủ 7 dòng."
            });

        // The snapshot is taken after the missing-key error, which is why the return test below
        // also checks missingKeys separately.
        var errorsBefore = errors.Count;
        var versionCode = TermText(values, TermVersionCode, 64, errors);
        var effectiveDate = TermDate(values, TermEffectiveDate, errors);
        var minGuarantee = TermLong(values, TermMinGuarantee, errors);
        var maxGuarantee = TermLong(values, TermMaxGuarantee, errors);
        var guaranteePerVehicle = TermLong(values, TermGuaranteePerVehicle, errors);
        var minWard = TermLong(values, TermMinWardCount, errors);
        var vat = TermVat(values, errors);

        if (minGuarantee is { } minG && maxGuarantee is { } maxG && minG > maxG)
            errors.Add(TermError(values, TermMaxGuarantee, "tien_bao_dam_toi_da phải ≥ tien_bao_dam_toi_thieu."));
        // TermLong returns a long, so this check must pass before the (int) cast when the terms
        // are built.
        if (minWard is > int.MaxValue) errors.Add(TermError(values, TermMinWardCount, "so_phuong_xa_toi_thieu quá lớn."));
        // Codes are compared ignoring case: "V1" clashes with an existing "v1".
        // Enumerable.Contains with a comparer walks the whole set rather than using the set's own
        // comparer.
        if (versionCode != null && existingVersionCodes != null && existingVersionCodes.Contains(versionCode, StringComparer.OrdinalIgnoreCase))
            errors.Add(TermError(values, TermVersionCode, $"Mã phiên bản \"{versionCode}\" đã tồn tại — đặt mã mới cho lần upload này."));

        if (errors.Count > errorsBefore || missingKeys.Count > 0) return null;
        return new FranchisePriceParsedTerms(versionCode!, effectiveDate!.Value, minGuarantee!.Value,
            maxGuarantee!.Value, guaranteePerVehicle!.Value, (int)minWard!.Value, vat!.Value);
    }

    /// <summary>
    /// Returns the first sheet whose trimmed name matches ignoring case. Any later sheets with the
    /// same name are ignored.
    /// </summary>
    private static ExcelWorksheet? FindSheet(ExcelPackage package, string name) =>
        package.Workbook.Worksheets.FirstOrDefault(w => string.Equals(w.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Maps each normalized header in row 1 to its 1-based column index. Blank header cells are
    /// skipped, and when two cells normalize to the same name the leftmost one wins.
    /// </summary>
    private static Dictionary<string, int> ReadHeader(ExcelWorksheet ws)
    {
        var header = new Dictionary<string, int>(StringComparer.Ordinal);
        var lastCol = ws.Dimension?.End.Column ?? 0;
        for (var col = 1; col <= lastCol; col++)
        {
            var key = NormalizeKey(ws.Cells[1, col].Value?.ToString());
            // Aliases are applied after normalization: a header " Id  Xa " becomes "id_xa" and
            // then ColWardId.
            if (HeaderAliases.TryGetValue(key, out var alias)) key = alias;
            if (!string.IsNullOrEmpty(key) && !header.ContainsKey(key)) header[key] = col;
        }
        return header;
    }

    /// <summary>Chuẩn hóa tên cột/khóa: bỏ dấu tiếng Việt, thường hóa, gạch ngang/khoảng trắng → gạch dưới.</summary>
    public static string NormalizeKey(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        // Trim runs first, so leading and trailing spaces never turn into underscores.
        var key = StringHelper.ConvertToUnsign(raw.Trim()).ToLowerInvariant();
        // Each run of whitespace or hyphens becomes one underscore: "dien tich - km2" becomes
        // "dien_tich_km2".
        key = System.Text.RegularExpressions.Regex.Replace(key, @"[\s\-]+", "_");
        return key;
    }

    private static bool IsBlankRow(ExcelWorksheet ws, int row, Dictionary<string, int> columns) =>
        columns.Values.All(col => string.IsNullOrWhiteSpace(ws.Cells[row, col].Value?.ToString()));

    /// <summary>
    /// Returns null for a column absent from the header. Optional columns then read as empty, while
    /// required ones are caught earlier by the header check.
    /// </summary>
    private static object? Cell(ExcelWorksheet ws, int row, Dictionary<string, int> columns, string column) =>
        columns.TryGetValue(column, out var col) ? ws.Cells[row, col].Value : null;

    /// <summary>
    /// Reuses ReadLong and then narrows the value. A value such as 3000000000 parses but is
    /// rejected here with its own "too large" error.
    /// </summary>
    private static int? ReadInt(ExcelWorksheet ws, int row, Dictionary<string, int> columns, string column, bool required, List<FranchisePriceRowError> errors)
    {
        var value = ReadLong(ws, row, columns, column, required, errors);
        if (value == null) return null;
        if (value > int.MaxValue || value < int.MinValue)
        {
            errors.Add(RowError(row, column, column + " quá lớn."));
            return null;
        }
        return (int)value.Value;
    }

    /// <summary>
    /// An empty cell is an error only when required is true. A non-empty cell that is not a whole
    /// number is always an error.
    /// </summary>
    private static long? ReadLong(ExcelWorksheet ws, int row, Dictionary<string, int> columns, string column, bool required, List<FranchisePriceRowError> errors)
    {
        var raw = Cell(ws, row, columns, column);
        if (IsEmpty(raw))
        {
            if (required) errors.Add(RowError(row, column, "Thiếu " + column + " (bắt buộc)."));
            return null;
        }
        if (TryGetLong(raw, out var value)) return value;
        errors.Add(RowError(row, column, $"{column} phải là số nguyên, đang là \"{raw}\"."));
        return null;
    }

    /// <summary>
    /// An empty cell is never an error here. Callers that use this method treat the value as
    /// optional.
    /// </summary>
    private static decimal? ReadDecimal(ExcelWorksheet ws, int row, Dictionary<string, int> columns, string column, List<FranchisePriceRowError> errors)
    {
        var raw = Cell(ws, row, columns, column);
        if (IsEmpty(raw)) return null;
        if (TryGetDecimal(raw, out var value)) return value;
        errors.Add(RowError(row, column, $"{column} phải là số, đang là \"{raw}\"."));
        return null;
    }

    /// <summary>
    /// Returns the trimmed text, or null when the cell is empty. Text longer than maxLength is
    /// rejected with an error rather than cut down.
    /// </summary>
    private static string? ReadText(ExcelWorksheet ws, int row, Dictionary<string, int> columns, string column, int maxLength, List<FranchisePriceRowError> errors)
    {
        var raw = Cell(ws, row, columns, column)?.ToString()?.Trim();
        if (string.IsNullOrEmpty(raw)) return null;
        if (raw.Length > maxLength)
        {
            errors.Add(RowError(row, column, $"{column} dài quá {maxLength} ký tự."));
            return null;
        }
        return raw;
    }

    /// <summary>
    /// Term readers return null without an error when the key is missing, because ParseTermsSheet
    /// has already reported missing keys.
    /// </summary>
    private static string? TermText(Dictionary<string, (int Row, object? Raw)> values, string key, int maxLength, List<FranchisePriceRowError> errors)
    {
        if (!values.TryGetValue(key, out var term)) return null;
        var raw = term.Raw?.ToString()?.Trim();
        if (string.IsNullOrEmpty(raw))
        {
            errors.Add(TermError(values, key, key + " chưa có giá trị."));
            return null;
        }
        if (raw.Length > maxLength)
        {
            errors.Add(TermError(values, key, $"{key} dài quá {maxLength} ký tự."));
            return null;
        }
        return raw;
    }

    /// <summary>
    /// Besides parsing as a whole number, every long term value must be zero or greater.
    /// </summary>
    private static long? TermLong(Dictionary<string, (int Row, object? Raw)> values, string key, List<FranchisePriceRowError> errors)
    {
        if (!values.TryGetValue(key, out var term)) return null;
        if (IsEmpty(term.Raw))
        {
            errors.Add(TermError(values, key, key + " chưa có giá trị."));
            return null;
        }
        if (!TryGetLong(term.Raw, out var value))
        {
            errors.Add(TermError(values, key, $"{key} phải là số nguyên, đang là \"{term.Raw}\"."));
            return null;
        }
        if (value < 0)
        {
            errors.Add(TermError(values, key, key + " không được âm."));
            return null;
        }
        return value;
    }

    private static DateTime? TermDate(Dictionary<string, (int Row, object? Raw)> values, string key, List<FranchisePriceRowError> errors)
    {
        if (!values.TryGetValue(key, out var term)) return null;
        if (IsEmpty(term.Raw))
        {
            errors.Add(TermError(values, key, key + " chưa có giá trị."));
            return null;
        }
        // The time of day is dropped: a cell holding 05/03/2025 14:30:00 yields midnight of that
        // day.
        if (TryGetDate(term.Raw, out var value)) return value.Date;
        errors.Add(TermError(values, key, $"{key} phải là ngày (dd/MM/yyyy), đang là \"{term.Raw}\"."));
        return null;
    }

    /// <summary>
    /// Accepts three forms: a fraction (0.08), a percent string ("8%"), or a plain number of 1 or
    /// more ("8"). All three give 0.08.
    /// </summary>
    private static decimal? TermVat(Dictionary<string, (int Row, object? Raw)> values, List<FranchisePriceRowError> errors)
    {
        if (!values.TryGetValue(TermVatRate, out var term)) return null;
        if (IsEmpty(term.Raw))
        {
            errors.Add(TermError(values, TermVatRate, "thue_suat_gtgt chưa có giá trị."));
            return null;
        }
        var raw = term.Raw;
        var percent = false;
        // Only text cells can carry a percent sign. Excel percent-formatted cells usually arrive
        // as the fraction itself, such as 0.08.
        if (raw is string s && s.Trim().EndsWith('%'))
        {
            raw = s.Trim().TrimEnd('%').Trim();
            percent = true;
        }
        if (!TryGetDecimal(raw, out var rate))
        {
            errors.Add(TermError(values, TermVatRate, $"{TermVatRate} phải là số (ví dụ 0.08 hoặc 8%), đang là \"{term.Raw}\"."));
            return null;
        }
        // Any rate of 1 or more is read as a percentage, so "100" becomes 1 and fails the check
        // below. The allowed range is therefore 0 up to but not including 100%.
        if (percent || rate >= 1) rate /= 100;
        if (rate < 0 || rate >= 1)
        {
            errors.Add(TermError(values, TermVatRate, "thue_suat_gtgt phải trong khoảng 0–100%."));
            return null;
        }
        return rate;
    }

    /// <summary>
    /// Converts an Excel cell value to a whole number. Excel numeric cells usually arrive as
    /// double, so doubles are accepted only when they are within 1e-9 of an integer: 1500000.0
    /// passes and 12.5 fails.
    /// </summary>
    public static bool TryGetLong(object? raw, out long value)
    {
        value = 0;
        switch (raw)
        {
            case null: return false;
            case long l: value = l; return true;
            case int i: value = i; return true;
            case double d:
                if (double.IsNaN(d) || double.IsInfinity(d) || Math.Abs(d - Math.Round(d)) > 1e-9) return false;
                if (d > long.MaxValue || d < long.MinValue) return false;
                value = (long)Math.Round(d); return true;
            case decimal dec:
                // Decimals with a fractional part are rejected instead of being rounded.
                if (dec != decimal.Truncate(dec)) return false;
                value = (long)dec; return true;
            case string s:
                // All spaces are removed, so "1 500 000" parses as 1500000.
                var t = s.Trim().Replace(" ", "");
                if (t.Length == 0) return false;
                // Strings that match the thousands pattern lose their separators: "1.234.567" and
                // "-1,000" become 1234567 and -1000. "12.5" does not match, and long.TryParse then
                // rejects it.
                if (ThousandsPattern.IsMatch(t)) t = t.Replace(".", "").Replace(",", "");
                return long.TryParse(t, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
            default: return false;
        }
    }

    /// <summary>
    /// Converts a cell value to a decimal number for optional measures and for the VAT rate.
    /// </summary>
    public static bool TryGetDecimal(object? raw, out decimal value)
    {
        value = 0;
        switch (raw)
        {
            case null: return false;
            case double d:
                if (double.IsNaN(d) || double.IsInfinity(d)) return false;
                value = (decimal)d; return true;
            case decimal dec: value = dec; return true;
            case int i: value = i; return true;
            case long l: value = l; return true;
            case string s:
                var t = s.Trim().Replace(" ", "");
                if (t.Length == 0) return false;
                // Thousands-pattern strings win over decimal reading, so "1,234" gives 1234, not
                // 1.234.
                if (ThousandsPattern.IsMatch(t)) t = t.Replace(".", "").Replace(",", "");
                else if (t.Count(c => c == ',') == 1 && !t.Contains('.')) t = t.Replace(',', '.');
                // Any other string with exactly one comma and no dot treats the comma as the
                // decimal point, so "0,08" gives 0.08. Strings with a dot, such as "12.5", are
                // parsed as they stand.
                return decimal.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            default: return false;
        }
    }

    /// <summary>
    /// A double is read as an Excel/OLE Automation date serial number. Values outside the range
    /// DateTime.FromOADate accepts throw ArgumentException, which is turned into false.
    /// </summary>
    public static bool TryGetDate(object? raw, out DateTime value)
    {
        value = default;
        switch (raw)
        {
            case DateTime dt: value = dt; return true;
            case double d:
                try { value = DateTime.FromOADate(d); return true; }
                catch (ArgumentException) { return false; }
            case string s:
                return DateTime.TryParseExact(s.Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
            default: return false;
        }
    }

    /// <summary>
    /// Treats null, an empty string or a string of only whitespace as empty. A numeric 0 is not
    /// empty.
    /// </summary>
    private static bool IsEmpty(object? raw) => raw == null || string.IsNullOrWhiteSpace(raw.ToString());

    /// <summary>
    /// Always points at the price sheet. Errors on the terms sheet go through TermError instead.
    /// </summary>
    private static FranchisePriceRowError RowError(int row, string column, string message) => new()
    {
        Sheet = PriceSheet, Row = row, Column = column, Message = message
    };

    /// <summary>
    /// Row 0 with an empty column marks an error that applies to a whole sheet or file rather than
    /// to one cell.
    /// </summary>
    private static FranchisePriceRowError FileError(string sheet, string message) => new()
    {
        Sheet = sheet, Row = 0, Column = string.Empty, Message = message
    };

    /// <summary>
    /// Uses the row where the key was found, or 0 when the key never appeared in the sheet.
    /// </summary>
    private static FranchisePriceRowError TermError(Dictionary<string, (int Row, object? Raw)> values, string key, string message) => new()
    {
        Sheet = TermsSheet, Row = values.TryGetValue(key, out var term) ? term.Row : 0, Column = key, Message = message
    };
}
