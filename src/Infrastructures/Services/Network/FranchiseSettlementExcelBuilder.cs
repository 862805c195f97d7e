/*
 * Builds an EPPlus settlement workbook in memory and returns it as bytes. Build picks the sheets
 * from the type code, and each sheet writer follows the same order: Header fills rows 1–4 and
 * returns row 6, HeaderRow styles that row, data starts at row 7, a bold total block closes the
 * sheet, and Finish adds borders, a freeze, widths and print setup. Row 7 is assumed as the first
 * data row by every number format and by the freeze, so changing Header's return value means
 * changing those too.
 */
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Infrastructures.Services.Network;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Dựng workbook cho một phiếu quyết toán — mỗi chiều một sheet, header phiếu ở đầu mỗi sheet.
/// </summary>
public static class FranchiseSettlementExcelBuilder
{
    const string Money = "#,##0";

    /// <summary>
    /// Shifts a timestamp to the Vietnam offset so dates print in local time whatever offset they
    /// were stored with.
    /// </summary>
    static DateTimeOffset Vn(DateTimeOffset at) => at.ToOffset(FranchiseSettlementRules.VietnamOffset);

    /// <summary>
    /// Type 0 adds all five sheets and 1–5 add only the matching one; any other value adds no
    /// sheet. The licence is set on every call before the package is created.
    /// </summary>
    public static byte[] Build(FranchiseSettlementExportContext ctx, int type)
    {
        ExcelPackage.License.SetNonCommercialOrganization("Contoso Logistics");
        using var package = new ExcelPackage();
        if (type is 0 or 1)
            Statement(package.Workbook.Worksheets.Add("1-CONTOSO-ve-buu-cuc"), ctx,
                "BẢNG KÊ CONTOSO LẬP HOÁ ĐƠN CHO BƯU CỤC (bưu cục trả CONTOSO)",
                ctx.Statements.LadaToAgency, ctx.Statements.LadaToAgencyTotal);
        if (type is 0 or 2)
            Statement(package.Workbook.Worksheets.Add("2-Buu-cuc-ve-CONTOSO"), ctx,
                "BẢNG KÊ BƯU CỤC LẬP HOÁ ĐƠN CHO CONTOSO (CONTOSO trả bưu cục)",
                ctx.Statements.AgencyToLada, ctx.Statements.AgencyToLadaTotal);
        if (type is 0 or 3)
            SaleToCustomer(package.Workbook.Worksheets.Add("3-Buu-cuc-ve-khach"), ctx);
        if (type is 0 or 4)
            Detail(package.Workbook.Worksheets.Add("4-Chi-tiet"), ctx);
        if (type is 0 or 5)
            IntraRegion(package.Workbook.Worksheets.Add("5-Don-noi-vung"), ctx);
        return package.GetAsByteArray();
    }

    /// <summary>
    /// Rows 1–4 are merged across the sheet's column count and row 5 stays blank as a spacer; the
    /// returned 6 is the row the caller uses for column titles.
    /// </summary>
    static int Header(ExcelWorksheet ws, FranchiseSettlementExportContext ctx, string title, int cols)
    {
        var s = ctx.Settlement;
        ws.Cells[1, 1].Value = title;
        ws.Cells[1, 1].Style.Font.Bold = true;
        ws.Cells[1, 1].Style.Font.Size = 13;
        // Period is read as yyyyMM, so 202405 prints "05/2024": 202405 % 100 = 5 padded to "05",
        // and 202405 / 100 = 2024.
        ws.Cells[2, 1].Value = $"Phiếu {s.Code} · kỳ {s.Period % 100:00}/{s.Period / 100} · trạng thái {FranchiseSettlementRules.StatusName(s.Status)}";
        ws.Cells[3, 1].Value = $"Bưu cục: {ctx.AgencyCode} — {ctx.AgencyName}"
                             + (string.IsNullOrWhiteSpace(ctx.CompanyName) ? "" : $" · {ctx.CompanyName}")
                             + (string.IsNullOrWhiteSpace(ctx.TaxCode) ? "" : $" · MST {ctx.TaxCode}");
        // The "0.##%" format scales the rate, so 0.08 prints as "8%".
        ws.Cells[4, 1].Value = $"Thuế suất VAT {ctx.Statements.VatRate:0.##%} · xuất lúc {Vn(ctx.ExportedAt):dd/MM/yyyy HH:mm}";
        for (var r = 2; r <= 4; r++) ws.Cells[r, 1, r, cols].Merge = true;
        ws.Cells[1, 1, 1, cols].Merge = true;
        return 6;
    }

    static void HeaderRow(ExcelWorksheet ws, int row, string[] titles)
    {
        for (var i = 0; i < titles.Length; i++) ws.Cells[row, i + 1].Value = titles[i];
        var r = ws.Cells[row, 1, row, titles.Length];
        r.Style.Font.Bold = true;
        r.Style.Fill.PatternType = ExcelFillStyle.Solid;
        r.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(217, 225, 242));
        r.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
        r.Style.WrapText = true;
    }

    /// <summary>
    /// The VAT-inclusive total is passed in by the caller rather than summed here, while the
    /// before-VAT and VAT totals are summed from the lines. With no lines, the total row lands
    /// directly on row 7.
    /// </summary>
    static void Statement(ExcelWorksheet ws, FranchiseSettlementExportContext ctx, string title,
        IReadOnlyList<FranchiseStatementLine> lines, decimal total)
    {
        var titles = new[] { "STT", "Mã", "Nội dung", "Số dòng", "Thành tiền gồm VAT (đ)", "Chưa VAT (đ)", "VAT (đ)" };
        var row = Header(ws, ctx, title, titles.Length);
        HeaderRow(ws, row, titles);
        var stt = 0;
        foreach (var l in lines)
        {
            row++;
            ws.Cells[row, 1].Value = ++stt;
            ws.Cells[row, 2].Value = l.EntryCode;
            ws.Cells[row, 3].Value = l.EntryName;
            ws.Cells[row, 4].Value = l.Count;
            ws.Cells[row, 5].Value = l.AmountIncludingVat;
            ws.Cells[row, 6].Value = l.AmountBeforeVat;
            ws.Cells[row, 7].Value = l.VatAmount;
        }
        row++;
        ws.Cells[row, 3].Value = "TỔNG";
        ws.Cells[row, 5].Value = total;
        ws.Cells[row, 6].Value = lines.Sum(l => l.AmountBeforeVat);
        ws.Cells[row, 7].Value = lines.Sum(l => l.VatAmount);
        ws.Cells[row, 1, row, titles.Length].Style.Font.Bold = true;
        // The money format runs from the first data row through the total row, covering columns
        // 5–7 only.
        ws.Cells[7, 5, row, 7].Style.Numberformat.Format = Money;
        Finish(ws, titles.Length, row);
    }

    /// <summary>Chiều 3 (DOM-132) — hoá đơn dưới tên bưu cục cho CĐTT khách.</summary>
    static void SaleToCustomer(ExcelWorksheet ws, FranchiseSettlementExportContext ctx)
    {
        var titles = new[] { "STT", "Mã đơn", "Ngày", "Cước bưu cục lập hoá đơn cho khách (gồm VAT, đ)", "Loại" };
        var row = Header(ws, ctx, "BẢNG KÊ BƯU CỤC SALE LẬP HOÁ ĐƠN CHO KHÁCH (chiều 3 — cước của khách bưu cục bán)", titles.Length);
        HeaderRow(ws, row, titles);
        var stt = 0;
        foreach (var l in ctx.SaleToCustomer)
        {
            row++;
            ws.Cells[row, 1].Value = ++stt;
            ws.Cells[row, 2].Value = l.OrderCode;
            // Only the date part is shown here, after the shift to Vietnam time.
            ws.Cells[row, 3].Value = Vn(l.EventAt).ToString("dd/MM/yyyy");
            ws.Cells[row, 4].Value = l.Amount;
            ws.Cells[row, 5].Value = l.Kind;
        }
        row++;
        ws.Cells[row, 2].Value = "TỔNG";
        ws.Cells[row, 4].Value = ctx.SaleToCustomer.Sum(l => l.Amount);
        ws.Cells[row, 1, row, titles.Length].Style.Font.Bold = true;
        ws.Cells[7, 4, row, 4].Style.Numberformat.Format = Money;
        Finish(ws, titles.Length, row);
    }

    /// <summary>Chiều 5 (DOM-133) — đơn nội vùng, chứng từ hỗ trợ đối soát.</summary>
    static void IntraRegion(ExcelWorksheet ws, FranchiseSettlementExportContext ctx)
    {
        var titles = new[] { "STT", "Mã đơn", "Chốt cước lúc", "Cân khai (kg)", "Cước tạm tính = chính thức (đ)", "Hình thức trả" };
        var row = Header(ws, ctx, "ĐƠN NỘI VÙNG — bưu cục tự lấy, tự giao; cước chính thức = cước tạm tính (kế toán kiểm xác suất cân)", titles.Length);
        HeaderRow(ws, row, titles);
        // A null intra-region list is treated as empty, so the sheet still gets a total row of 0.
        var lines = ctx.IntraRegion ?? Array.Empty<FranchiseIntraRegionLine>();
        var stt = 0;
        foreach (var l in lines)
        {
            row++;
            ws.Cells[row, 1].Value = ++stt;
            ws.Cells[row, 2].Value = l.OrderCode;
            // An order with no lock time gets an empty cell rather than a default date.
            ws.Cells[row, 3].Value = l.LockedAt is { } locked ? Vn(locked).ToString("dd/MM/yyyy HH:mm") : string.Empty;
            // Grams become kilograms, so 1250 g shows as 1.25; a missing weight leaves the cell
            // empty.
            ws.Cells[row, 4].Value = l.DeclaredWeightGram is { } g ? g / 1000m : null;
            ws.Cells[row, 5].Value = l.Fee;
            ws.Cells[row, 6].Value = l.PayFeeTypeName;
        }
        row++;
        ws.Cells[row, 2].Value = "TỔNG";
        ws.Cells[row, 5].Value = lines.Sum(l => l.Fee);
        ws.Cells[row, 1, row, titles.Length].Style.Font.Bold = true;
        // The weight column keeps up to three decimals, so gram-level values stay visible, while
        // fees use the whole-number money format.
        ws.Cells[7, 4, row, 4].Style.Numberformat.Format = "#,##0.###";
        ws.Cells[7, 5, row, 5].Style.Numberformat.Format = Money;
        Finish(ws, titles.Length, row);
    }

    /// <summary>
    /// Each wallet entry is one row, and its amount keeps the sign given in the column title. Six
    /// summary rows follow, with labels in column 5 and values in column 6. The net figure is
    /// recomputed from the listed entries, while the other five come from the minutes and the
    /// settlement.
    /// </summary>
    static void Detail(ExcelWorksheet ws, FranchiseSettlementExportContext ctx)
    {
        var titles = new[] { "STT", "Ngày sự kiện", "Mã đơn", "Mã GD", "Loại", "Số tiền (đ, + CONTOSO trả / − bưu cục trả)",
            "Trạng thái", "Bản giá", "Cách tính", "Người thu" };
        var row = Header(ws, ctx, "BẢNG KÊ CHI TIẾT DÒNG VÍ CỦA KỲ", titles.Length);
        HeaderRow(ws, row, titles);
        var stt = 0;
        foreach (var e in ctx.Entries)
        {
            row++;
            ws.Cells[row, 1].Value = ++stt;
            ws.Cells[row, 2].Value = Vn(e.EventAt).ToString("dd/MM/yyyy HH:mm");
            ws.Cells[row, 3].Value = e.OrderCode;
            ws.Cells[row, 4].Value = e.EntryCode;
            ws.Cells[row, 5].Value = FranchiseLedgerPlanner.EntryName(e.EntryType);
            ws.Cells[row, 6].Value = e.Amount;
            ws.Cells[row, 7].Value = FranchiseWalletRules.StatusName(e.Status);
            ws.Cells[row, 8].Value = e.PriceVersionCode;
            ws.Cells[row, 9].Value = e.Basis;
            ws.Cells[row, 10].Value = e.CashierUserName;
        }
        var m = ctx.Minutes;
        foreach (var (label, value) in new[] { ("ĐẦU KỲ", m.Opening), ("PHÁT SINH (mã E, điều chỉnh)", m.Movement),
            ("NẠP", m.Deposit), ("RÚT (ròng)", m.Withdrawal), ("SỐ RÒNG CỦA KỲ", ctx.Entries.Sum(e => e.Amount)),
            ("SỐ DƯ CUỐI KỲ", ctx.Settlement.ClosingBalance) })
        {
            row++;
            ws.Cells[row, 5].Value = label;
            ws.Cells[row, 6].Value = value;
            ws.Cells[row, 1, row, titles.Length].Style.Font.Bold = true;
        }
        // A single format over column 6 covers both the entry amounts and the summary values below
        // them.
        ws.Cells[7, 6, row, 6].Style.Numberformat.Format = Money;
        Finish(ws, titles.Length, row);
        // This width is set after Finish because AutoFit caps columns at 60; a later explicit
        // width overrides that cap.
        ws.Column(9).Width = 70; // cách tính — công thức một ô
    }

    static void Finish(ExcelWorksheet ws, int cols, int lastRow)
    {
        // The bordered box starts at the title row; Math.Max keeps the range valid even if lastRow
        // were above row 6.
        var box = ws.Cells[6, 1, Math.Max(6, lastRow), cols];
        box.Style.Border.Top.Style = box.Style.Border.Bottom.Style = box.Style.Border.Left.Style = box.Style.Border.Right.Style = ExcelBorderStyle.Thin;
        // Freezing at row 7 keeps the four info rows and the column titles visible while
        // scrolling.
        ws.View.FreezePanes(7, 1);
        // Auto-fit only measures from row 6 down, so the merged title rows do not widen the
        // columns, and widths stay between 8 and 60.
        ws.Cells[6, 1, lastRow, cols].AutoFitColumns(8, 60);
        ws.PrinterSettings.FitToPage = true;
        ws.PrinterSettings.FitToWidth = 1;
        // A FitToHeight of 0 lets the printout run to as many pages tall as needed while staying
        // one page wide.
        ws.PrinterSettings.FitToHeight = 0;
        ws.PrinterSettings.Orientation = eOrientation.Landscape;
    }
}
