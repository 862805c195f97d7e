/*
 * Builds a cost-control workbook for a date range and saves it through the Excel file service,
 * returning the saved file's details or an error message. ExportAsync fetches the report,
 * CreateExcelPackage lays out the sheet, and then the package is saved. CreateExcelPackage calls
 * AddCompanyHeader for rows 1 to 4, writes the column header on row 5, and hands each top-level
 * row to WriteRow, which recurses depth-first through children and returns the next free row. A
 * grand total row, number formats, borders and column widths follow, and the panes are frozen so
 * rows 1 to 5 and columns A and B stay in view.
 */
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Services;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Microsoft.AspNetCore.Hosting;
using OfficeOpenXml;
using OfficeOpenXml.Drawing;
using OfficeOpenXml.Style;
using System.Drawing;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.Finances
{
    /// <summary>
    /// Xuất bảng kiểm soát chi phí ra file Excel
    /// Sử dụng FinanceReportService.GetCostControlReportAsync và ExcelFileService.SaveExcelFileAsync
    /// </summary>
    public class CostControlExcelService : ICostControlExcelService
    {
        /// <summary>
        /// Supplies the report data: date keys, the nested rows and the grand totals.
        /// </summary>
        private readonly IFinanceReportService _financeReportService;
        /// <summary>
        /// Writes the finished package to disk and reports its path, URL and size.
        /// </summary>
        private readonly IExcelFileService _excelFileService;
        /// <summary>
        /// Used only to find the web root when looking for the logo image.
        /// </summary>
        private readonly IWebHostEnvironment _env;

        public CostControlExcelService(IFinanceReportService financeReportService, IExcelFileService excelFileService, IWebHostEnvironment env)
        {
            _financeReportService = financeReportService;
            _excelFileService = excelFileService;
            _env = env;
        }

        #region Public Methods

        /// <summary>
        /// Lấy dữ liệu bảng kiểm soát chi phí và xuất ra file Excel
        /// </summary>
        /// <param name="startDate">Ngày bắt đầu</param>
        /// <param name="endDate">Ngày kết thúc</param>
        /// <returns>Kết quả xuất file Excel</returns>
        public async Task<CostControlExcelResult> ExportAsync(DateTimeOffset startDate, DateTimeOffset endDate)
        {
            // The same result object is returned on every path, so callers always get a Result
            // code and Message and never an exception from this method.
            CostControlExcelResult result = new CostControlExcelResult();

            try
            {
                // Bước 1: Lấy dữ liệu từ service
                CostControlReportResult reportData = await _financeReportService.GetCostControlReportAsync(startDate, endDate);

                // Bước 2: Tạo Excel package
                ExcelPackage excelPackage = CreateExcelPackage(reportData, startDate, endDate);

                // Bước 3: Lưu file vào wwwroot/excel
                string fileName = $"KiemSoatChiPhi_{startDate:ddMMyyyy}_{endDate:ddMMyyyy}";
                // Files go into the "cost-control" area. The base name carries both dates in
                // ddMMyyyy form, so the 1st to the 31st of March 2024 gives
                // KiemSoatChiPhi_01032024_31032024.
                ExcelFileResult saveResult = await _excelFileService.SaveExcelFileAsync(excelPackage, fileName, "cost-control");

                // The file fields are filled only when the save reports success.
                if (saveResult.Result == Result.sc)
                {
                    result.FilePath = saveResult.FilePath;
                    result.FileName = saveResult.SavedFileName;
                    result.DownloadUrl = saveResult.FileUrl;
                    result.FileSize = saveResult.FileSize;
                    // TotalRecords counts every row at every depth, not just the top-level
                    // categories.
                    result.TotalRecords = CountRows(reportData.Rows);
                    result.Result = Result.sc;
                    result.Message = "Xuất file Excel thành công";
                }
                else
                {
                    // A failed save passes its own result code and message through unchanged.
                    result.Result = saveResult.Result;
                    result.Message = saveResult.Message;
                }
            }
            catch (Exception ex)
            {
                // Any exception from fetching, building or saving ends up here with its message
                // appended.
                result.Result = Result.er;
                result.Message = "Lỗi khi xuất file Excel: " + ex.Message;
            }

            return result;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Tạo Excel package từ dữ liệu bảng kiểm soát chi phí
        /// Cấu trúc:
        /// - Thông tin công ty
        /// - Tiêu đề báo cáo + khoảng thời gian
        /// - Header cột động (ngày trong khoảng)
        /// - Dữ liệu: parent rows (bold), child rows (indented)
        /// - Hàng tổng cuối
        /// </summary>
        private ExcelPackage CreateExcelPackage(CostControlReportResult data, DateTimeOffset startDate, DateTimeOffset endDate)
        {
            ExcelPackage excelPackage = new ExcelPackage();
            ExcelWorksheet ws = excelPackage.Workbook.Worksheets.Add("Kiểm soát chi phí");

            // A null date list is treated as empty, which still gives a valid five-column sheet:
            // #, name, total, average and ratio.
            List<string> dateColumns = data.DateColumns ?? new List<string>();
            // Columns are 1-based. With 7 date keys, the dates fill columns 3 to 9, totalCol = 10,
            // avgCol = 11 and pctCol = colCount = 12. Every later range and loop depends on these
            // four values.
            int colCount = 2 + dateColumns.Count + 3; // #, TÊN + date cols + TỔNG, TRUNG BÌNH, TỈ LỆ
            int totalCol = 3 + dateColumns.Count;     // Column index for TỔNG
            int avgCol = totalCol + 1;
            int pctCol = avgCol + 1;

            // ====== HEADER: Company Info + Title ======
            AddCompanyHeader(ws, colCount, startDate, endDate);

            // ====== TABLE HEADER ROW (row 5) ======
            int headerRow = 5;
            ws.Cells[headerRow, 1].Value = "#";
            // Columns 1 and 2 hold the row number and the category name. The date columns start at
            // column 3.
            ws.Cells[headerRow, 2].Value = "DANH MỤC CHI PHÍ";

            for (int i = 0; i < dateColumns.Count; i++)
            {
                // A parsable key is shown as dd/MM and anything else is shown raw. Lookups in
                // DailyTotals still use the raw key string, so the label and the lookup key can
                // differ.
                if (DateTimeOffset.TryParse(dateColumns[i], out DateTimeOffset dt))
                {
                    ws.Cells[headerRow, 3 + i].Value = dt.ToString("dd/MM");
                }
                else
                {
                    ws.Cells[headerRow, 3 + i].Value = dateColumns[i];
                }
            }

            ws.Cells[headerRow, totalCol].Value = "TỔNG";
            ws.Cells[headerRow, avgCol].Value = "TRUNG BÌNH";
            ws.Cells[headerRow, pctCol].Value = "TỈ LỆ";

            // The header style spans all colCount columns, including the total, average and ratio
            // columns.
            ExcelRange headerStyle = ws.Cells[headerRow, 1, headerRow, colCount];
            headerStyle.Style.Font.Bold = true;
            headerStyle.Style.Font.Size = 10;
            headerStyle.Style.Font.Color.SetColor(Color.White);
            headerStyle.Style.Fill.PatternType = ExcelFillStyle.Solid;
            headerStyle.Style.Fill.BackgroundColor.SetColor(HeaderBg);
            headerStyle.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            headerStyle.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
            headerStyle.Style.WrapText = true;
            // The taller row leaves room for labels that wrap.
            ws.Row(headerRow).Height = 30;

            // ====== DATA ROWS ======
            int currentRow = headerRow + 1;
            var rows = data.Rows ?? new List<CostControlRowItem>();

            // Each call writes a parent and all of its descendants and returns the row just below
            // them, so rows never overlap.
            foreach (CostControlRowItem parentRow in rows)
            {
                currentRow = WriteRow(ws, parentRow, dateColumns, currentRow, level: 0, totalCol, avgCol, pctCol, colCount);
            }

            // ====== GRAND TOTAL ROW ======
            ws.Cells[currentRow, 1].Value = "";
            // The grand total row sits directly under the last row that WriteRow wrote. With no
            // rows, that is row 6.
            ws.Cells[currentRow, 2].Value = "TỔNG CỘNG";

            for (int i = 0; i < dateColumns.Count; i++)
            {
                string key = dateColumns[i];
                // A null dictionary or a missing key counts as 0. Zero daily totals are left
                // blank, as in WriteRow, rather than showing 0.
                decimal val = data.GrandDailyTotals != null && data.GrandDailyTotals.ContainsKey(key)
                    ? data.GrandDailyTotals[key] : 0;
                if (val != 0)
                {
                    ws.Cells[currentRow, 3 + i].Value = (double)val;
                }
            }

            // GrandTotal and GrandAveragePerDay are always written, even when they are zero,
            // unlike the per-row totals.
            ws.Cells[currentRow, totalCol].Value = (double)data.GrandTotal;
            ws.Cells[currentRow, avgCol].Value = (double)data.GrandAveragePerDay;
            // With the 0.00% format applied below, 1.0 shows as 100.00%.
            ws.Cells[currentRow, pctCol].Value = 1.0; // 100%

            ExcelRange totalStyle = ws.Cells[currentRow, 1, currentRow, colCount];
            totalStyle.Style.Font.Bold = true;
            totalStyle.Style.Font.Size = 11;
            totalStyle.Style.Font.Color.SetColor(Color.White);
            totalStyle.Style.Fill.PatternType = ExcelFillStyle.Solid;
            totalStyle.Style.Fill.BackgroundColor.SetColor(GrandTotalBg);

            // From here on, currentRow is one past the grand total row and serves as the exclusive
            // bound for the formatting and border ranges.
            currentRow++;

            // ====== NUMBER FORMATS ======
            for (int r = headerRow + 1; r < currentRow; r++)
            {
                // Every column from the first date through the average gets a thousands-separated
                // integer format. This covers data rows and the grand total row, but not the
                // header.
                for (int c = 3; c <= avgCol; c++)
                {
                    ws.Cells[r, c].Style.Numberformat.Format = "#,##0";
                    ws.Cells[r, c].Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
                }
                // The ratio column holds fractions, for example 0.125, which displays as 12.50%.
                ws.Cells[r, pctCol].Style.Numberformat.Format = "0.00%";
                ws.Cells[r, pctCol].Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
            }

            // ====== BORDERS ======
            ExcelRange dataRange = ws.Cells[headerRow, 1, currentRow - 1, colCount];
            // The thin borders cover the block from the header row through the grand total row.
            // The title rows above are left unbordered.
            dataRange.Style.Border.Top.Style = ExcelBorderStyle.Thin;
            dataRange.Style.Border.Left.Style = ExcelBorderStyle.Thin;
            dataRange.Style.Border.Right.Style = ExcelBorderStyle.Thin;
            dataRange.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
            dataRange.Style.Border.Top.Color.SetColor(BorderColor);
            dataRange.Style.Border.Left.Color.SetColor(BorderColor);
            dataRange.Style.Border.Right.Color.SetColor(BorderColor);
            dataRange.Style.Border.Bottom.Color.SetColor(BorderColor);

            // ====== COLUMN WIDTHS ======
            ws.Column(1).Width = 8;
            // Column widths are fixed rather than auto-fitted. Each date column gets the same
            // width.
            ws.Column(2).Width = 28;
            for (int i = 0; i < dateColumns.Count; i++)
            {
                ws.Column(3 + i).Width = 14;
            }
            // These indices match the ones used for the values, so the widths follow the number of
            // date columns.
            ws.Column(totalCol).Width = 16;
            ws.Column(avgCol).Width = 16;
            ws.Column(pctCol).Width = 10;

            // Freeze pane at data start
            ws.View.FreezePanes(headerRow + 1, 3);

            // The caller owns the returned package and passes it on for saving.
            return excelPackage;
        }

        /// <summary>
        /// Thêm header công ty: logo, tên, website, hotline
        /// </summary>
        private void AddCompanyHeader(ExcelWorksheet ws, int colCount, DateTimeOffset startDate, DateTimeOffset endDate)
        {
            // Row 1-3: Company info block
            ws.Row(1).Height = 25;
            // Rows 1 to 3 hold the company block and the title, and row 4 is a thin spacer. The
            // table header on row 5 relies on this layout.
            ws.Row(2).Height = 20;
            ws.Row(3).Height = 18;

            // Try to add logo image
            try
            {
                // If there is no logo file, or adding the picture throws, the sheet is built
                // without it and no error is raised.
                string logoPath = Path.Combine(_env.WebRootPath, "images", "logo.png");
                if (System.IO.File.Exists(logoPath))
                {
                    // SetPosition takes row, row offset in pixels, column and column offset in
                    // pixels, all zero-based. It anchors the picture to cell A1 with a 2-pixel
                    // inset, over the merged A1:B3 block.
                    ExcelPicture pic = ws.Drawings.AddPicture("CompanyLogo", new FileInfo(logoPath));
                    pic.SetPosition(0, 2, 0, 2); // row 0, col 2 (0-indexed), with small offset
                    pic.SetSize(140, 50);
                }
            }
            catch
            {
                // Logo not available, skip
            }

            // Column A-B merged: Company name + contact info
            ws.Cells[1, 1, 3, 2].Merge = true;
            // Columns A and B of rows 1 to 3 are merged, and all of the company text goes into A1
            // as separate rich-text runs.
            ExcelRange companyCell = ws.Cells[1, 1];
            companyCell.Style.VerticalAlignment = ExcelVerticalAlignment.Top;
            companyCell.Style.WrapText = true;

            var richText1 = companyCell.RichText.Add("CÔNG TY TNHH VẬN TẢI MẪU");
            richText1.Bold = true;
            richText1.Size = 12;
            richText1.Color = BrandRed;

            // Each later run starts with a newline. Together with WrapText, this puts each line on
            // its own line inside the merged cell.
            var richText2 = companyCell.RichText.Add("\nWebsite: company.example");
            richText2.Bold = false;
            richText2.Size = 9;
            richText2.Color = TextMuted;

            var richText3 = companyCell.RichText.Add("\nHotline: 1900.000.000");
            richText3.Bold = false;
            richText3.Size = 9;
            richText3.Color = TextMuted;

            // Center area: Title
            ws.Cells[1, 3, 1, colCount].Merge = true;
            // The title spans from column C to the last table column, so its width grows with the
            // number of date columns.
            ExcelRange titleCell = ws.Cells[1, 3];
            titleCell.Value = "BẢNG KIỂM SOÁT CHI PHÍ";
            titleCell.Style.Font.Bold = true;
            titleCell.Style.Font.Size = 16;
            titleCell.Style.Font.Color.SetColor(HeaderBg);
            titleCell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            titleCell.Style.VerticalAlignment = ExcelVerticalAlignment.Center;

            ws.Cells[2, 3, 2, colCount].Merge = true;
            ExcelRange subtitleCell = ws.Cells[2, 3];
            // The date range is shown as dd/MM/yyyy, using the same dates that were passed to the
            // report query.
            subtitleCell.Value = $"Từ {startDate:dd/MM/yyyy} đến {endDate:dd/MM/yyyy}";
            subtitleCell.Style.Font.Italic = true;
            subtitleCell.Style.Font.Size = 10;
            subtitleCell.Style.Font.Color.SetColor(TextMuted);
            subtitleCell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

            // Row 4: Empty spacer
            ws.Row(4).Height = 8;
        }

        /// <summary>
        /// Ghi một dòng dữ liệu (parent hoặc child) vào Excel
        /// Parent rows: bold, có background color, font lớn hơn
        /// Child rows: indented trong TÊN, không bold
        /// </summary>
        private int WriteRow(ExcelWorksheet ws, CostControlRowItem row, List<string> dateColumns, int currentRow, int level, int totalCol, int avgCol, int pctCol, int colCount)
        {
            // An empty Children list counts the same as null, so such a row is styled as a leaf.
            bool hasChildren = row.Children != null && row.Children.Any();

            // Column A: Row number
            ws.Cells[currentRow, 1].Value = row.RowNumber;
            ws.Cells[currentRow, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

            // Column B: Category name with indentation
            string indent = level > 0 ? new string(' ', level * 4) : "";
            // A top-level row with children gets "▾", a nested row with children gets "▸", and
            // leaves get no marker. The indent is four spaces per level, so a level-2 leaf gets
            // eight spaces.
            string prefix = hasChildren && level > 0 ? "▸ " : (hasChildren ? "▾ " : "");
            ws.Cells[currentRow, 2].Value = indent + prefix + row.CategoryName;

            // Daily columns
            for (int i = 0; i < dateColumns.Count; i++)
            {
                string key = dateColumns[i];
                // Missing or zero daily values leave the cell empty, which keeps sparse rows easy
                // to read.
                if (row.DailyTotals != null && row.DailyTotals.ContainsKey(key) && row.DailyTotals[key] != 0)
                {
                    ws.Cells[currentRow, 3 + i].Value = (double)row.DailyTotals[key];
                }
            }

            // TỔNG
            if (row.TotalSum != 0)
            {
                ws.Cells[currentRow, totalCol].Value = (double)row.TotalSum;
            }

            // Trung bình
            if (row.AveragePerDay != 0)
            {
                // The total and the average are skipped when zero. The ratio is always written:
                // Percentage is divided by 100, so 12.5 becomes 0.125.
                ws.Cells[currentRow, avgCol].Value = (double)row.AveragePerDay;
            }

            // Tỉ lệ
            ws.Cells[currentRow, pctCol].Value = (double)(row.Percentage / 100);

            // Styling based on level
            if (level == 0)
            {
                // Parent row: bold, background
                ExcelRange parentStyle = ws.Cells[currentRow, 1, currentRow, colCount];
                // Top-level rows are bold with a tinted fill across the full width, and their
                // total and average use the header colour.
                parentStyle.Style.Font.Bold = true;
                parentStyle.Style.Fill.PatternType = ExcelFillStyle.Solid;
                parentStyle.Style.Fill.BackgroundColor.SetColor(ParentRowBg);
                ws.Cells[currentRow, totalCol].Style.Font.Color.SetColor(HeaderBg);
                ws.Cells[currentRow, avgCol].Style.Font.Color.SetColor(HeaderBg);
            }
            else if (hasChildren)
            {
                // Child row that has children (group header): bold
                ExcelRange childStyle = ws.Cells[currentRow, 1, currentRow, colCount];
                // A nested row with children is bold but has no fill.
                childStyle.Style.Font.Bold = true;
            }
            else
            {
                // Leaf row: normal font, slight gray
                ws.Cells[currentRow, 1].Style.Font.Color.SetColor(TextMuted);
            }

            // The row advances before the children are written, so each child appears below its
            // parent in depth-first order.
            currentRow++;

            // Write children recursively
            if (row.Children != null)
            {
                foreach (CostControlRowItem child in row.Children)
                {
                    currentRow = WriteRow(ws, child, dateColumns, currentRow, level + 1, totalCol, avgCol, pctCol, colCount);
                }
            }

            // Returns the first unused row after this subtree, which the caller uses for the next
            // sibling or the grand total.
            return currentRow;
        }

        /// <summary>
        /// Đếm tổng số dòng (bao gồm children) để hiển thị TotalRecords
        /// </summary>
        private int CountRows(List<CostControlRowItem> rows)
        {
            // A null list counts as zero, which ends the recursion at leaves whose Children is
            // null.
            if (rows == null) return 0;

            // Counts this level plus every descendant. Two parents with three and one children
            // give 2 + 3 + 1 = 6.
            int count = rows.Count;
            foreach (var row in rows)
            {
                count += CountRows(row.Children);
            }
            return count;
        }

        #endregion

        #region Styling Constants

        /// <summary>
        /// Colours shared by the header, row and border styling. HeaderBg and GrandTotalBg hold the
        /// same value.
        /// </summary>
        private static readonly Color BrandRed = Color.FromArgb(227, 30, 36);     // #E31E24
        private static readonly Color HeaderBg = Color.FromArgb(52, 73, 94);      // Dark blue-gray
        private static readonly Color ParentRowBg = Color.FromArgb(235, 238, 248); // Light blue tint
        private static readonly Color GrandTotalBg = Color.FromArgb(52, 73, 94);  // Same as HeaderBg
        private static readonly Color BorderColor = Color.FromArgb(210, 214, 222); // Light gray
        private static readonly Color TextMuted = Color.FromArgb(120, 120, 120);   // Gray

        #endregion
    }
}
