/*
 * Builds a one-sheet cash-flow workbook for a date range and hands it to a file-saving service,
 * returning where the file was stored. ExportAsync fetches the report data, has CreateExcelPackage
 * lay out the sheet, then copies the save outcome into its result. CreateExcelPackage writes rows
 * from top to bottom in a fixed order: the company block, the column header, the inflow section,
 * the outflow section and the net row. Each row writer takes the current row index and returns the
 * next free one, so the sections stack with no gaps. Column positions come from the number of
 * period columns and are passed to every writer so that all rows line up.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Services;
using OfficeOpenXml;
using OfficeOpenXml.Drawing;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.Finances
{
    public class CashFlowExcelService : ICashFlowExcelService
    {
        private readonly IFinanceReportService _financeReportService;
        private readonly IExcelFileService _excelFileService;
        private readonly Microsoft.AspNetCore.Hosting.IWebHostEnvironment _env;

        // Màu sắc chủ đạo
        private static readonly Color BrandRed = Color.FromArgb(227, 30, 36);
        /// <summary>
        /// HeaderBg fills the table header and also colours the report title text. Each
        /// Inflow/Outflow pair is a light fill for line rows and a dark fill for the section header
        /// and total rows. NetPositive and NetNegative colour the net row's figures, and
        /// BorderColor draws the table grid.
        /// </summary>
        private static readonly Color HeaderBg = Color.FromArgb(52, 73, 94);
        private static readonly Color InflowBg = Color.FromArgb(232, 245, 233);       // xanh nhạt
        private static readonly Color InflowHeaderBg = Color.FromArgb(46, 125, 50);   // xanh đậm
        private static readonly Color OutflowBg = Color.FromArgb(255, 235, 238);      // đỏ nhạt
        private static readonly Color OutflowHeaderBg = Color.FromArgb(198, 40, 40);  // đỏ đậm
        private static readonly Color NetPositive = Color.FromArgb(46, 125, 50);
        private static readonly Color NetNegative = Color.FromArgb(198, 40, 40);
        private static readonly Color BorderColor = Color.FromArgb(210, 214, 222);
        private static readonly Color TextMuted = Color.FromArgb(120, 120, 120);

        /// <summary>
        /// Takes the report source, the saver that stores the finished package, and the host
        /// environment, which is used only to find the logo under the web root.
        /// </summary>
        public CashFlowExcelService(
            IFinanceReportService financeReportService,
            IExcelFileService excelFileService,
            Microsoft.AspNetCore.Hosting.IWebHostEnvironment env)
        {
            _financeReportService = financeReportService;
            _excelFileService = excelFileService;
            _env = env;
        }

        /// <summary>
        /// Never lets an exception escape. Any failure, whether while fetching data, building the
        /// sheet or saving, comes back as a Failed result whose message carries the exception text.
        /// </summary>
        public async System.Threading.Tasks.Task<CashFlowExcelResult> ExportAsync(DateTimeOffset startDate, DateTimeOffset endDate, string viewMode)
        {
            var result = new CashFlowExcelResult();
            try
            {
                var reportData = await _financeReportService.GetCashFlowReportAsync(startDate, endDate, viewMode);
                var package = CreateExcelPackage(reportData, startDate, endDate, viewMode);

                // The period is part of the base name, for example DongTien_ddMMyyyy_ddMMyyyy. The
                // final stored name comes back from the saver as SavedFileName, which may differ.
                string baseFileName = $"DongTien_{startDate:ddMMyyyy}_{endDate:ddMMyyyy}";
                var saveResult = await _excelFileService.SaveExcelFileAsync(package, baseFileName, "cash-flow");

                if (saveResult.Result == Result.Success)
                {
                    result.FilePath = saveResult.FilePath;
                    result.FileName = saveResult.SavedFileName;
                    result.DownloadUrl = saveResult.FileUrl;
                    result.FileSize = saveResult.FileSize;
                    // Counts only detail lines from both sections, treating a null list as zero.
                    // Section headers, totals and the net row are not counted.
                    result.TotalRecords = (reportData.Inflows?.Count ?? 0) + (reportData.Outflows?.Count ?? 0);
                    result.Result = Result.Success;
                    result.Message = "Xuất file Excel thành công";
                }
                else
                {
                    // On a failed save, the saver's status and message pass through unchanged, and
                    // the file fields stay unset.
                    result.Result = saveResult.Result;
                    result.Message = saveResult.Message;
                }
            }
            catch (Exception ex)
            {
                result.Result = Result.Failed;
                result.Message = "Lỗi khi xuất file Excel: " + ex.Message;
            }
            return result;
        }

        private ExcelPackage CreateExcelPackage(CashFlowReportResult data, DateTimeOffset startDate, DateTimeOffset endDate, string viewMode)
        {
            var package = new ExcelPackage();
            var ws = package.Workbook.Worksheets.Add("Dòng tiền");

            var periods = data.PeriodColumns ?? new List<string>();
            // The layout is label, one column per period, total, then share. For example, 3
            // periods give colCount 6, period columns 2–4, totalCol 5 and pctCol 6. pctCol
            // therefore always equals colCount, so ranges that end at pctCol cover the full width.
            int colCount = 1 + periods.Count + 2; // KHOẢN MỤC + periods + TỔNG + TỈ LỆ
            int totalCol = 2 + periods.Count;
            int pctCol = totalCol + 1;

            // === Header công ty ===
            AddCompanyHeader(ws, colCount, startDate, endDate, viewMode);

            // === Dòng tiêu đề bảng ===
            int headerRow = 5;
            // Rows 1–4 hold the company block, so the table starts at row 5.
            ws.Cells[headerRow, 1].Value = "KHOẢN MỤC";
            // Only the header text is reformatted. Every value lookup below still uses the raw
            // period string as the dictionary key.
            for (int i = 0; i < periods.Count; i++)
            {
                // Format periods as dd/MM when they parse as dates
                if (DateTimeOffset.TryParse(periods[i], out var dt))
                    ws.Cells[headerRow, 2 + i].Value = dt.ToString("dd/MM");
                else
                    ws.Cells[headerRow, 2 + i].Value = periods[i];
            }
            ws.Cells[headerRow, totalCol].Value = "TỔNG";
            ws.Cells[headerRow, pctCol].Value = "TỈ LỆ";

            var headerRange = ws.Cells[headerRow, 1, headerRow, colCount];
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Font.Size = 10;
            headerRange.Style.Font.Color.SetColor(Color.White);
            headerRange.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
            headerRange.Style.Fill.BackgroundColor.SetColor(HeaderBg);
            headerRange.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
            headerRange.Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;
            headerRange.Style.WrapText = true;
            ws.Row(headerRow).Height = 30;

            int currentRow = headerRow + 1;

            // === Section: Dòng tiền vào ===
            ws.Cells[currentRow, 1].Value = "DÒNG TIỀN VÀO";
            var inflowHeaderRange = ws.Cells[currentRow, 1, currentRow, colCount];
            inflowHeaderRange.Style.Font.Bold = true;
            inflowHeaderRange.Style.Font.Size = 10;
            inflowHeaderRange.Style.Font.Color.SetColor(Color.White);
            inflowHeaderRange.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
            inflowHeaderRange.Style.Fill.BackgroundColor.SetColor(InflowHeaderBg);
            currentRow++;

            // Each call writes one row and returns the next row index. That index becomes the row
            // for the section total.
            foreach (var item in (data.Inflows ?? new List<CashFlowLineItem>()))
            {
                currentRow = WriteLineItem(ws, item, periods, currentRow, totalCol, pctCol, InflowBg);
            }

            // A section total always shows a share of 1.0, which displays as 100.00% under the
            // format applied later.
            currentRow = WriteTotalRow(ws, "Tổng dòng tiền vào", data.TotalInflowByPeriod,
                data.GrandTotalInflow, 1.0m, periods, currentRow, totalCol, pctCol, InflowHeaderBg);

            // === Section: Dòng tiền ra ===
            ws.Cells[currentRow, 1].Value = "DÒNG TIỀN RA";
            var outflowHeaderRange = ws.Cells[currentRow, 1, currentRow, colCount];
            outflowHeaderRange.Style.Font.Bold = true;
            outflowHeaderRange.Style.Font.Size = 10;
            outflowHeaderRange.Style.Font.Color.SetColor(Color.White);
            outflowHeaderRange.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
            outflowHeaderRange.Style.Fill.BackgroundColor.SetColor(OutflowHeaderBg);
            currentRow++;

            foreach (var item in (data.Outflows ?? new List<CashFlowLineItem>()))
            {
                currentRow = WriteLineItem(ws, item, periods, currentRow, totalCol, pctCol, OutflowBg);
            }

            currentRow = WriteTotalRow(ws, "Tổng dòng tiền ra", data.TotalOutflowByPeriod,
                data.GrandTotalOutflow, 1.0m, periods, currentRow, totalCol, pctCol, OutflowHeaderBg);

            // === Dòng tiền ròng ===
            ws.Cells[currentRow, 1].Value = "DÒNG TIỀN RÒNG";
            ws.Cells[currentRow, 1].Style.Font.Bold = true;
            ws.Cells[currentRow, 1].Style.Font.Size = 11;
            for (int i = 0; i < periods.Count; i++)
            {
                var p = periods[i];
                // A period missing from the dictionary, or a null dictionary, is treated as 0.
                // Zero values are left blank rather than written.
                decimal net = data.NetCashFlowByPeriod != null && data.NetCashFlowByPeriod.ContainsKey(p)
                    ? data.NetCashFlowByPeriod[p] : 0;
                if (net != 0)
                {
                    ws.Cells[currentRow, 2 + i].Value = (double)net;
                    ws.Cells[currentRow, 2 + i].Style.Font.Color.SetColor(net >= 0 ? NetPositive : NetNegative);
                }
            }
            // The grand net value is always written, even when zero. Zero counts as non-negative
            // and gets the positive colour.
            ws.Cells[currentRow, totalCol].Value = (double)data.GrandNetCashFlow;
            ws.Cells[currentRow, totalCol].Style.Font.Color.SetColor(data.GrandNetCashFlow >= 0 ? NetPositive : NetNegative);

            var netRange = ws.Cells[currentRow, 1, currentRow, colCount];
            netRange.Style.Font.Bold = true;
            netRange.Style.Font.Size = 11;
            netRange.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
            // The fill is applied after the figure colours. It changes only the background and the
            // bold size, so the colours set above stay in place.
            netRange.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(255, 249, 196)); // màu vàng nhạt
            currentRow++;

            // === Format cell numbers ===
            for (int r = headerRow + 1; r < currentRow; r++)
            {
                // Every row from the inflow header down to the net row gets thousand-separated
                // whole numbers in the period and total columns. Empty cells also get the format,
                // so blanks stay blank.
                for (int c = 2; c <= totalCol; c++)
                {
                    ws.Cells[r, c].Style.Numberformat.Format = "#,##0";
                    ws.Cells[r, c].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;
                }
                // The share column is formatted as a percentage, so the fractions written by the
                // row writers display correctly. For example, 0.25 displays as 25.00%.
                ws.Cells[r, pctCol].Style.Numberformat.Format = "0.00%";
                ws.Cells[r, pctCol].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;
            }

            // === Borders ===
            var tableRange = ws.Cells[headerRow, 1, currentRow - 1, colCount];
            // The grid runs from the header row to the last written row, which is currentRow minus
            // one because currentRow already points past the net row.
            tableRange.Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            tableRange.Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            tableRange.Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            tableRange.Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            tableRange.Style.Border.Top.Color.SetColor(BorderColor);
            tableRange.Style.Border.Left.Color.SetColor(BorderColor);
            tableRange.Style.Border.Right.Color.SetColor(BorderColor);
            tableRange.Style.Border.Bottom.Color.SetColor(BorderColor);

            // === Column widths ===
            ws.Column(1).Width = 28;
            // Only period columns get width 14. The total and share columns are sized separately
            // below.
            for (int i = 0; i < periods.Count; i++)
                ws.Column(2 + i).Width = 14;
            ws.Column(totalCol).Width = 16;
            ws.Column(pctCol).Width = 10;

            // Freeze header
            ws.View.FreezePanes(headerRow + 1, 2);

            // The package is returned without being saved. ExportAsync passes it to the saver.
            return package;
        }

        /// <summary>
        /// Thêm header công ty với logo góc trái
        /// </summary>
        private void AddCompanyHeader(ExcelWorksheet ws, int colCount, DateTimeOffset startDate, DateTimeOffset endDate, string viewMode)
        {
            // Rows 1–3 are sized to fit the merged company block in column A. Row 4 becomes a thin
            // spacer further down.
            ws.Row(1).Height = 25;
            ws.Row(2).Height = 20;
            ws.Row(3).Height = 18;

            // Logo — chèn ảnh vào góc trái
            try
            {
                // The logo is added only if the file exists under the web root. Without it, the
                // header still shows the company text.
                var logoPath = Path.Combine(_env.WebRootPath, "images", "logo.png");
                if (File.Exists(logoPath))
                {
                    var picture = ws.Drawings.AddPicture("FenlelixLogo", new FileInfo(logoPath));
                    // The picture is anchored at row 0 and column 0 with a 2-pixel offset each
                    // way, and sized 140×50 pixels, so it sits at the top left of the merged
                    // block.
                    picture.SetPosition(0, 2, 0, 2);
                    picture.SetSize(140, 50);
                }
            }
            catch { /* Logo failure shouldn't break export */ }

            // Tên công ty — dòng 1-3, cột 1
            ws.Cells[1, 1, 3, 1].Merge = true;
            // Column A rows 1–3 are merged, so all text goes into the top-left cell. Top alignment
            // and wrapping keep the name and contact line visible below the logo.
            var logoCell = ws.Cells[1, 1];
            logoCell.Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Top;
            logoCell.Style.WrapText = true;
            // Rich text: tên đậm + phone nhỏ hơn
            var rtName = logoCell.RichText.Add("CÔNG TY TNHH FENLELIX EXPRESS", false);
            rtName.Bold = true;
            rtName.Size = 12;
            rtName.Color = BrandRed;
            // The leading newline puts the contact line on a second line inside the same cell.
            // This works because wrap text is on.
            var rtPhone = logoCell.RichText.Add("\ncompany.example | 1900.000.000", false);
            rtPhone.Bold = false;
            rtPhone.Size = 9;
            rtPhone.Color = TextMuted;

            // Tiêu đề báo cáo — dòng 1
            ws.Cells[1, 2, 1, colCount].Merge = true;
            // The title spans from column B to the table's last column, so it widens with the
            // number of periods.
            var titleCell = ws.Cells[1, 2];
            titleCell.Value = "BÁO CÁO DÒNG TIỀN";
            titleCell.Style.Font.Bold = true;
            titleCell.Style.Font.Size = 16;
            titleCell.Style.Font.Color.SetColor(HeaderBg);
            titleCell.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
            titleCell.Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;

            // Dòng thời gian — dòng 2
            var viewModeLabel = viewMode == "weekly" ? "Theo tuần" : "Theo ngày";
            ws.Cells[2, 2, 2, colCount].Merge = true;
            var periodCell = ws.Cells[2, 2];
            // Dates are printed in dd/MM/yyyy with the DateTimeOffset's own offset, in the form
            // "Từ start đến end (label)".
            periodCell.Value = $"Từ {startDate:dd/MM/yyyy} đến {endDate:dd/MM/yyyy} ({viewModeLabel})";
            periodCell.Style.Font.Italic = true;
            periodCell.Style.Font.Size = 10;
            periodCell.Style.Font.Color.SetColor(TextMuted);
            periodCell.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;

            // Dòng trống separator
            ws.Row(4).Height = 8;
        }

        /// <summary>
        /// Writes one detail line at currentRow and returns currentRow + 1. The two leading spaces
        /// indent the label beneath its section header.
        /// </summary>
        private int WriteLineItem(ExcelWorksheet ws, CashFlowLineItem item, List<string> periods,
            int currentRow, int totalCol, int pctCol, Color bgColor)
        {
            ws.Cells[currentRow, 1].Value = "  " + item.Label; // indent

            for (int i = 0; i < periods.Count; i++)
            {
                var p = periods[i];
                // A period is written only when the dictionary exists, contains the raw period key
                // and holds a nonzero amount. Otherwise the cell stays empty.
                if (item.AmountByPeriod != null && item.AmountByPeriod.ContainsKey(p) && item.AmountByPeriod[p] != 0)
                    ws.Cells[currentRow, 2 + i].Value = (double)item.AmountByPeriod[p];
            }

            // A zero total is left blank, unlike the section totals, which always write their
            // grand total.
            if (item.TotalAmount != 0)
                ws.Cells[currentRow, totalCol].Value = (double)item.TotalAmount;

            // Percentage is treated as a 0–100 value and divided by 100 to fit the percent format.
            // For example, 12.5 becomes 0.125, which displays as 12.50%. The share is written even
            // when it is zero.
            ws.Cells[currentRow, pctCol].Value = (double)(item.Percentage / 100m);

            // Background
            var range = ws.Cells[currentRow, 1, currentRow, pctCol];
            range.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
            range.Style.Fill.BackgroundColor.SetColor(bgColor);

            return currentRow + 1;
        }

        /// <summary>
        /// Writes a bold, white-on-colour summary row at currentRow and returns the next row index.
        /// The section total and share are written unconditionally, while zero period totals are
        /// skipped.
        /// </summary>
        private int WriteTotalRow(ExcelWorksheet ws, string label,
            Dictionary<string, decimal> periodTotals, decimal grandTotal, decimal pct,
            List<string> periods, int currentRow, int totalCol, int pctCol, Color bgColor)
        {
            ws.Cells[currentRow, 1].Value = label;

            for (int i = 0; i < periods.Count; i++)
            {
                var p = periods[i];
                // A null dictionary or a missing period key counts as 0, and the cell is then left
                // empty.
                decimal val = periodTotals != null && periodTotals.ContainsKey(p) ? periodTotals[p] : 0;
                if (val != 0) ws.Cells[currentRow, 2 + i].Value = (double)val;
            }

            ws.Cells[currentRow, totalCol].Value = (double)grandTotal;
            ws.Cells[currentRow, pctCol].Value = (double)pct;

            var range = ws.Cells[currentRow, 1, currentRow, pctCol];
            range.Style.Font.Bold = true;
            range.Style.Font.Color.SetColor(Color.White);
            range.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
            range.Style.Fill.BackgroundColor.SetColor(bgColor);

            return currentRow + 1;
        }
    }

    /// <summary>
    /// A result shape holding a saved file's path, name, size in bytes, record count and download
    /// URL. Status and message come from BaseResult.
    /// </summary>
    public class CostControlExcelResult : BaseResult
    {
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public int TotalRecords { get; set; }
        public string DownloadUrl { get; set; }
    }
}
