/*
 * Builds an Excel workbook in memory from a list of franchise leads and returns it as bytes. The
 * workbook has a single sheet. Its first row holds the Columns headers, which are bolded and
 * frozen, and each lead then fills one row below it in input order. An optional map from lead Id
 * to a last-seen time fills one extra column. Every timestamp is shifted to UTC+7 and written as a
 * plain DateTime with a display format.
 */
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services.Network;
using OfficeOpenXml;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public static class FranchiseLeadExcelBuilder
{
    public const string SheetName = "DangKyNhuongQuyen";
    public const string PortalLastSeenColumn = "Xem cổng gần nhất";
    public const string AppointmentColumn = "Lịch hẹn";

    /// <summary>
    /// The order of these headers must match the order in which Build writes cells, one cell per
    /// entry across 25 columns. For example, PortalLastSeenColumn is entry 17, so its values go in
    /// column 18.
    /// </summary>
    public static readonly string[] Columns =
    {
        "Mã", "Ngày gửi", "Kênh", "Họ tên", "Số điện thoại", "Tỉnh, thành", "Khu vực",
        "Báo tin khi mở", "Doanh nghiệp", "Công việc hiện tại", "Trạng thái", "Ghi chú",
        "Lịch hẹn", "Địa điểm hẹn", "Người phụ trách", "Cập nhật lúc", "Người cập nhật",
        PortalLastSeenColumn,
        "utm_source", "utm_medium", "utm_campaign", "utm_term", "utm_content",
        "Trang gửi", "Đồng ý xử lý dữ liệu lúc"
    };

    public static byte[] Build(
        IReadOnlyList<FranchiseLead> rows,
        IReadOnlyDictionary<int, DateTimeOffset>? portalLastSeen = null)
    {
        // EPPlus needs a license context before a package is used, so this is set on every call,
        // before the package is created.
        ExcelPackage.License.SetNonCommercialOrganization("Sample Freight Org");
        using var package = new ExcelPackage();
        var ws = package.Workbook.Worksheets.Add(SheetName);
        for (var col = 0; col < Columns.Length; col++)
        {
            ws.Cells[1, col + 1].Value = Columns[col];
        }

        ws.Cells[1, 1, 1, Columns.Length].Style.Font.Bold = true;
        // Freezing at row 2, column 1 keeps the header row visible while scrolling.
        ws.View.FreezePanes(2, 1);

        var r = 2;
        foreach (var x in rows)
        {
            var c = 1;
            ws.Cells[r, c++].Value = FranchiseLeadOptions.FormatRegistrationCode(x.Id);
            // The column index is not advanced here, so the format on the next line applies to the
            // same cell. If CreatedTime has no value, the default DateTimeOffset is written
            // instead of an empty cell.
            ws.Cells[r, c].Value = x.CreatedTime.GetValueOrDefault().ToOffset(TimeSpan.FromHours(7)).DateTime;
            ws.Cells[r, c++].Style.Numberformat.Format = "dd/MM/yyyy HH:mm";
            ws.Cells[r, c++].Value = x.Channel.GetDescription();
            ws.Cells[r, c++].Value = x.FullName;
            ws.Cells[r, c++].Value = x.PhoneNumber;
            ws.Cells[r, c++].Value = x.ProvinceName;
            ws.Cells[r, c++].Value = x.Area;
            ws.Cells[r, c++].Value = x.NotifyWhenOpen ? "Có" : string.Empty;
            ws.Cells[r, c++].Value = FranchiseLeadOptions.BusinessStatusLabel(x.BusinessStatus);
            ws.Cells[r, c++].Value = x.Occupation;
            ws.Cells[r, c++].Value = x.Status.GetDescription();
            ws.Cells[r, c++].Value = x.StatusNote;
            ws.Cells[r, c].Value = x.AppointmentAt?.ToOffset(TimeSpan.FromHours(7)).DateTime;
            ws.Cells[r, c++].Style.Numberformat.Format = "dd/MM/yyyy HH:mm";
            ws.Cells[r, c++].Value = x.AppointmentPlace;
            ws.Cells[r, c++].Value = x.PicUserName;
            ws.Cells[r, c].Value = x.UpdatedTime?.ToOffset(TimeSpan.FromHours(7)).DateTime;
            ws.Cells[r, c++].Style.Numberformat.Format = "dd/MM/yyyy HH:mm";
            ws.Cells[r, c++].Value = x.UpdatedByUserName;
            // If no map is given, or the lead Id is not in it, the cell value is null and the cell
            // stays empty, though it still gets the date format.
            ws.Cells[r, c].Value = portalLastSeen is not null &&
                portalLastSeen.TryGetValue(x.Id, out var seenAt)
                ? seenAt.ToOffset(TimeSpan.FromHours(7)).DateTime
                : null;
            ws.Cells[r, c++].Style.Numberformat.Format = "dd/MM/yyyy HH:mm";
            ws.Cells[r, c++].Value = x.UtmSource;
            ws.Cells[r, c++].Value = x.UtmMedium;
            ws.Cells[r, c++].Value = x.UtmCampaign;
            ws.Cells[r, c++].Value = x.UtmTerm;
            ws.Cells[r, c++].Value = x.UtmContent;
            ws.Cells[r, c++].Value = x.SourcePath;
            ws.Cells[r, c].Value = x.ConsentAt?.ToOffset(TimeSpan.FromHours(7)).DateTime;
            // This is the last column, so the index is not advanced. Only this column's format
            // includes seconds.
            ws.Cells[r, c].Style.Numberformat.Format = "dd/MM/yyyy HH:mm:ss";
            r++;
        }

        // If rows is empty, r stays at 2, and Math.Max keeps the range on the header row. With
        // three leads, r ends at 5 and the range covers rows 1 to 4. Widths are clamped between 8
        // and 60.
        ws.Cells[1, 1, Math.Max(1, r - 1), Columns.Length].AutoFitColumns(8, 60);
        return package.GetAsByteArray();
    }
}
