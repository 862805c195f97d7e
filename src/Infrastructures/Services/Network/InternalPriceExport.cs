/*
 * Builds an Excel workbook, returned as bytes, that lays one internal price version out as a grid
 * with one row per distance range and one column per weight band. Deleted cells are filtered out
 * first. The remaining cells are grouped twice: into columns by price type and weight range, and
 * into rows by route. A five-line caption block sits above the grid, followed by a header row and
 * the price rows. When the context asks for it, each route row is followed by a gray row holding
 * the listed base price.
 */
using System.Drawing;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Services.Network;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>Dữ liệu cho một lần xuất bảng giá nội bộ: phiên bản, nhãn phạm vi, tên trạng thái, các ô giá,
/// thời điểm xuất và tùy chọn kèm dòng giá niêm yết.</summary>
public sealed record InternalPriceExportContext(
    InternalPriceVersion Version,
    string ScopeLabel,
    string StatusName,
    IReadOnlyList<InternalPriceCell> Cells,
    DateTimeOffset ExportedAt,
    bool IncludeListedPrice);

/// <summary>Ma trận bảng giá nội bộ: hàng = dải cự ly, cột = nấc cân; ô trọn gói ghi giá/đơn, ô cộng
/// bước ghi giá/bước cân.</summary>
public static class InternalPriceExcelBuilder
{
    // Mẫu số ngàn (tiền VN).
    private const string Money = "#,##0";

    public static byte[] Build(InternalPriceExportContext ctx)
    {
        // The EPPlus license has to be set before the ExcelPackage is constructed; without it,
        // creating the package fails.
        ExcelPackage.License.SetNonCommercialOrganization("Northwind Logistics");
        using var package = new ExcelPackage();
        var v = ctx.Version;
        var ws = package.Workbook.Worksheets.Add(InternalPriceRules.KindCode(v.Kind));

        // Sorting by SortOrder and then Id makes the later First() picks deterministic, including
        // the route name and step weight.
        var cells = ctx.Cells.Where(c => !c.IsDeleted)
            .OrderBy(c => c.SortOrder).ThenBy(c => c.Id).ToList();
        // Each distinct (PriceType, MinWeight, MaxWeight) becomes one column, grouped by the enum
        // value of the price type. The step weight comes from the first cell in the group, so a
        // different step on a later cell is not shown.
        var frameKeys = cells.GroupBy(c => (c.PriceType, c.MinWeight, c.MaxWeight))
            .OrderBy(g => g.Key.PriceType).ThenBy(g => g.Key.MinWeight).ThenBy(g => g.Key.MaxWeight)
            .Select(g => (g.Key.PriceType, g.Key.MinWeight, g.Key.MaxWeight,
                StepWeight: g.First().StepWeight)).ToList();
        // Rows follow the order in which each route first appears. A null RouteId becomes a single
        // row that covers every distance range.
        var routes = cells.GroupBy(c => c.RouteId)
            .Select(g => (RouteId: g.Key, Name: g.Key is null ? "Mọi dải cự ly" : g.First().RouteName ?? $"Dải {g.Key}")).ToList();
        // Column 1 holds the route labels, so two frames give lastCol 3, and zero frames give
        // lastCol 1.
        var lastCol = 1 + frameKeys.Count;

        ws.Cells[1, 1].Value = $"BẢNG GIÁ NỘI BỘ — {InternalPriceRules.KindName(v.Kind).ToUpperInvariant()} ({InternalPriceRules.KindCode(v.Kind)})";
        ws.Cells[1, 1].Style.Font.Bold = true; ws.Cells[1, 1].Style.Font.Size = 13;
        ws.Cells[2, 1].Value = $"Mã phiên bản {v.VersionCode} · {v.Name}";
        ws.Cells[3, 1].Value = $"Áp dụng từ {v.EffectiveFrom:dd/MM/yyyy}"
            + (v.EffectiveTo is null ? " · đến khi có bản thay" : $" · ngừng áp dụng từ {v.EffectiveTo:dd/MM/yyyy}")
            + $" · phạm vi {ctx.ScopeLabel} · {ctx.StatusName}";
        ws.Cells[4, 1].Value = "Giá đã gồm VAT. Ô trọn gói: đồng / đơn. Ô cộng bước: đồng / bước cân vượt mốc nền (mốc nền = nấc trọn gói có giá lớn nhất).";
        ws.Cells[5, 1].Value = $"Xuất lúc {ctx.ExportedAt:dd/MM/yyyy HH:mm}";
        // Math.Max keeps each merge at least two columns wide, so with zero frames the caption
        // still merges A:B.
        for (var r = 1; r <= 5; r++) ws.Cells[r, 1, r, Math.Max(2, lastCol)].Merge = true;

        ws.Cells[7, 1].Value = "Dải cự ly \\ Nấc cân";
        for (var i = 0; i < frameKeys.Count; i++)
        {
            var (priceType, min, max, step) = frameKeys[i];
            var label = InternalPriceFrame.FormatKg(min) + "–" + InternalPriceFrame.FormatKg(max) + " kg";
            ws.Cells[7, i + 2].Value = priceType == PriceType.InternalOrder
                ? label + "\n(đ/đơn)"
                : label + "\n(đ/" + InternalPriceFrame.FormatKg(step) + " kg)";
        }
        var head = ws.Cells[7, 1, 7, lastCol];
        head.Style.Font.Bold = true;
        head.Style.Fill.PatternType = ExcelFillStyle.Solid;
        head.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(217, 225, 242));
        head.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
        head.Style.WrapText = true;

        var row = 7;
        foreach (var rt in routes)
        {
            row++;
            ws.Cells[row, 1].Value = rt.Name;
            for (var i = 0; i < frameKeys.Count; i++)
            {
                var (priceType, min, max, step) = frameKeys[i];
                // The lookup ignores StepWeight, and if several cells match, only the first one is
                // written.
                var cell = cells.FirstOrDefault(x => x.RouteId == rt.RouteId &&
                    x.PriceType == priceType && x.MinWeight == min && x.MaxWeight == max);
                if (cell is not null) ws.Cells[row, i + 2].Value = cell.Value;
            }
            if (ctx.IncludeListedPrice)
            {
                row++;
                ws.Cells[row, 1].Value = "  niêm yết lúc chụp";
                ws.Cells[row, 1, row, lastCol].Style.Font.Color.SetColor(Color.Gray);
                for (var i = 0; i < frameKeys.Count; i++)
                {
                    var (priceType, min, max, _) = frameKeys[i];
                    var cell = cells.FirstOrDefault(x => x.RouteId == rt.RouteId &&
                        x.PriceType == priceType && x.MinWeight == min && x.MaxWeight == max);
                    // This row reuses the same lookup but shows the snapshot BasePrice instead of
                    // the Value.
                    if (cell is not null) ws.Cells[row, i + 2].Value = cell.BasePrice;
                }
            }
        }
        // With no routes, row stays at 7, and Math.Max keeps the range start and end in order.
        ws.Cells[8, 2, Math.Max(8, row), lastCol].Style.Numberformat.Format = Money;

        var grid = ws.Cells[7, 1, Math.Max(7, row), lastCol];
        grid.Style.Border.Top.Style = grid.Style.Border.Bottom.Style =
            grid.Style.Border.Left.Style = grid.Style.Border.Right.Style = ExcelBorderStyle.Thin;
        ws.Column(1).Width = 24;
        for (var col = 2; col <= lastCol; col++) ws.Column(col).Width = 13;
        // Khóa 7 dòng tiêu đề + cột dải cự ly.
        ws.View.FreezePanes(8, 2);
        ws.PrinterSettings.FitToPage = true;
        ws.PrinterSettings.FitToWidth = 1;
        // A FitToHeight of 0 lets the sheet run over as many pages as it needs vertically, while
        // the width is held to one page.
        ws.PrinterSettings.FitToHeight = 0;
        ws.PrinterSettings.Orientation = eOrientation.Landscape;

        // The bytes are produced before the using declaration disposes the package.
        return package.GetAsByteArray();
    }
}
