/*
 * Builds an in-memory Excel workbook of one post's read statistics and returns it as bytes. The
 * first sheet has a row per agency plus a total row, and the second has a row per person. Agency
 * rows follow the order of stats.Agencies and person rows follow the order of the given list, so
 * any sorting must happen before the call. Each person's status text comes from
 * InternalNewsStatsCalculator.StatusLabel, and every timestamp is shifted to UTC+7 before it is
 * written.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.InternalNews;
using OfficeOpenXml;

// Excel thống kê tin nội bộ: sheet tổng hợp theo đơn vị + sheet danh sách từng người.
namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews;

public static class InternalNewsStatsExcelBuilder
{
    public const string SummarySheet = "TongHop";
    public const string PeopleSheet = "DanhSach";

    public static readonly string[] SummaryColumns =
        ["Đơn vị", "Người nhắm", "Đã đọc", "Chưa đọc", "Đã xác nhận"];
    public static readonly string[] PeopleColumns =
        ["STT", "Họ tên", "Tài khoản", "Đơn vị", "Nhóm quyền", "Trạng thái", "Đọc lần đầu lúc",
            "Xác nhận lúc"];

    public static byte[] Build(
        InternalNewsStatsItem stats, IReadOnlyList<InternalNewsStatsPersonItem> people)
    {
        ExcelPackage.License.SetNonCommercialOrganization("Example Organization");
        using var package = new ExcelPackage();

        // Sheet 1 — Tổng hợp: tiêu đề dòng 1-2; dòng 4 = SummaryColumns; mỗi đơn vị một dòng + dòng Tổng.
        var summary = package.Workbook.Worksheets.Add(SummarySheet);
        summary.Cells[1, 1].Value = $"Bài #{stats.PostId}: {stats.Title}";
        summary.Cells[1, 1].Style.Font.Bold = true;
        summary.Cells[2, 1].Value =
            $"Đối tượng: {stats.AudienceSummary ?? "—"} · Tính lúc {Local(stats.ComputedAt):dd/MM/yyyy HH:mm}" +
            " · Không tính tài khoản đang khoá" +
            (stats.OutsideReadCount > 0
                ? $" · {stats.OutsideReadCount} người đã đọc nhưng không còn thuộc đối tượng (không tính)"
                : string.Empty);

        for (var i = 0; i < SummaryColumns.Length; i++)
            summary.Cells[4, i + 1].Value = SummaryColumns[i];
        summary.Cells[4, 1, 4, SummaryColumns.Length].Style.Font.Bold = true;
        var row = 5;
        foreach (var a in stats.Agencies)
        {
            summary.Cells[row, 1].Value = a.AgencyName;
            summary.Cells[row, 2].Value = a.TargetCount;
            summary.Cells[row, 3].Value = a.ReadCount;
            summary.Cells[row, 4].Value = a.UnreadCount;
            // The acknowledgement cell is left empty when the post does not require
            // acknowledgement, but the column header is still written.
            summary.Cells[row, 5].Value = stats.RequireAcknowledgement ? a.AcknowledgedCount : null;
            row++;
        }

        summary.Cells[row, 1].Value = "Tổng";
        summary.Cells[row, 2].Value = stats.TargetCount;
        summary.Cells[row, 3].Value = stats.ReadCount;
        // The unread total is derived from the post-level counts, not summed from the agency rows;
        // for example, 40 targets with 25 read gives 15.
        summary.Cells[row, 4].Value = stats.TargetCount - stats.ReadCount;
        summary.Cells[row, 5].Value = stats.RequireAcknowledgement ? stats.AcknowledgedCount : null;
        summary.Cells[row, 1, row, SummaryColumns.Length].Style.Font.Bold = true;
        // Auto-fit spans the header row through the total row, with column widths clamped between
        // 8 and 60.
        summary.Cells[4, 1, row, SummaryColumns.Length].AutoFitColumns(8, 60);

        // Sheet 2 — Danh sách: dòng 1 là header, cố định khi cuộn; mỗi người một dòng.
        var sheet = package.Workbook.Worksheets.Add(PeopleSheet);
        for (var i = 0; i < PeopleColumns.Length; i++)
            sheet.Cells[1, i + 1].Value = PeopleColumns[i];
        sheet.Cells[1, 1, 1, PeopleColumns.Length].Style.Font.Bold = true;
        // Freezing at row 2 keeps the header row visible while the list scrolls.
        sheet.View.FreezePanes(2, 1);
        row = 2;
        foreach (var p in people)
        {
            var col = 1;
            // Data starts at row 2, so the row index minus one is the sequence number, and the
            // first person gets 1.
            sheet.Cells[row, col++].Value = row - 1;
            sheet.Cells[row, col++].Value = p.FullName;
            sheet.Cells[row, col++].Value = p.UserName;
            sheet.Cells[row, col++].Value = p.AgencyName;
            sheet.Cells[row, col++].Value = p.PermissionName;
            sheet.Cells[row, col++].Value = InternalNewsStatsCalculator.StatusLabel(p, stats.RequireAcknowledgement);
            sheet.Cells[row, col].Value = p.FirstReadAt.HasValue ? Local(p.FirstReadAt.Value) : null;
            // The date format is applied even when the cell is null, and the post-increment moves
            // to the last column.
            sheet.Cells[row, col++].Style.Numberformat.Format = "dd/MM/yyyy HH:mm";
            sheet.Cells[row, col].Value = p.AcknowledgedAt.HasValue ? Local(p.AcknowledgedAt.Value) : null;
            sheet.Cells[row, col].Style.Numberformat.Format = "dd/MM/yyyy HH:mm";
            row++;
        }

        // The range runs from the header to the last written row; with no people it covers only
        // the header row.
        sheet.Cells[1, 1, Math.Max(1, row - 1), PeopleColumns.Length]
            .AutoFitColumns(6, 50);

        return package.GetAsByteArray();
    }

    /// <summary>
    /// Shifts the value to a fixed +7 hour offset and drops the offset, so Excel receives a plain
    /// DateTime; for example, 01:30 UTC becomes 08:30.
    /// </summary>
    private static DateTime Local(DateTimeOffset value) => value.ToOffset(TimeSpan.FromHours(7)).DateTime;
}
