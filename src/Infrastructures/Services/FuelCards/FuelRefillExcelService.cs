/*
 * Exports fuel refill records to a downloadable Excel workbook. ExportFuelRefillsAsync loads the
 * filtered and sorted refills from the repository, builds an in-memory workbook, and hands it to
 * the Excel file service, which saves it and reports its path, URL and size. Building the sheet
 * runs in a fixed order: header row, one row per refill, then styling. Column positions are
 * hard-coded in three places (the header array, the cell writes and the 17-column styling ranges),
 * so adding or moving a column means changing all three together.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Results.FuelCards;
using Soldevel.BackEnd.Infrastructures.Services.FuelCards;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.FuelCards
{
    /// <summary>
    /// Service xử lý xuất file Excel lịch sử đổ dầu
    /// </summary>
    public class FuelRefillExcelService : IFuelRefillExcelService
    {
        /// <summary>
        /// Source of refill rows. Only its Query() is used, with Truck, Driver and FuelCard eagerly
        /// loaded for the export columns.
        /// </summary>
        private readonly IRepository<FuelRefill> _fuelRefillRepository;
        /// <summary>
        /// Saves the finished workbook and supplies the file metadata copied into the result.
        /// </summary>
        private readonly IExcelFileService _excelFileService;

        public FuelRefillExcelService(
        IRepository<FuelRefill> fuelRefillRepository,
            IExcelFileService excelFileService)
        {
            _fuelRefillRepository = fuelRefillRepository;
            _excelFileService = excelFileService;
        }

        /// <summary>
        /// Xuất file Excel lịch sử đổ dầu
        /// </summary>
        public async Task<FuelRefillExcelExportResult> ExportFuelRefillsAsync(SmartTableParam param)
        {
            // The start time is stamped before the try block so that the end time is set on every
            // path, including exceptions.
            var result = new FuelRefillExcelExportResult { ProcessStartTime = DateTimeOffset.Now };

            try
            {
                // Lấy dữ liệu từ database
                var refills = await GetRefillsDataAsync(param);

                // Tạo file Excel
                var package = CreateExcelPackage(refills);

                // Lưu file Excel
                var excelFileResult = await _excelFileService.SaveExcelFileAsync(
                    package,
                    "LichSuDoDau",
                    "fuel-refills");

                // File details and TotalRecords are filled only when saving returns Done.
                // Otherwise the save service's own status and message are passed through, and
                // those fields keep their defaults.
                if (excelFileResult.Result == Result.Done)
                {
                    result.FilePath = excelFileResult.FilePath;
                    result.FileName = excelFileResult.SavedFileName;
                    result.DownloadUrl = excelFileResult.FileUrl;
                    result.FileSize = excelFileResult.FileSize;
                    result.TotalRecords = refills.Count;
                    result.Result = Result.Done;
                    result.Message = "Xuất file Excel thành công";
                }
                else
                {
                    result.Result = excelFileResult.Result;
                    result.Message = excelFileResult.Message;
                }
            }
            catch (Exception ex)
            {
                // Any exception from loading, building or saving becomes an Exception result with
                // the message text instead of being rethrown.
                result.Result = Lada.Framework.DTO.Result.Exception;
                result.Message = $"Lỗi khi xuất file Excel: {ex.Message}";
            }

            result.ProcessEndTime = DateTimeOffset.Now;
            return result;
        }

        /// <summary>
        /// Lấy dữ liệu đổ dầu từ database
        /// </summary>
        private async Task<List<FuelRefill>> GetRefillsDataAsync(SmartTableParam param)
        {
            // Sử dụng default params nếu param null
            if (param == null)
            {
                // A null param is replaced by a default instance, which applies no filter and
                // falls through to the default newest-first sort.
                param = new SmartTableParam();
            }

            var query = _fuelRefillRepository.Query()
                .Include(x => x.Truck)
                .Include(x => x.Driver)
                .Include(x => x.FuelCard)
                .Where(x => !x.IsDeleted);

            // Filter theo điều kiện tìm kiếm
            if (param.Search?.PredicateObject != null)
            {
                var predicateObject = param.Search.PredicateObject;

                // Filter theo TruckId (từ dialog)
                if (predicateObject.TruckId != null)
                {
                    // The truck id is cast to int. Zero or negative values skip the filter, so
                    // every truck is exported.
                    int truckId = (int)predicateObject.TruckId;
                    if (truckId > 0)
                    {
                        query = query.Where(x => x.TruckId == truckId);
                    }
                }

                // Keyword search (nếu có - fallback)
                if (predicateObject.Keyword != null)
                {
                    // The keyword is lower-cased and trimmed. A blank keyword adds no filter, so "
                    // " behaves like no keyword.
                    string keyword = predicateObject.Keyword.ToString().ToLower().Trim();
                    if (!string.IsNullOrEmpty(keyword))
                    {
                        // This matches the keyword as a case-insensitive substring of the plate,
                        // the driver's user name or the station name. Any one match includes the
                        // row.
                        query = query.Where(x =>
                            x.Truck.LicensePlate.ToLower().Contains(keyword) ||
                            x.Driver.UserName.ToLower().Contains(keyword) ||
                            x.StationName.ToLower().Contains(keyword));
                    }
                }
            }

            // Sort
            if (!string.IsNullOrWhiteSpace(param.Sort?.Predicate))
            {
                // The sort key is matched case-insensitively, so "RefillTime" and "refilltime"
                // both select the first case.
                switch (param.Sort.Predicate.ToLower())
                {
                    case "refilltime":
                        // Reverse = true sorts descending, otherwise ascending.
                        query = param.Sort.Reverse
                            ? query.OrderByDescending(x => x.RefillTime)
                            : query.OrderBy(x => x.RefillTime);
                        break;
                    case "differenceliters":
                        query = param.Sort.Reverse
                            ? query.OrderByDescending(x => x.DifferenceLiters)
                            : query.OrderBy(x => x.DifferenceLiters);
                        break;
                    default:
                        // An unrecognised sort key falls back to newest refill first, the same as
                        // giving no key.
                        query = query.OrderByDescending(x => x.RefillTime);
                        break;
                }
            }
            else
            {
                query = query.OrderByDescending(x => x.RefillTime);
            }

            // The whole filtered set is loaded into memory. No paging from param is applied here,
            // so every matching refill becomes a row.
            return await query.ToListAsync();
        }

        /// <summary>
        /// Tạo Excel package từ dữ liệu
        /// </summary>
        private ExcelPackage CreateExcelPackage(List<FuelRefill> refills)
        {
            // The package is returned undisposed, and the Excel file service takes it from here.
            var package = new ExcelPackage();
            // The export has a single worksheet.
            var worksheet = package.Workbook.Worksheets.Add("Lịch sử đổ dầu");

            // Setup headers
            SetupHeaders(worksheet);

            // Fill data
            FillData(worksheet, refills);

            // Format cells
            FormatWorksheet(worksheet, refills.Count);

            return package;
        }

        /// <summary>
        /// Setup headers cho worksheet
        /// </summary>
        private void SetupHeaders(ExcelWorksheet worksheet)
        {
            // There are 17 headers, matching the 17 columns that FillData writes and
            // FormatWorksheet styles.
            var headers = new[]
            {
                "STT", "Biển số xe", "Lái xe", "Thẻ xăng", "ODO trước", "ODO hiện tại",
                "Quãng đường (km)", "Số tiền", "Đơn giá", "Số lít thực tế", "Định mức (lít/100km)",
                "Số lít khoán", "Chênh lệch (lít)", "Phương thức thanh toán", "Cây xăng",
                "Thời gian đổ dầu", "Ghi chú"
            };

            for (int i = 0; i < headers.Length; i++)
            {
                // Worksheet cells are 1-based, so header i goes to column i + 1 on row 1.
                worksheet.Cells[1, i + 1].Value = headers[i];
            }
        }

        /// <summary>
        /// Điền dữ liệu vào worksheet
        /// </summary>
        private void FillData(ExcelWorksheet worksheet, List<FuelRefill> refills)
        {
            // Data starts on row 2, below the header.
            int row = 2;
            foreach (var refill in refills)
            {
                // The sequence number is row - 1, giving 1, 2, 3… in list order. The first refill
                // lands on row 2 with number 1.
                worksheet.Cells[row, 1].Value = row - 1; // STT
                // A missing truck, driver or card writes an empty string rather than leaving the
                // cell null.
                worksheet.Cells[row, 2].Value = refill.Truck?.LicensePlate ?? "";
                worksheet.Cells[row, 3].Value = refill.Driver?.UserName ?? "";
                worksheet.Cells[row, 4].Value = refill.FuelCard?.CardNumber ?? "";
                worksheet.Cells[row, 5].Value = refill.PreviousOdo;
                worksheet.Cells[row, 6].Value = refill.CurrentOdo;
                worksheet.Cells[row, 7].Value = refill.DistanceKm;
                worksheet.Cells[row, 8].Value = refill.Amount;
                // "#,##0" shows whole numbers with thousands separators. For example, 1500000
                // displays as 1,500,000.
                worksheet.Cells[row, 8].Style.Numberformat.Format = "#,##0";
                worksheet.Cells[row, 9].Value = refill.UnitPrice;
                worksheet.Cells[row, 9].Style.Numberformat.Format = "#,##0";
                // The litre values are written as double and shown with two decimals. For example,
                // 45.5 displays as 45.50.
                worksheet.Cells[row, 10].Value = (double)refill.ActualLiters;
                worksheet.Cells[row, 10].Style.Numberformat.Format = "0.00";
                worksheet.Cells[row, 11].Value = (double)refill.FuelQuotaPer100Km;
                worksheet.Cells[row, 11].Style.Numberformat.Format = "0.00";
                worksheet.Cells[row, 12].Value = (double)refill.QuotaLiters;
                worksheet.Cells[row, 12].Style.Numberformat.Format = "0.00";
                worksheet.Cells[row, 13].Value = (double)refill.DifferenceLiters;
                worksheet.Cells[row, 13].Style.Numberformat.Format = "0.00";
                // The payment method is written as its enum member name.
                worksheet.Cells[row, 14].Value = refill.PaymentMethod.ToString();
                worksheet.Cells[row, 15].Value = refill.StationName ?? "";
                // The refill time is stored as formatted text, not an Excel date, so Excel treats
                // the column as strings.
                worksheet.Cells[row, 16].Value = refill.RefillTime.ToString("dd/MM/yyyy HH:mm");
                worksheet.Cells[row, 17].Value = refill.Notes ?? "";

                row++;
            }
        }

        /// <summary>
        /// Format worksheet - styling, borders.
        /// </summary>
        private void FormatWorksheet(ExcelWorksheet worksheet, int dataRowCount)
        {
            // Header styling
            var headerRange = worksheet.Cells[1, 1, 1, 17];
            // Only row 1 is styled as the header: bold, light blue fill, centred both ways.
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
            headerRange.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightBlue);
            headerRange.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
            headerRange.Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;

            // Auto fit columns
            worksheet.Cells.AutoFitColumns();

            // Borders cho toàn bộ bảng
            if (dataRowCount > 0)
            {
                // The bordered range covers the header plus every data row. With 3 refills, that
                // is rows 1 to 4 across columns 1 to 17. With no refills this block is skipped,
                // and the header row has no borders.
                var fullRange = worksheet.Cells[1, 1, dataRowCount + 1, 17];
                // All four edges are set on every cell, which draws a full grid over the table.
                fullRange.Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                fullRange.Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                fullRange.Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                fullRange.Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            }
        }
    }
}
