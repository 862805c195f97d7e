/*
 * Builds fuel-refill Excel reports in three layouts and stores them through the injected Excel
 * file service. Each public export method reads a SmartTable filter, runs one stored procedure
 * through Dapper on the injected connection, and lays the returned rows out on a single worksheet.
 * The sheet gets group header rows, subtotal rows and a grand total, then shared header and border
 * formatting. The method saves the package and copies the save outcome into a
 * FuelRefillReportExcelResult. The driver and date exports share one procedure and row type, both
 * grouped by refill date; the truck export uses its own procedure and row type, grouped by truck.
 * The fill methods return the last row they wrote so FormatWorksheet knows how far to draw
 * borders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Lada.Framework.Infrastructures.Services;
using System.Data;
using Dapper;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Results.FuelCards;
using OfficeOpenXml;
using Soldevel.BackEnd.Infrastructures.DTO.Results;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.FuelCards
{
    /// <summary>
    /// Holds no per-request state beyond the two injected dependencies; every export call creates
    /// its own ExcelPackage and result object.
    /// </summary>
    public class FuelRefillReportExcelService : IFuelRefillReportExcelService
    {
        /// <summary>
        /// Handed straight to Dapper's QueryAsync for both stored procedures; this class never
        /// opens, closes or disposes it.
        /// </summary>
        private readonly IDbConnection _dbConnection;
        /// <summary>
        /// Receives each finished ExcelPackage with a base file name and a folder name, and reports
        /// back the saved path, name, URL and size.
        /// </summary>
        private readonly IExcelFileService _excelFileService;

        /// <summary>
        /// No null checks are made here; a missing dependency only fails once used inside an export
        /// method's try block, where it is reported as Result.Exception.
        /// </summary>
        public FuelRefillReportExcelService(
            IDbConnection dbConnection,
            IExcelFileService excelFileService)
        {
            _dbConnection = dbConnection;
            _excelFileService = excelFileService;
        }
        
        /// <summary>
        /// Despite the name, the rows come from the date query and FillDataGroupedByDate groups
        /// them by refill date, in an 11-column layout without a status column.
        /// </summary>
        public async Task<FuelRefillReportExcelResult> ExportByDriverAsync(SmartTableParam param)
        {
            // ProcessStartTime is stamped before any work, so the start and end pair spans
            // querying, building and saving.
            var result = new FuelRefillReportExcelResult
            {
                ProcessStartTime = DateTimeOffset.Now
            };

            // Any exception from the query, sheet building or saving is caught and turned into
            // Result.Exception, so callers get a result object rather than an exception.
            try
            {
                var detailItems = await GetReportDataAsync(param);
                var package = CreateExcelPackageByDriver(detailItems);
                // The second argument is the base file name and the third the target folder; the
                // name actually used comes back in SavedFileName.
                var saveResult = await _excelFileService.SaveExcelFileAsync(
                    package,
                    "BaoCaoDoDau_TheoLaiXe",
                    "fuel-refill-reports");

                // File details are filled only on success; otherwise FilePath, FileName,
                // DownloadUrl, FileSize and TotalRecords keep their defaults, and the save
                // service's own result code and message are passed through.
                if (saveResult.Result == Result.Success)
                {
                    result.FilePath = saveResult.FilePath;
                    result.FileName = saveResult.SavedFileName;
                    result.DownloadUrl = saveResult.FileUrl;
                    result.FileSize = saveResult.FileSize;
                    // Counts query rows only, not header, subtotal or total rows; e.g. 5 rows over
                    // 2 dates give 5, although the sheet holds 5 + 2 date headers + 2 subtotals +
                    // 1 total.
                    result.TotalRecords = detailItems.Count;
                    result.Result = Result.Success;
                    result.Message = "Xuất file Excel thành công";
                }
                else
                {
                    result.Result = saveResult.Result;
                    result.Message = saveResult.Message;
                }
            }
            catch (Exception ex)
            {
                result.Result = Result.Exception;
                result.Message = "Lỗi khi xuất file Excel: " + ex.Message;
            }

            // Set after both the success path and the catch branch.
            result.ProcessEndTime = DateTimeOffset.Now;
            return result;
        }

        /// <summary>
        /// Same flow and same query as ExportByDriverAsync, but FillDataByDate adds a status
        /// column, giving 12 columns.
        /// </summary>
        public async Task<FuelRefillReportExcelResult> ExportByDateAsync(SmartTableParam param)
        {
            var result = new FuelRefillReportExcelResult
            {
                ProcessStartTime = DateTimeOffset.Now
            };

            try
            {
                var detailItems = await GetReportDataAsync(param);
                var package = CreateExcelPackageByDate(detailItems);
                var saveResult = await _excelFileService.SaveExcelFileAsync(
                    package,
                    "BaoCaoDoDau_TheoNgay",
                    "fuel-refill-reports");

                if (saveResult.Result == Result.Success)
                {
                    result.FilePath = saveResult.FilePath;
                    result.FileName = saveResult.SavedFileName;
                    result.DownloadUrl = saveResult.FileUrl;
                    result.FileSize = saveResult.FileSize;
                    result.TotalRecords = detailItems.Count;
                    result.Result = Result.Success;
                    result.Message = "Xuất file Excel thành công";
                }
                else
                {
                    result.Result = saveResult.Result;
                    result.Message = saveResult.Message;
                }
            }
            catch (Exception ex)
            {
                result.Result = Result.Exception;
                result.Message = "Lỗi khi xuất file Excel: " + ex.Message;
            }

            result.ProcessEndTime = DateTimeOffset.Now;
            return result;
        }

        /// <summary>
        /// Differs from the other exports in using the truck-detail procedure and
        /// TruckDriverExportRow, grouped by truck with drivers inside each group.
        /// </summary>
        public async Task<FuelRefillReportExcelResult> ExportByTruckAsync(SmartTableParam param)
        {
            var result = new FuelRefillReportExcelResult
            {
                ProcessStartTime = DateTimeOffset.Now
            };

            try
            {
                var detailItems = await GetTruckReportDataAsync(param);
                var package = CreateExcelPackageByTruck(detailItems);
                var saveResult = await _excelFileService.SaveExcelFileAsync(
                    package,
                    "BaoCaoDoDau_TheoXe",
                    "fuel-refill-reports");

                if (saveResult.Result == Result.Success)
                {
                    result.FilePath = saveResult.FilePath;
                    result.FileName = saveResult.SavedFileName;
                    result.DownloadUrl = saveResult.FileUrl;
                    result.FileSize = saveResult.FileSize;
                    result.TotalRecords = detailItems.Count;
                    result.Result = Result.Success;
                    result.Message = "Xuất file Excel thành công";
                }
                else
                {
                    result.Result = saveResult.Result;
                    result.Message = saveResult.Message;
                }
            }
            catch (Exception ex)
            {
                result.Result = Result.Exception;
                result.Message = "Lỗi khi xuất file Excel: " + ex.Message;
            }

            result.ProcessEndTime = DateTimeOffset.Now;
            return result;
        }

        /// <summary>
        /// Turns the SmartTable filter into stored procedure parameters. GetTruckReportDataAsync
        /// repeats the same steps for the truck query, so filter changes have to be made in both.
        /// </summary>
        private async Task<List<DateDriverTruckReportRow>> GetReportDataAsync(SmartTableParam param)
        {
            // Lấy filter từ Search.PredicateObject theo pattern unify filter
            var startDate = DateTimeHelper.StartOfDay(DateTimeOffset.Now.AddDays(-30));
            // Default window when no complete date filter arrives: from the start of the day 30
            // days ago to the end of today, i.e. 31 calendar days.
            var endDate = DateTimeHelper.EndOfDay(DateTimeOffset.Now);
            string? driverIds = null;
            string? truckIds = null;
            // With no status filter the single code 1 is sent, which GetStatusName labels Đã
            // duyệt; driver and truck lists default to null.
            string? statuses = "1";

            if (param?.Search?.PredicateObject != null)
            {
                var filter = param.Search.PredicateObject;
                // The range is replaced only when both bounds are present; a lone start or end is
                // ignored and the 30-day default stays.
                if (filter.StartDate != null && filter.EndDate != null)
                {
                    DateTimeOffset start = filter.StartDate;
                    DateTimeOffset end = filter.EndDate;
                    // Bounds are converted to the server's local offset before snapping to day
                    // start and end, so a UTC value late in the evening can fall on the next local
                    // day.
                    startDate = DateTimeHelper.StartOfDay(start.ToLocalTime());
                    endDate = DateTimeHelper.EndOfDay(end.ToLocalTime());
                }
                // Each list becomes a comma-separated string, or null when absent or when no entry
                // parses as an integer.
                driverIds = ParseIdList(filter.DriverIds);
                truckIds = ParseIdList(filter.TruckIds);

                // A supplied Statuses value replaces the default "1" even when nothing in it
                // parses; in that case null is sent.
                if (filter.Statuses != null)
                {
                    statuses = ParseIdList(filter.Statuses);
                }
            }

            var dbParams = new DynamicParameters();
            // Only the DateTime date part of each bound is passed, so the time set by StartOfDay
            // and EndOfDay is dropped and EndDate reaches the procedure as midnight of its day.
            dbParams.Add("StartDate", startDate.Date);
            dbParams.Add("EndDate", endDate.Date);
            dbParams.Add("DriverIds", driverIds);
            dbParams.Add("TruckIds", truckIds);
            dbParams.Add("Statuses", statuses);

            // Dapper maps result columns to properties by name; the list is used both for the
            // layout and for TotalRecords.
            var queryResult = await _dbConnection.QueryAsync<DateDriverTruckReportRow>(
                "sp_GetFuelRefillReportByDate",
                dbParams,
                commandType: CommandType.StoredProcedure);

            return queryResult.ToList();
        }

        private async Task<List<TruckDriverExportRow>> GetTruckReportDataAsync(SmartTableParam param)
        {
            // Lấy filter từ Search.PredicateObject theo pattern unify filter
            var startDate = DateTimeHelper.StartOfDay(DateTimeOffset.Now.AddDays(-30));
            var endDate = DateTimeHelper.EndOfDay(DateTimeOffset.Now);
            string? driverIds = null;
            string? truckIds = null;
            string? statuses = "1";

            if (param?.Search?.PredicateObject != null)
            {
                var filter = param.Search.PredicateObject;
                if (filter.StartDate != null && filter.EndDate != null)
                {
                    DateTimeOffset start = filter.StartDate;
                    DateTimeOffset end = filter.EndDate;
                    startDate = DateTimeHelper.StartOfDay(start.ToLocalTime());
                    endDate = DateTimeHelper.EndOfDay(end.ToLocalTime());
                }
                driverIds = ParseIdList(filter.DriverIds);
                truckIds = ParseIdList(filter.TruckIds);

                if (filter.Statuses != null)
                {
                    statuses = ParseIdList(filter.Statuses);
                }
            }

            var dbParams = new DynamicParameters();
            dbParams.Add("StartDate", startDate.Date);
            dbParams.Add("EndDate", endDate.Date);
            dbParams.Add("DriverIds", driverIds);
            dbParams.Add("TruckIds", truckIds);
            dbParams.Add("Statuses", statuses);

            // Columns are mapped by name to TruckDriverExportRow, which carries no date or status.
            var queryResult = await _dbConnection.QueryAsync<TruckDriverExportRow>(
                "sp_GetFuelRefillReportByTruckDetail",
                dbParams,
                commandType: CommandType.StoredProcedure);

            return queryResult.ToList();
        }

        /// <summary>
        /// Header setup, fill and formatting must run in this order: FormatWorksheet needs the row
        /// returned by the fill and auto-fits to the values already written. The column count 10
        /// must match the header array.
        /// </summary>
        private ExcelPackage CreateExcelPackageByTruck(List<TruckDriverExportRow> items)
        {
            var package = new ExcelPackage();
            var worksheet = package.Workbook.Worksheets.Add("Báo cáo đổ dầu theo xe");

            SetupHeadersByTruck(worksheet);
            var lastRow = FillDataGroupedByTruck(worksheet, items);
            FormatWorksheet(worksheet, lastRow, 10);

            return package;
        }

        /// <summary>
        /// Ten headers in the order FillDataGroupedByTruck writes its columns; column 2 holds text
        /// only on truck header and subtotal rows.
        /// </summary>
        private void SetupHeadersByTruck(ExcelWorksheet worksheet)
        {
            string[] headers = {
                "STT", "Xe", "Lái xe", "Số lần đổ", "Số km chạy",
                "Số lít thực tế", "Số tiền thực tế", "Đơn giá BQ", "Tiền thẻ", "Tiền mặt"
            };

            for (int i = 0; i < headers.Length; i++)
            {
                worksheet.Cells[1, i + 1].Value = headers[i];
            }
        }

        /// <summary>
        /// Starting at row 2, writes per truck a merged header, one row per driver and a subtotal,
        /// then a blank row and a grand total. Returns the grand-total row, or 2 when items is
        /// empty. Example: one truck with two drivers uses row 2 (header), rows 3–4 (drivers) and
        /// row 5 (subtotal), leaves row 6 blank, and writes and returns row 7.
        /// </summary>
        private int FillDataGroupedByTruck(ExcelWorksheet worksheet, List<TruckDriverExportRow> items)
        {
            int startRow = 2;
            // Serial number for the STT column; it counts detail rows across all trucks and is not
            // reset per group.
            int index = 1;

            // Sorting before GroupBy fixes the output order, because GroupBy keeps keys in order
            // of first appearance: trucks by plate, drivers by name within each truck. The key
            // includes the id, so two trucks sharing a plate become separate groups.
            var groupedItems = items.OrderBy(x => x.TruckPlate).ThenBy(x => x.DriverFullName)
                .GroupBy(x => new { x.TruckId, x.TruckPlate, x.TruckName });

            foreach (var group in groupedItems)
            {
                // Header nhóm theo xe (merged qua cả sheet)
                worksheet.Cells[startRow, 1].Value = "";
                // The label is written once and columns 2 to 10 are merged, so it spans every
                // column after STT; bold and fill are set on the anchor cell.
                worksheet.Cells[startRow, 2].Value = $"{group.Key.TruckPlate} - {group.Key.TruckName}";
                worksheet.Cells[startRow, 2].Style.Font.Bold = true;
                worksheet.Cells[startRow, 2, startRow, 10].Merge = true;
                worksheet.Cells[startRow, 2].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                worksheet.Cells[startRow, 2].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightYellow);
                startRow++;

                // Dữ liệu từng lái xe chạy xe đó
                foreach (var item in group)
                {
                    worksheet.Cells[startRow, 1].Value = index++;
                    worksheet.Cells[startRow, 2].Value = ""; // Cột con trống vì đã gộp để in Tên Xe
                    worksheet.Cells[startRow, 3].Value = item.DriverFullName; // Lái xe
                    worksheet.Cells[startRow, 4].Value = item.TotalRefillCount;
                    worksheet.Cells[startRow, 4].Style.Numberformat.Format = "#,##0";
                    worksheet.Cells[startRow, 5].Value = item.TotalDistanceKm;
                    worksheet.Cells[startRow, 5].Style.Numberformat.Format = "#,##0";
                    worksheet.Cells[startRow, 6].Value = (double)item.TotalActualLiters;
                    // Liters use two decimals, while every other numeric column shows whole
                    // numbers with thousands separators.
                    worksheet.Cells[startRow, 6].Style.Numberformat.Format = "#,##0.00";
                    worksheet.Cells[startRow, 7].Value = item.TotalActualAmount;
                    worksheet.Cells[startRow, 7].Style.Numberformat.Format = "#,##0";
                    // Detail rows show the AvgUnitPrice returned by the procedure, whereas
                    // subtotal and total rows recompute it from summed amount and liters.
                    worksheet.Cells[startRow, 8].Value = item.AvgUnitPrice;
                    worksheet.Cells[startRow, 8].Style.Numberformat.Format = "#,##0";
                    worksheet.Cells[startRow, 9].Value = item.TotalCardAmount;
                    worksheet.Cells[startRow, 9].Style.Numberformat.Format = "#,##0";
                    worksheet.Cells[startRow, 10].Value = item.TotalCashAmount;
                    worksheet.Cells[startRow, 10].Style.Numberformat.Format = "#,##0";
                    startRow++;
                }

                // The group is materialized because WriteTruckSubtotalRow takes a List; its sums
                // fill columns 4 to 10 of this row.
                var subtotalItems = group.ToList();
                worksheet.Cells[startRow, 1].Value = ""; 
                worksheet.Cells[startRow, 2].Value = $"Cộng xe {group.Key.TruckPlate}";
                worksheet.Cells[startRow, 2].Style.Font.Bold = true;
                worksheet.Cells[startRow, 2].Style.Font.Italic = true;
                worksheet.Cells[startRow, 3].Value = "";
                
                WriteTruckSubtotalRow(worksheet, startRow, 4, subtotalItems);
                startRow++;
            }

            // Dòng tổng cộng
            if (items.Count > 0)
            {
                // Skips one row so a blank line separates the last truck subtotal from the grand
                // total.
                startRow++; 
                worksheet.Cells[startRow, 1].Value = "";
                worksheet.Cells[startRow, 2].Value = "TỔNG CỘNG";
                worksheet.Cells[startRow, 2].Style.Font.Bold = true;
                worksheet.Cells[startRow, 2].Style.Font.Size = 12;
                worksheet.Cells[startRow, 3].Value = ""; 
                
                // The grand total sums all items directly rather than adding subtotals, so its
                // average price is weighted over every liter in the report.
                WriteTruckSubtotalRow(worksheet, startRow, 4, items);
            }

            // With no items, neither the group loop nor the total block runs, so 2 is returned and
            // nothing is written below the header.
            return startRow;
        }

        /// <summary>
        /// Writes seven bold totals from startCol onward in the truck sheet's order: refill count,
        /// km, liters, amount, average unit price, card amount and cash amount.
        /// </summary>
        private void WriteTruckSubtotalRow(ExcelWorksheet worksheet, int row, int startCol, List<TruckDriverExportRow> items)
        {
            var sumLiters = items.Sum(x => x.TotalActualLiters);
            var sumAmount = items.Sum(x => x.TotalActualAmount);
            
            worksheet.Cells[row, startCol].Value = items.Sum(x => x.TotalRefillCount);
            worksheet.Cells[row, startCol].Style.Numberformat.Format = "#,##0";
            worksheet.Cells[row, startCol].Style.Font.Bold = true;

            worksheet.Cells[row, startCol + 1].Value = items.Sum(x => x.TotalDistanceKm);
            worksheet.Cells[row, startCol + 1].Style.Numberformat.Format = "#,##0";
            worksheet.Cells[row, startCol + 1].Style.Font.Bold = true;

            worksheet.Cells[row, startCol + 2].Value = (double)sumLiters;
            worksheet.Cells[row, startCol + 2].Style.Numberformat.Format = "#,##0.00";
            worksheet.Cells[row, startCol + 2].Style.Font.Bold = true;

            worksheet.Cells[row, startCol + 3].Value = sumAmount;
            worksheet.Cells[row, startCol + 3].Style.Numberformat.Format = "#,##0";
            worksheet.Cells[row, startCol + 3].Style.Font.Bold = true;

            // Total amount divided by total liters, not a mean of row prices. For example, rows of
            // 1,500,000 over 60 L and 500,000 over 20 L give 2,000,000 / 80 = 25,000. Zero total
            // liters writes 0 instead of dividing.
            worksheet.Cells[row, startCol + 4].Value = sumLiters > 0 ? sumAmount / sumLiters : 0;
            worksheet.Cells[row, startCol + 4].Style.Numberformat.Format = "#,##0";
            worksheet.Cells[row, startCol + 4].Style.Font.Bold = true;

            worksheet.Cells[row, startCol + 5].Value = items.Sum(x => x.TotalCardAmount);
            worksheet.Cells[row, startCol + 5].Style.Numberformat.Format = "#,##0";
            worksheet.Cells[row, startCol + 5].Style.Font.Bold = true;

            worksheet.Cells[row, startCol + 6].Value = items.Sum(x => x.TotalCashAmount);
            worksheet.Cells[row, startCol + 6].Style.Numberformat.Format = "#,##0";
            worksheet.Cells[row, startCol + 6].Style.Font.Bold = true;
        }

        /// <summary>
        /// Keeps only entries whose text parses as int and joins them for the procedure; e.g. a
        /// JSON array [3, "x", "7"] becomes "3,7". Returns null for null input, for a value that is
        /// neither a JArray nor enumerable, and when no entry parses.
        /// </summary>
        private string? ParseIdList(dynamic? ids)
        {
            if (ids == null) return null;
            
            var idList = new List<int>();
            // JArray is tested first, so JSON tokens are read through their own ToString; any
            // other enumerable goes to the general branch.
            if (ids is Newtonsoft.Json.Linq.JArray jArray)
            {
                foreach (var token in jArray)
                {
                    if (int.TryParse(token.ToString(), out int intId))
                    {
                        idList.Add(intId);
                    }
                }
            }
            else if (ids is System.Collections.IEnumerable enumerable)
            {
                foreach (var item in enumerable)
                {
                    if (int.TryParse(item.ToString(), out int intId))
                    {
                        idList.Add(intId);
                    }
                }
            }
            
            // Joined with no spaces, e.g. [1, 2] gives "1,2"; an empty list yields null, not an
            // empty string.
            return idList.Count > 0 ? string.Join(",", idList) : null;
        }

        /// <summary>
        /// Display text for codes 0, 1 and 2; any other code gets the fallback label, and in
        /// FillDataByDate also keeps the default font color.
        /// </summary>
        private static string GetStatusName(int status)
        {
            return status switch
            {
                0 => "Chờ duyệt",
                1 => "Đã duyệt",
                2 => "Từ chối",
                _ => "Không rõ"
            };
        }

        /// <summary>
        /// Rows are grouped by date through FillDataGroupedByDate; the 11 columns must match
        /// SetupHeadersByDriver.
        /// </summary>
        private ExcelPackage CreateExcelPackageByDriver(List<DateDriverTruckReportRow> items)
        {
            var package = new ExcelPackage();
            var worksheet = package.Workbook.Worksheets.Add("Báo cáo đổ dầu theo lái xe");

            SetupHeadersByDriver(worksheet);
            var lastRow = FillDataGroupedByDate(worksheet, items);
            FormatWorksheet(worksheet, lastRow, 11);

            return package;
        }

        /// <summary>
        /// FillDataByDate adds a status column, so 12 columns are formatted.
        /// </summary>
        private ExcelPackage CreateExcelPackageByDate(List<DateDriverTruckReportRow> items)
        {
            var package = new ExcelPackage();
            var worksheet = package.Workbook.Worksheets.Add("Báo cáo đổ dầu theo ngày");

            SetupHeadersByDate(worksheet);
            var lastRow = FillDataByDate(worksheet, items);
            FormatWorksheet(worksheet, lastRow, 12);

            return package;
        }

        /// <summary>
        /// Eleven headers matching FillDataGroupedByDate's columns, with no status column.
        /// </summary>
        private void SetupHeadersByDriver(ExcelWorksheet worksheet)
        {
            string[] headers = {
                "STT", "Ngày", "Lái xe", "Biển số xe", "Tên xe", "Số lần đổ",
                "Số km chạy", "Số lít thực tế", "Số tiền thực tế", "Tiền thẻ", "Tiền mặt"
            };

            for (int i = 0; i < headers.Length; i++)
            {
                worksheet.Cells[1, i + 1].Value = headers[i];
            }
        }

        /// <summary>
        /// Twelve headers; the status column at position 6 shifts every numeric column one place
        /// right compared with the by-driver layout.
        /// </summary>
        private void SetupHeadersByDate(ExcelWorksheet worksheet)
        {
            string[] headers = {
                "STT", "Ngày", "Lái xe", "Biển số xe", "Tên xe", "Trạng thái", "Số lần đổ",
                "Số km chạy", "Số lít thực tế", "Số tiền thực tế", "Tiền thẻ", "Tiền mặt"
            };

            for (int i = 0; i < headers.Length; i++)
            {
                worksheet.Cells[1, i + 1].Value = headers[i];
            }
        }

        /// <summary>
        /// For each date, writes a merged date header, one row per driver and truck, and a
        /// subtotal; then a blank row and a grand total. Returns the grand-total row, or 2 when
        /// there are no items.
        /// </summary>
        private int FillDataGroupedByDate(ExcelWorksheet worksheet, List<DateDriverTruckReportRow> items)
        {
            int startRow = 2;
            int index = 1;

            // Nhóm theo Ngày -> Lái xe (Tên + Biển số)
            var groupedByDate = items.GroupBy(x => x.RefillDate);

            // Groups use the exact RefillDate value, time part included, and are sorted ascending,
            // since GroupBy alone keeps query order.
            foreach (var dateGroup in groupedByDate.OrderBy(g => g.Key))
            {
                // Header nhóm theo ngày (merged cells)
                worksheet.Cells[startRow, 1].Value = "";
                worksheet.Cells[startRow, 2].Value = dateGroup.Key.ToString("dd/MM/yyyy");
                worksheet.Cells[startRow, 2].Style.Font.Bold = true;
                // Merging columns 2 to 11 makes the date label span every column after STT.
                worksheet.Cells[startRow, 2, startRow, 11].Merge = true;
                worksheet.Cells[startRow, 2].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                worksheet.Cells[startRow, 2].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightYellow);
                startRow++;

                // Dữ liệu từng lái xe/xe trong ngày
                foreach (var item in dateGroup.OrderBy(x => x.DriverFullName).ThenBy(x => x.TruckPlate))
                {
                    // STT keeps counting across dates and is not reset per group.
                    worksheet.Cells[startRow, 1].Value = index++;
                    worksheet.Cells[startRow, 2].Value = ""; // Cột con trống vì đã gộp để in Ngày
                    worksheet.Cells[startRow, 3].Value = item.DriverFullName;
                    worksheet.Cells[startRow, 4].Value = item.TruckPlate;
                    worksheet.Cells[startRow, 5].Value = item.TruckName; 
                    worksheet.Cells[startRow, 6].Value = item.TotalRefillCount;
                    worksheet.Cells[startRow, 6].Style.Numberformat.Format = "#,##0";
                    worksheet.Cells[startRow, 7].Value = item.TotalDistanceKm;
                    worksheet.Cells[startRow, 7].Style.Numberformat.Format = "#,##0";
                    worksheet.Cells[startRow, 8].Value = (double)item.TotalActualLiters;
                    worksheet.Cells[startRow, 8].Style.Numberformat.Format = "#,##0.00";
                    worksheet.Cells[startRow, 9].Value = item.TotalActualAmount;
                    worksheet.Cells[startRow, 9].Style.Numberformat.Format = "#,##0";
                    worksheet.Cells[startRow, 10].Value = item.TotalCardAmount;
                    worksheet.Cells[startRow, 10].Style.Numberformat.Format = "#,##0";
                    worksheet.Cells[startRow, 11].Value = item.TotalCashAmount;
                    worksheet.Cells[startRow, 11].Style.Numberformat.Format = "#,##0";
                    startRow++;
                }

                // Dòng tổng cộng của ngày
                var dateGroupItems = dateGroup.ToList();
                // The label sits in column 2 and columns 3 to 5 are cleared, so the six sums from
                // WriteSubtotalRow start at column 6, under the refill count header.
                worksheet.Cells[startRow, 1].Value = ""; // Cột con trống
                worksheet.Cells[startRow, 2].Value = $"Cộng ngày {dateGroup.Key:dd/MM}";
                worksheet.Cells[startRow, 2].Style.Font.Bold = true;
                worksheet.Cells[startRow, 2].Style.Font.Italic = true;
                worksheet.Cells[startRow, 3].Value = "";
                worksheet.Cells[startRow, 4].Value = "";
                worksheet.Cells[startRow, 5].Value = "";
                
                WriteSubtotalRow(worksheet, startRow, 6, dateGroupItems);
                startRow++;
            }

            // Dòng tổng cộng toàn bộ (theo ngày)
            if (items.Count > 0)
            {
                startRow++; // Add blank row
                worksheet.Cells[startRow, 1].Value = "";
                worksheet.Cells[startRow, 2].Value = "TỔNG CỘNG";
                worksheet.Cells[startRow, 2].Style.Font.Bold = true;
                worksheet.Cells[startRow, 2].Style.Font.Size = 12;
                worksheet.Cells[startRow, 3].Value = "";
                worksheet.Cells[startRow, 4].Value = "";
                worksheet.Cells[startRow, 5].Value = "";
                
                // The grand total sums every item directly rather than adding the date subtotals.
                WriteSubtotalRow(worksheet, startRow, 6, items);
            }

            return startRow;
        }

        /// <summary>
        /// Same structure as FillDataGroupedByDate, plus a status column after the truck name. The
        /// merge therefore runs to column 12 and the sums start at column 7. Returns the
        /// grand-total row, or 2 when empty.
        /// </summary>
        private int FillDataByDate(ExcelWorksheet worksheet, List<DateDriverTruckReportRow> items)
        {
            int startRow = 2;
            int index = 1;

            // Nhóm theo ngày -> lái xe -> biển số xe
            var groupedByDate = items.GroupBy(x => x.RefillDate);

            foreach (var dateGroup in groupedByDate.OrderBy(g => g.Key))
            {
                // Thêm dòng header cho ngày
                worksheet.Cells[startRow, 1].Value = "";
                worksheet.Cells[startRow, 2].Value = dateGroup.Key.ToString("dd/MM/yyyy");
                worksheet.Cells[startRow, 2].Style.Font.Bold = true;
                worksheet.Cells[startRow, 2, startRow, 12].Merge = true;
                worksheet.Cells[startRow, 2].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                worksheet.Cells[startRow, 2].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightYellow);
                startRow++;

                // Thêm dòng dữ liệu cho lái xe trong ngày
                foreach (var item in dateGroup.OrderBy(x => x.DriverFullName).ThenBy(x => x.TruckPlate))
                {
                    worksheet.Cells[startRow, 1].Value = index++;
                    worksheet.Cells[startRow, 2].Value = ""; // Cột ngày trống vì đã gộp ô
                    worksheet.Cells[startRow, 3].Value = item.DriverFullName;
                    worksheet.Cells[startRow, 4].Value = item.TruckPlate;
                    worksheet.Cells[startRow, 5].Value = item.TruckName;
                    // The label comes from GetStatusName; codes 0, 1 and 2 get orange, green and
                    // red text, and other codes keep the default color.
                    worksheet.Cells[startRow, 6].Value = GetStatusName(item.Status);
                    
                    if (item.Status == 0)
                        worksheet.Cells[startRow, 6].Style.Font.Color.SetColor(System.Drawing.Color.Orange);
                    else if (item.Status == 1)
                        worksheet.Cells[startRow, 6].Style.Font.Color.SetColor(System.Drawing.Color.Green);
                    else if (item.Status == 2)
                        worksheet.Cells[startRow, 6].Style.Font.Color.SetColor(System.Drawing.Color.Red);
                    worksheet.Cells[startRow, 7].Value = item.TotalRefillCount;
                    worksheet.Cells[startRow, 7].Style.Numberformat.Format = "#,##0";
                    worksheet.Cells[startRow, 8].Value = item.TotalDistanceKm;
                    worksheet.Cells[startRow, 8].Style.Numberformat.Format = "#,##0";
                    worksheet.Cells[startRow, 9].Value = (double)item.TotalActualLiters;
                    worksheet.Cells[startRow, 9].Style.Numberformat.Format = "#,##0.00";
                    worksheet.Cells[startRow, 10].Value = item.TotalActualAmount;
                    worksheet.Cells[startRow, 10].Style.Numberformat.Format = "#,##0";
                    worksheet.Cells[startRow, 11].Value = item.TotalCardAmount;
                    worksheet.Cells[startRow, 11].Style.Numberformat.Format = "#,##0";
                    worksheet.Cells[startRow, 12].Value = item.TotalCashAmount;
                    worksheet.Cells[startRow, 12].Style.Numberformat.Format = "#,##0";
                    startRow++;
                }

                // Thêm dòng subtotal cho ngày
                var dateGroupItems = dateGroup.ToList();
                worksheet.Cells[startRow, 1].Value = "";
                worksheet.Cells[startRow, 2].Value = $"Cộng ngày {dateGroup.Key:dd/MM}";
                worksheet.Cells[startRow, 2].Style.Font.Bold = true;
                worksheet.Cells[startRow, 2].Style.Font.Italic = true;
                // Columns 3 to 6 (driver, plate, truck name, status) are blanked, so the sums
                // begin at column 7.
                for(int col = 3; col <= 6; col++) {
                    worksheet.Cells[startRow, col].Value = "";
                }
                WriteSubtotalRow(worksheet, startRow, 7, dateGroupItems);
                startRow++;
            }

            // Thêm dòng tổng cộng cuối cùng
            if (items.Count > 0)
            {
                startRow++; // Thêm dòng trống
                worksheet.Cells[startRow, 1].Value = "";
                worksheet.Cells[startRow, 2].Value = "TỔNG CỘNG";
                worksheet.Cells[startRow, 2].Style.Font.Bold = true;
                worksheet.Cells[startRow, 2].Style.Font.Size = 12;
                for(int col = 3; col <= 6; col++) {
                    worksheet.Cells[startRow, col].Value = "";
                }
                // Sums every item listed above, whatever its status.
                WriteSubtotalRow(worksheet, startRow, 7, items);
            }

            return startRow;
        }

        /// <summary>
        /// Writes six bold totals from startCol in the date layouts' order: refill count, km,
        /// liters, amount, card and cash. Unlike WriteTruckSubtotalRow, it writes no average price.
        /// An empty list writes zeros.
        /// </summary>
        private void WriteSubtotalRow(ExcelWorksheet worksheet, int row, int startCol, List<DateDriverTruckReportRow> items)
        {
            worksheet.Cells[row, startCol].Value = items.Sum(x => x.TotalRefillCount);
            worksheet.Cells[row, startCol].Style.Numberformat.Format = "#,##0";
            worksheet.Cells[row, startCol].Style.Font.Bold = true;

            worksheet.Cells[row, startCol + 1].Value = items.Sum(x => x.TotalDistanceKm);
            worksheet.Cells[row, startCol + 1].Style.Numberformat.Format = "#,##0";
            worksheet.Cells[row, startCol + 1].Style.Font.Bold = true;

            // Liters are summed as decimal and then cast to double for the cell, as on the detail
            // rows.
            worksheet.Cells[row, startCol + 2].Value = (double)items.Sum(x => x.TotalActualLiters);
            worksheet.Cells[row, startCol + 2].Style.Numberformat.Format = "#,##0.00";
            worksheet.Cells[row, startCol + 2].Style.Font.Bold = true;

            worksheet.Cells[row, startCol + 3].Value = items.Sum(x => x.TotalActualAmount);
            worksheet.Cells[row, startCol + 3].Style.Numberformat.Format = "#,##0";
            worksheet.Cells[row, startCol + 3].Style.Font.Bold = true;

            worksheet.Cells[row, startCol + 4].Value = items.Sum(x => x.TotalCardAmount);
            worksheet.Cells[row, startCol + 4].Style.Numberformat.Format = "#,##0";
            worksheet.Cells[row, startCol + 4].Style.Font.Bold = true;

            worksheet.Cells[row, startCol + 5].Value = items.Sum(x => x.TotalCashAmount);
            worksheet.Cells[row, startCol + 5].Style.Numberformat.Format = "#,##0";
            worksheet.Cells[row, startCol + 5].Style.Font.Bold = true;
        }

        /// <summary>
        /// Styles the header row across columnCount columns, auto-fits all columns, then draws thin
        /// borders on every cell from row 1 to lastDataRow. It must run after the data is written
        /// for auto-fit to measure the values.
        /// </summary>
        private void FormatWorksheet(ExcelWorksheet worksheet, int lastDataRow, int columnCount)
        {
            // Format header
            var headerRange = worksheet.Cells[1, 1, 1, columnCount];
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
            headerRange.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightBlue);
            headerRange.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
            headerRange.Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;

            // Auto-fit columns
            worksheet.Cells.AutoFitColumns();

            // Thêm border cho dữ liệu
            if (lastDataRow > 1)
            {
                // The bordered range includes the header and the blank row before the grand total.
                // For an empty report, lastDataRow is 2, so one empty bordered row appears under
                // the header.
                var dataRange = worksheet.Cells[1, 1, lastDataRow, columnCount];
                dataRange.Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                dataRange.Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                dataRange.Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                dataRange.Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            }
        }

        // Class cho kết quả query dữ liệu
        private class DateDriverTruckReportRow
        {
            /// <summary>
            /// Dapper fills these properties by column name; the empty-string defaults remain when
            /// a column is absent from the result.
            /// </summary>
            public DateTime RefillDate { get; set; }
            public int DriverId { get; set; }
            public string DriverUserName { get; set; } = string.Empty;
            public string DriverFullName { get; set; } = string.Empty;
            public int TruckId { get; set; }
            public string TruckPlate { get; set; } = string.Empty;
            public string TruckName { get; set; } = string.Empty;
            /// <summary>
            /// Shown only in the by-date sheet, through GetStatusName and its color mapping.
            /// </summary>
            public int Status { get; set; }
            public int TotalRefillCount { get; set; }
            public int TotalDistanceKm { get; set; }
            public decimal TotalActualLiters { get; set; }
            public decimal TotalActualAmount { get; set; }
            public decimal AvgUnitPrice { get; set; }
            public decimal TotalCardAmount { get; set; }
            public decimal TotalCashAmount { get; set; }
        }

        private class TruckDriverExportRow
        {
            /// <summary>
            /// The row shape for the truck query, without date or status; FillDataGroupedByTruck
            /// groups it on TruckId, TruckPlate and TruckName.
            /// </summary>
            public int TruckId { get; set; }
            public string TruckPlate { get; set; } = string.Empty;
            public string TruckName { get; set; } = string.Empty;
            public int DriverId { get; set; }
            public string DriverUserName { get; set; } = string.Empty;
            public string DriverFullName { get; set; } = string.Empty;
            public int TotalRefillCount { get; set; }
            public int TotalDistanceKm { get; set; }
            public decimal TotalActualLiters { get; set; }
            public decimal TotalActualAmount { get; set; }
            /// <summary>
            /// The only detail value on the truck sheet that subtotal rows recompute instead of
            /// summing.
            /// </summary>
            public decimal AvgUnitPrice { get; set; }
            public decimal TotalCardAmount { get; set; }
            public decimal TotalCashAmount { get; set; }
        }
    }
}
