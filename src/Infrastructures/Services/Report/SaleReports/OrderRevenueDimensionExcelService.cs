/*
 * Turns revenue report results grouped by agency, team or ward into Excel file results. Each
 * public export parses the table parameters into a filter, fetches the rows from the report
 * service with the raw parameters, and then passes the rows, a column set and the applied filters
 * to BuildAsync. The parsed filter is used only to describe the filters in the sheet. BuildAsync
 * passes a non-OK report result straight through. Otherwise it shifts the period to the VietNam
 * offset, looks up the exporting user's full name, builds the filter line (which may call
 * GetFilterOptionsAsync) and the workbook, and names the file from the slug and dates.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Results;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.SaleReports;

public class OrderRevenueDimensionExcelService : IOrderRevenueDimensionExcelService
{
    /// <summary>
    /// Written in the filter line when an agency or manager id is not among the options returned
    /// for this user.
    /// </summary>
    private const string NgoaiPhamVi = "ngoài phạm vi được xem";

    private readonly IOrderRevenueDimensionReportService _reportService;
    private readonly IUserRepository<User> _userRepository;
    private readonly ILogger<OrderRevenueDimensionExcelService> _logger;

    public OrderRevenueDimensionExcelService(
        IOrderRevenueDimensionReportService reportService,
        IUserRepository<User> userRepository,
        ILogger<OrderRevenueDimensionExcelService> logger)
    {
        _reportService = reportService;
        _userRepository = userRepository;
        _logger = logger;
    }

    public async Task<OrderRevenueExcelFileResult> ExportByAgencyAsync(SmartTableParam param, int userId)
    {
        // If parsing fails, filter is null, every id becomes null, and the filter line leaves
        // those parts out; the data fetch is unaffected.
        var filter = Parse(param);
        var data = await _reportService.GetByAgencyAsync(param, userId);
        return await BuildAsync(data, userId, "buu-cuc", "DoanhSoTheoBuuCuc", "BÁO CÁO DOANH SỐ THEO BƯU CỤC", AgencyColumns,
            new AppliedFilters("Bưu cục", filter?.AgencyId));
    }

    public async Task<OrderRevenueExcelFileResult> ExportByTeamAsync(SmartTableParam param, int userId)
    {
        var filter = Parse(param);
        var data = await _reportService.GetByTeamAsync(param, userId);
        // The team export passes an agency label but a null AgencyId, so only the manager part can
        // appear in the line.
        return await BuildAsync(data, userId, "nhom", "DoanhSoTheoNhom", "BÁO CÁO DOANH SỐ THEO NHÓM", TeamColumns,
            new AppliedFilters("Bưu cục", null, filter?.ManagerId));
    }

    public async Task<OrderRevenueExcelFileResult> ExportByWardAsync(SmartTableParam param, int userId)
    {
        var filter = Parse(param);
        // AddressType 2 selects the "diem-giao" slug and title; any other value, including a
        // failed parse, selects the "diem-lay" ones.
        var diemGiao = filter?.AddressType == 2;
        var data = await _reportService.GetByWardAsync(param, userId);
        return await BuildAsync(data, userId, diemGiao ? "phuong-xa-diem-giao" : "phuong-xa-diem-lay", "DoanhSoTheoPhuongXa",
            diemGiao ? "BÁO CÁO DOANH SỐ THEO PHƯỜNG/XÃ — ĐIỂM GIAO" : "BÁO CÁO DOANH SỐ THEO PHƯỜNG/XÃ — ĐIỂM LẤY",
            WardColumns, new AppliedFilters("Bưu cục bán", filter?.AgencyId, null, filter?.CityId, filter?.Keyword));
    }

    /// <summary>
    /// Parses against the current UTC time and discards the error output, so any failure returns
    /// null.
    /// </summary>
    private static OrderRevenueDimensionFilter? Parse(SmartTableParam param) =>
        OrderRevenueDimensionFilter.TryParse(param, DateTimeOffset.UtcNow, out var f, out _) ? f : null;

    private sealed record AppliedFilters(string AgencyLabel, int? AgencyId, int? ManagerId = null, int? CityId = null, string? Keyword = null);

    /// <summary>
    /// Dòng mô tả bộ lọc đã áp dụng, đổi id sang tên qua GetFilterOptionsAsync; id không có
    /// trong danh sách được xem thì hiện "ngoài phạm vi được xem".
    /// </summary>
    private async Task<string> FilterLineAsync(AppliedFilters applied, int userId)
    {
        var parts = new List<(string, string)>();
        // Filter options are fetched only when some id needs a name; a keyword on its own skips
        // the call.
        if (applied.AgencyId != null || applied.ManagerId != null || applied.CityId != null)
        {
            var opts = await _reportService.GetFilterOptionsAsync(userId);
            if (applied.AgencyId != null)
            {
                var a = opts.Agencies.FirstOrDefault(a => a.Id == applied.AgencyId);
                // A found deleted agency shows its name with "(đã ngừng)" appended, a found agency
                // with a null name shows an empty string, and a missing one shows NgoaiPhamVi.
                parts.Add((applied.AgencyLabel, a != null ? (a.IsDeleted ? $"{a.Name} (đã ngừng)" : a.Name ?? "") : NgoaiPhamVi));
            }
            if (applied.ManagerId != null)
            {
                var m = opts.Managers.FirstOrDefault(m => m.Id == applied.ManagerId);
                parts.Add(("Nhóm", m?.Name ?? NgoaiPhamVi));
            }
            if (applied.CityId != null)
            {
                var c = opts.Cities.FirstOrDefault(c => c.Id == applied.CityId);
                // An unknown city gets its own text instead of NgoaiPhamVi.
                parts.Add(("Tỉnh/thành phố", c?.Name ?? "không có trong danh mục"));
            }
        }
        if (!string.IsNullOrEmpty(applied.Keyword))
        {
            parts.Add(("Tên phường/xã chứa", $"\"{applied.Keyword}\""));
        }
        var line = OrderRevenueExcelBuilder.FilterLine(parts);
        // When a city or keyword filter is present, a fixed sentence is appended about orders on
        // old three-level addresses not being included.
        return applied.CityId != null || !string.IsNullOrEmpty(applied.Keyword)
            ? $"{line} Không gồm đơn dùng địa chỉ hệ 3 cấp cũ (chưa quy đổi)."
            : line;
    }

    private async Task<OrderRevenueExcelFileResult> BuildAsync<T>(OrderRevenueDimensionResult<T> data, int userId, string slug, string sheetName,
        string title, IReadOnlyList<OrderRevenueExcelColumn<T>> columns, AppliedFilters applied) where T : OrderRevenueStatusAmounts
    {
        var result = new OrderRevenueExcelFileResult();
        // A non-OK report result is copied with its message and returned with no Content or
        // FileName.
        if (data.Result != Result.OK)
        {
            result.Result = data.Result;
            result.Message = data.Message;
            return result;
        }
        try
        {
            var vietNam = OrderRevenueDimensionFilter.VietNam;
            var from = data.FromDate.ToOffset(vietNam);
            var to = data.ToDate.ToOffset(vietNam);
            // A missing user yields a null name, so the exporter text shows an empty name.
            var fullName = await _userRepository.QueryAll().Where(u => u.Id == userId).Select(u => u.FullName).FirstOrDefaultAsync();
            result.Content = OrderRevenueExcelBuilder.Build(sheetName, title, $"Kỳ: {from:dd/MM/yyyy} – {to:dd/MM/yyyy}",
                await FilterLineAsync(applied, userId),
                $"Người xuất: {fullName} — lúc {DateTimeOffset.UtcNow.ToOffset(vietNam):dd/MM/yyyy HH:mm}",
                columns, data.Items, data.Summary);
            // For the team export the name looks like doanh-so-theo-nhom_{from}_{to}.xlsx, with
            // both dates as yyyy-MM-dd in the VietNam offset.
            result.FileName = $"doanh-so-theo-{slug}_{from:yyyy-MM-dd}_{to:yyyy-MM-dd}.xlsx";
        }
        catch (Exception ex)
        {
            // Any failure during name lookup, filter line or workbook building is logged with the
            // slug and user id and becomes INTERNAL_SERVER.
            _logger.LogError(ex, "Xuất Excel doanh số theo {Chieu} lỗi | UserId: {UserId}", slug, userId);
            result.Result = Result.INTERNAL_SERVER;
            result.Message = "Không tạo được file Excel, vui lòng thử lại sau.";
        }
        return result;
    }

    /// <summary>
    /// Each column pairs a header with a value selector for that dimension's item type; the deleted
    /// marker matches the one used in the filter line.
    /// </summary>
    private static readonly IReadOnlyList<OrderRevenueExcelColumn<OrderRevenueByAgencyItem>> AgencyColumns =
    [
        new("Mã bưu cục", x => x.AgencyCode),
        new("Bưu cục", x => x.AgencyIsDeleted ? $"{x.AgencyName} (đã ngừng)" : x.AgencyName),
    ];

    private static readonly IReadOnlyList<OrderRevenueExcelColumn<OrderRevenueByTeamItem>> TeamColumns =
    [
        new("Nhóm (quản lý trực tiếp)", x => x.ManagerName),
        new("Số sale có đơn", x => x.MemberCount),
    ];

    private static readonly IReadOnlyList<OrderRevenueExcelColumn<OrderRevenueByWardItem>> WardColumns =
    [
        new("Phường/xã", x => x.WardName),
        new("Tỉnh/thành phố", x => x.CityName),
        new("Bưu cục phụ trách", x => x.CoverageAgencyName),
    ];
}
