/*
 * Exports the wards that branches cover to a one-sheet Excel workbook and saves it through the
 * injected Excel file service. ExportAsync loads every ward assigned to an agency, or only those
 * for the given agency IDs. It looks up each ward's parent name and its agency's name and code
 * with one dictionary query each, then writes one sheet row per ward. The workbook is built in
 * order: headers, then data, then formatting, because the formatting ranges depend on the row
 * count. Any exception becomes a failed result carrying its message, and the end time is stamped
 * on both paths.
 */
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;
using OfficeOpenXml;

namespace Soldevel.BackEnd.Infrastructures.Services.Categories;

/// <summary>
/// Service xuất Excel dữ liệu vùng phủ chi nhánh.
/// Mỗi dòng = 1 phường/xã thuộc phủ của chi nhánh.
/// Nếu không chọn đại lý → lấy toàn bộ chi nhánh.
/// </summary>
public class AgencyCoverageExcelService : IAgencyCoverageExcelService
{
    private readonly IRepository<Agency> _agencyRepository;
    private readonly IRepository<Location> _locationRepository;
    private readonly IExcelFileService _excelFileService;

    public AgencyCoverageExcelService(
        IRepository<Agency> agencyRepository,
        IRepository<Location> locationRepository,
        IExcelFileService excelFileService)
    {
        _agencyRepository = agencyRepository;
        _locationRepository = locationRepository;
        _excelFileService = excelFileService;
    }

    /// <inheritdoc/>
    public async Task<AgencyCoverageExcelResult> ExportAsync(List<int>? agencyIds = null)
    {
        // The start time is stamped before any work, so ProcessingTimeMs covers the query, the
        // workbook build and the save.
        var result = new AgencyCoverageExcelResult { ProcessStartTime = DateTimeOffset.Now };

        try
        {
            var data = await GetCoverageDataAsync(agencyIds);
            var package = CreateExcelPackage(data);
            // Both string arguments go unchanged to the save service, whose result supplies the
            // path, name, URL and size copied below.
            var saveResult = await _excelFileService.SaveExcelFileAsync(
                package, "VungPhuChiNhanh", "agency-coverage");

            // File details and TotalRecords are filled in only on success; otherwise the save
            // service's result and message pass through, and the file fields stay null or zero.
            if (saveResult.Result == Result.Success)
            {
                result.FilePath = saveResult.FilePath;
                result.FileName = saveResult.SavedFileName;
                result.DownloadUrl = saveResult.FileUrl;
                result.FileSize = saveResult.FileSize;
                // This counts data rows only, not the header row.
                result.TotalRecords = data.Count;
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
            // Failures from the query, the workbook build or the save are returned as a Fail
            // result instead of being thrown to the caller.
            result.Result = Result.Fail;
            result.Message = $"Lỗi khi xuất file Excel: {ex.Message}";
        }

        // This runs after both the success and the failure branches, so ProcessingTimeMs is always
        // based on a real end time.
        result.ProcessEndTime = DateTimeOffset.Now;
        return result;
    }

    #region Private Methods

    /// <summary>
    /// Lấy dữ liệu từ Location (Ward) join Agency và tỉnh/thành phố.
    /// </summary>
    private async Task<List<AgencyCoverageRow>> GetCoverageDataAsync(List<int>? agencyIds)
    {
        // Only level-3 ward locations with AgencyId above 0 qualify, so wards with no assigned
        // branch never appear.
        var wardQuery = _locationRepository.Query()
            .Where(l => l.Level == 3 && l.AgencyId > 0 && l.LevelType == LocationLevelType.Ward);

        // A null list means no filter, so every branch's coverage is exported; an empty list
        // (a user with no branch) exports none.
        if (agencyIds != null)
            wardQuery = wardQuery.Where(l => agencyIds.Contains(l.AgencyId));

        // The wards are loaded once; the parent and agency lookups below use only IDs taken from
        // this in-memory list.
        var wards = await wardQuery.ToListAsync();
        // With no wards, the early return skips both lookup queries, and the workbook gets only
        // its header row.
        if (!wards.Any()) return [];

        // The IDs are made distinct so each parent is fetched once, however many wards share it.
        var cityIds = wards.Select(w => w.ParentId).Distinct().ToList();
        var cities = await _locationRepository.Query()
            .Where(l => cityIds.Contains(l.Id))
            .ToDictionaryAsync(l => l.Id, l => l.Name);

        var wardAgencyIds = wards.Select(w => w.AgencyId).Distinct().ToList();
        var agencies = await _agencyRepository.Query()
            .Where(a => wardAgencyIds.Contains(a.Id))
            .ToDictionaryAsync(a => a.Id, a => new { a.Name, a.Code });

        var rows = new List<AgencyCoverageRow>();
        // Rows are grouped by agency ID, then parent ID, then ward name. Sorting is by ID, not by
        // display name, so branches appear in ID order.
        foreach (var w in wards.OrderBy(w => w.AgencyId).ThenBy(w => w.ParentId).ThenBy(w => w.Name))
        {
            // A ward whose agency or parent is not found gets empty text instead of failing the
            // whole export.
            var agencyName = agencies.ContainsKey(w.AgencyId) ? agencies[w.AgencyId].Name : "";
            var agencyCode = agencies.ContainsKey(w.AgencyId) ? agencies[w.AgencyId].Code : "";
            var cityName = cities.ContainsKey(w.ParentId) ? cities[w.ParentId] : "";

            rows.Add(new AgencyCoverageRow
            {
                AgencyCode = agencyCode,
                AgencyName = agencyName,
                CityName = cityName,
                WardName = w.Name,
                LocationType = EnumHelper.GetDescription(w.Type),
                Surcharge = w.Surcharge
            });
        }

        return rows;
    }

    /// <summary>
    /// Tạo ExcelPackage từ dữ liệu.
    /// </summary>
    private ExcelPackage CreateExcelPackage(List<AgencyCoverageRow> items)
    {
        var package = new ExcelPackage();
        var worksheet = package.Workbook.Worksheets.Add("Vùng phủ chi nhánh");

        // SetupHeaders fills row 1 and FillData starts at row 2. FormatWorksheet runs last so that
        // its ranges cover the rows already written.
        SetupHeaders(worksheet);
        FillData(worksheet, items);
        FormatWorksheet(worksheet, items.Count);

        return package;
    }

    /// <summary>
    /// Thiết lập tiêu đề cột.
    /// </summary>
    private void SetupHeaders(ExcelWorksheet worksheet)
    {
        // These seven headers must match the seven columns FillData writes and totalColumns in
        // FormatWorksheet. Change all three together.
        var headers = new[] { "STT", "Mã chi nhánh", "Tên chi nhánh", "Tỉnh/Thành phố", "Phường/Xã", "Phân loại", "Phụ phí (VNĐ)" };
        for (var i = 0; i < headers.Length; i++)
        {
            worksheet.Cells[1, i + 1].Value = headers[i];
        }
    }

    /// <summary>
    /// Điền dữ liệu vào worksheet.
    /// </summary>
    private void FillData(ExcelWorksheet worksheet, List<AgencyCoverageRow> items)
    {
        // The STT column shows row - 1, so the first data row, sheet row 2, is numbered 1.
        var row = 2;
        foreach (var item in items)
        {
            worksheet.Cells[row, 1].Value = row - 1;
            worksheet.Cells[row, 2].Value = item.AgencyCode;
            worksheet.Cells[row, 3].Value = item.AgencyName;
            worksheet.Cells[row, 4].Value = item.CityName;
            worksheet.Cells[row, 5].Value = item.WardName;
            worksheet.Cells[row, 6].Value = item.LocationType;
            worksheet.Cells[row, 7].Value = item.Surcharge;
            // The thousands separator shows 15000 as 15,000 with no decimals.
            worksheet.Cells[row, 7].Style.Numberformat.Format = "#,##0";

            // Only a surcharge above zero is coloured orange-red; zero keeps the default colour.
            if (item.Surcharge > 0)
                worksheet.Cells[row, 7].Style.Font.Color.SetColor(System.Drawing.Color.OrangeRed);

            row++;
        }
    }

    /// <summary>
    /// Định dạng worksheet.
    /// </summary>
    private void FormatWorksheet(ExcelWorksheet worksheet, int dataRowCount)
    {
        const int totalColumns = 7; // STT, Mã CN, Tên CN, Tỉnh/TP, Phường/Xã, Phân loại, Phụ phí

        // === HEADER ===
        var headerRange = worksheet.Cells[1, 1, 1, totalColumns];
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
        headerRange.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(59, 130, 246)); // Blue-500
        headerRange.Style.Font.Color.SetColor(System.Drawing.Color.White);
        headerRange.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
        headerRange.Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;

        // === AUTO FIT + WIDTH ===
        worksheet.Cells.AutoFitColumns();
        // These fixed widths are set after AutoFitColumns, so they replace its result for all
        // seven columns.
        worksheet.Column(1).Width = 6;   // STT
        worksheet.Column(2).Width = 15;  // Mã CN
        worksheet.Column(3).Width = 30;  // Tên CN
        worksheet.Column(4).Width = 25;  // Tỉnh/TP
        worksheet.Column(5).Width = 30;  // Phường/Xã
        worksheet.Column(6).Width = 15;  // Phân loại
        worksheet.Column(7).Width = 15;  // Phụ phí

        // === BORDER ===
        if (dataRowCount > 0)
        {
            // The range spans the header plus every data row. For example, 3 rows give rows 1 to
            // 4. With no data, not even the header gets borders.
            var dataRange = worksheet.Cells[1, 1, dataRowCount + 1, totalColumns];
            dataRange.Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            dataRange.Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            dataRange.Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            dataRange.Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
        }

        // === DATA ALIGNMENT ===
        if (dataRowCount > 0)
        {
            // The row numbers are centred and the surcharges right-aligned; the header row is not
            // affected.
            worksheet.Cells[2, 1, dataRowCount + 1, 1].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
            worksheet.Cells[2, 7, dataRowCount + 1, 7].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;
        }
    }

    #endregion
}
