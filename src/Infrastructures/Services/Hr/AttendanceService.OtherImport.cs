/*
 * Imports attendance shifts from an uploaded spreadsheet, recognising one of two header layouts
 * (patterns A and B) from the first row of the first worksheet. Each data row is read into an
 * AttendanceExcelRow and passed to ParseAttendanceExcelRow. Accepted rows are grouped by employee
 * and check-in day, and each group becomes at most one Attendance record. Before inserting, the
 * code checks that the end is not before the start, that no exact duplicate exists and that no
 * shift overlaps, through FindOverlappingShiftAsync. After a successful insert it can build outlet
 * and plan metrics and pass them to RecordKpiAttendanceAsync. One AttendanceImportResult gathers
 * counters and per-row reports from every step and is always returned.
 */
using System.Globalization;
using System.IO.Compression;
using Dapper;
using Hangfire;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Media;
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services.Media;
using Microsoft.EntityFrameworkCore;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System.Data;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr;

public partial class AttendanceService : IAttendanceService
{
    // ============================================================
    //  IMPORT EXCEL
    // ============================================================

    // Hỗ trợ 2 định dạng file SICAM
    // ============================================================
    public async Task<AttendanceImportResult> ImportFromExcelAsync(Stream fileStream, string fileName, int updatedBy, string updatedByUserName)
    {
        // ✅ Thiết lập context cấp phép miễn phí cho thư viện
        ExcelPackage.License.SetNonCommercialPersonal("Example Company"); 

        // The result object is shared by both layouts and by the outer catch. Counters and row
        // lists build up on it, and the same instance is returned even when the import stops
        // early.
        var result = new AttendanceImportResult();

        // The outer try covers opening the workbook, detecting the header and both loops. An
        // exception that escapes the per-group catches, for example when the stream is not a valid
        // workbook, ends in Result.Exception instead of a partial summary.
        try
        {
            // The upload is copied into memory first because EPPlus needs a seekable stream; the
            // position is rewound so the package reads from the start.
            await using var ms = new MemoryStream();
            // CopyToAsync reads from the stream's current position, so if the caller has already
            // moved fileStream forward, only the rest of it is imported.
            await fileStream.CopyToAsync(ms);
            ms.Position = 0;

            // The package and the memory stream are disposed when the try block exits, so every
            // cell read must happen inside it.
            using var package = new ExcelPackage(ms);
            // FirstOrDefault takes the first sheet by position, whatever its name. Other sheets in
            // the workbook are never looked at.
            var worksheet = package.Workbook.Worksheets.FirstOrDefault();

            // Dimension is null when the first sheet has no used cells, so this also catches a
            // sheet that exists but is blank. Only the first worksheet is ever read.
            if (worksheet == null || worksheet.Dimension == null)
            {
                // Returning here leaves every counter at zero and sets Result to Error, not
                // Exception. A caller can therefore tell an empty upload apart from a processing
                // crash.
                result.Result = Result.Error;
                result.Message = "File Excel trống hoặc không có worksheet";
                return result;
            }

            // Phân loại định dạng file
            var headerMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Header names are matched case-insensitively and only the first column with a given
            // name is kept, so a repeated header never shadows the earlier one.
            for (int c = 1; c <= worksheet.Dimension.End.Column; c++)
            {
                // Text is the cell's displayed string. After Trim, a header typed with surrounding
                // spaces still matches, and blank header cells are never added to the map.
                var h = (worksheet.Cells[1, c].Text ?? "").Trim();
                if (!string.IsNullOrEmpty(h) && !headerMap.ContainsKey(h))
                    headerMap[h] = c;
            }

            // The layout is chosen from the header row alone: "ID N/S" plus either "Date" or "Scan
            // Date" selects pattern B; anything else, including a sheet with none of the expected
            // headers, falls through to pattern A.
            bool isPatternB = headerMap.ContainsKey("ID N/S") && (headerMap.ContainsKey("Date") || headerMap.ContainsKey("Scan Date"));

            // Both branches go through the same steps: grouping, skip test, duplicate test,
            // overlap test, insert and KPI recording. They differ in which headers they read, in
            // how dates reach the parser, and in how skipped and failed groups are reported.
            if (isPatternB)
            {
                // DẠNG PATTERN B
                #region PATTERN B IMPORT
                int colUserId = headerMap.GetValueOrDefault("ID N/S", 0);
                // A header that is not found yields 0. The header scan starts at column 1, so 0
                // never names a real column, and every field read below tests col > 0 and uses
                // null when the column is absent.
                int colDate = headerMap.GetValueOrDefault("Date", 0);
                int colScanDate = headerMap.GetValueOrDefault("Scan Date", 0);
                int colStartW = headerMap.GetValueOrDefault("Start W.", 0);
                int colEndW = headerMap.GetValueOrDefault("End W.", 0);
                // Scan Work and Sim Work are passed to the parser as text. The ScanWorkCode and
                // SimWorkCode used later for outlet lookups come from the parsed row, not from
                // these cells directly.
                int colScanW = headerMap.GetValueOrDefault("Scan Work", 0);
                int colSimW = headerMap.GetValueOrDefault("Sim Work", 0);
                int colWHours = headerMap.GetValueOrDefault("Work Hours", 0);
                int colWTypeDesc = headerMap.GetValueOrDefault("Work Type Desc", 0);
                // Plan Code is read here as raw text. The PlanCodes collection used for KPI plan
                // lookups is read from the parsed row.
                int colPlanCode = headerMap.GetValueOrDefault("Plan Code", 0);
                int colWLocDesc = headerMap.GetValueOrDefault("Work Location Desc", 0);
                int colOt1 = headerMap.GetValueOrDefault("Ot1 Hours", 0);
                int colOt2 = headerMap.GetValueOrDefault("Ot2 Hours", 0);
                // Pattern B reads no OT 2N, OT 3N or OT 4 to OT 6 columns and never sets
                // CheckType, so those fields keep their defaults on pattern B rows.
                int colOt3 = headerMap.GetValueOrDefault("Ot3 Hours", 0);

                // parsedRows holds only rows the parser accepts. All grouping below works on these
                // rows, not on the raw sheet rows.
                var parsedRows = new List<AttendanceExcelRow>();
                // The loop bound comes from the sheet's used range, so blank rows between data
                // rows are still visited and are dropped at the empty-id check.
                int totalRows = worksheet.Dimension.End.Row;

                // Row 1 is the header, so data starts at row 2. Rows with an empty user id are
                // dropped silently and are not counted anywhere in the result.
                for (int row = 2; row <= totalRows; row++)
                {
                    // Detection requires the ID N/S header, so colUserId is always positive in
                    // this branch. Trimming makes an id with stray spaces group together with the
                    // same id written without them.
                    var userIdTxt = colUserId > 0 ? worksheet.Cells[row, colUserId].Text?.Trim() : null;
                    if (string.IsNullOrEmpty(userIdTxt)) continue;

                    // DateTime.MinValue marks an absent or unreadable date and is turned into an
                    // empty string below rather than formatted.
                    var dateDt = colDate > 0 ? SafeGetDateTime(worksheet, row, colDate) : DateTime.MinValue;
                    // Dates in pattern B are read as DateTime values and turned back into text.
                    // For example, day 7 of month 3 becomes "07/03/" followed by the four-digit
                    // year, and that text is what the parser receives.
                    var scanDateDt = colScanDate > 0 ? SafeGetDateTime(worksheet, row, colScanDate) : DateTime.MinValue;

                    // Pattern B has no name column, so FullName is always empty. Duplicate,
                    // overlap and failure reports for this layout therefore show an empty name.
                    var row_ = new AttendanceExcelRow
                    {
                        RowIndex = row,
                        UserId = userIdTxt,
                        FullName = "",
                        Date = dateDt == DateTime.MinValue ? "" : dateDt.ToString("dd/MM/yyyy"),
                        StartW = colStartW > 0 ? worksheet.Cells[row, colStartW].Text?.Trim() : null,
                        EndW = colEndW > 0 ? worksheet.Cells[row, colEndW].Text?.Trim() : null,
                        ScanDate = scanDateDt == DateTime.MinValue ? "" : scanDateDt.ToString("dd/MM/yyyy"),
                        ScanW = colScanW > 0 ? worksheet.Cells[row, colScanW].Text?.Trim() : null,
                        SimW = colSimW > 0 ? worksheet.Cells[row, colSimW].Text?.Trim() : null,
                        WorkHours = colWHours > 0 ? worksheet.Cells[row, colWHours].Text?.Trim() : null,
                        WorkTypeDesc = colWTypeDesc > 0 ? worksheet.Cells[row, colWTypeDesc].Text?.Trim() : null,
                        PlanCode = colPlanCode > 0 ? worksheet.Cells[row, colPlanCode].Text?.Trim() : null,
                        WorkLocationDesc = colWLocDesc > 0 ? worksheet.Cells[row, colWLocDesc].Text?.Trim() : null,
                        Ot1Hours = colOt1 > 0 ? worksheet.Cells[row, colOt1].Text?.Trim() : null,
                        Ot2Hours = colOt2 > 0 ? worksheet.Cells[row, colOt2].Text?.Trim() : null,
                        Ot3Hours = colOt3 > 0 ? worksheet.Cells[row, colOt3].Text?.Trim() : null,
                    };

                    // Rows the parser rejects (null) are dropped without being counted as skipped
                    // or failed.
                    var parsed = ParseAttendanceExcelRow(row_);
                    if (parsed != null)
                        parsedRows.Add(parsed);
                }

                // Rows are grouped by employee and calendar day of check-in; the earliest check-in
                // row supplies the start and the latest check-in row supplies the end. A day with
                // a single row uses that row for both. Because First() on a non-empty group never
                // returns null, the null checks below cannot fire; only the end-before-start rule
                // can skip a group.
                foreach (var group in parsedRows
                    .GroupBy(r => new { r.UserId, Date = r.CheckInTime.Date })
                    .Select(g => new
                    {
                        g.Key.UserId,
                        Date = g.Key.Date,
                        CheckIn = g.OrderBy(r => r.CheckInTime).First(),
                        CheckOut = g.OrderByDescending(r => r.CheckInTime).First()
                    }))
                {
                    // Each group has its own try block. One bad group is recorded in FailedRows
                    // and the loop moves on to the next group.
                    try
                    {
                        var checkIn = group.CheckIn;
                        var checkOut = group.CheckOut;
                        string userId = group.UserId;

                        string skipReason = null;
                        // Example: two rows for one employee with check-ins at 08:00 and 17:30 on
                        // the same day give CheckIn from the 08:00 row and CheckOut from the 17:30
                        // row. The stored shift runs from the first row's CheckInTime to the
                        // second row's CheckOutTime.
                        if (checkIn == null)
                            skipReason = "Không có Scan Work";
                        else if (checkOut == null)
                            skipReason = "Không có Sim Work";
                        else if (checkOut.CheckOutTime < checkIn.CheckInTime)
                            skipReason = "Sim Work trước Scan Work";

                        // In pattern B a skipped group is only counted, with no row added to
                        // SkippedRows.
                        if (skipReason != null)
                        {
                            result.TotalSkipped++;
                            continue;
                        }

                        // The query loads every stored record of this user whose check-in falls on
                        // the group's calendar day. It does not filter on IsActive, so inactive
                        // records also take part in the duplicate test.
                        var groupDate = group.Date;
                        // int.Parse throws on a non-numeric id; the exception lands in the
                        // per-group catch and the group is reported as failed while later groups
                        // still import.
                        var existing = await _attendanceRepository.Query()
                            .Where(a => a.UserId == int.Parse(userId) && a.CheckInTime.Date == groupDate)
                            .ToListAsync();

                        // An existing record of that day with the same check-in instant counts as
                        // a duplicate. A record with a different start on the same day is left for
                        // the overlap check instead.
                        bool exactDuplicate = existing.Any(a => a.CheckInTime == checkIn.CheckInTime);
                        // A duplicate ends the group before any insert or KPI work. Importing the
                        // same sheet a second time therefore adds no rows and reports each group
                        // as duplicated.
                        if (exactDuplicate)
                        {
                            result.TotalDuplicated++;
                            result.DuplicatedRows.Add(new AttendanceDuplicatedRow
                            {
                                RowIndex = group.CheckIn.RowIndex,
                                UserId = userId,
                                FullName = group.CheckIn.FullName,
                                Date = group.CheckIn.ShiftDate,
                                StartW = group.CheckIn.StartTime?.ToString(),
                                EndW = null,
                                Reason = "Trùng giờ chính xác với record đã tồn tại"
                            });
                            continue;
                        }

                        // No excludeId is passed here because the shift being imported is not yet
                        // stored.
                        var overlap = await FindOverlappingShiftAsync(
                            userId: int.Parse(userId),
                            start: checkIn.CheckInTime,
                            end: checkOut.CheckOutTime);
                        // A null result means nothing overlaps. Any other result is described
                        // through BuildOverlapMessage, and the group is not inserted.
                        if (overlap != null)
                        {
                            result.TotalOverlapping++;
                            result.OverlappedRows.Add(new AttendanceOverlappedRow
                            {
                                RowIndex = group.CheckIn.RowIndex,
                                UserId = userId,
                                FullName = group.CheckIn.FullName,
                                Date = group.CheckIn.ShiftDate,
                                StartW = group.CheckIn.StartTime?.ToString(),
                                EndW = null,
                                OverlappedWith = BuildOverlapMessage(overlap)
                            });
                            continue;
                        }

                        // One timestamp is used for both CreatedTime and UpdatedTime, so a new
                        // record starts with equal values.
                        var timeNow = DateTimeHelper.CurrentTime();
                        // Spreadsheet rows have no location, so latitude and longitude are stored
                        // as 0, and a missing start odometer becomes 0. Every imported shift is
                        // Normal and active.
                        var attendance = new Attendance
                        {
                            UserId = int.Parse(userId),
                            CheckInTime = checkIn.CheckInTime,
                            CheckInOdo = checkIn.StartOdo ?? 0,
                            CheckInLat = 0, CheckInLng = 0,
                            CheckOutTime = checkOut.CheckOutTime,
                            CheckOutOdo = checkOut.EndOdo,
                            AttendanceType = AttendanceType.Normal,
                            IsActive = true,
                            CreatedTime = timeNow,
                            UpdatedTime = timeNow,
                            UpdatedBy = updatedBy,
                            UpdatedByUserName = updatedByUserName
                        };

                        // The attendance row is committed before KPI work starts, so a later KPI
                        // exception marks the group as failed although the shift is already saved
                        // and counted in TotalSuccess.
                        await _attendanceRepository.InsertAsync(attendance);
                        result.TotalSuccess++;

                        // KPI metrics are attempted only when the parsed check-in row has a
                        // ShiftDate. Without one, the shift is still saved and counted, but no
                        // metrics are recorded.
                        if (checkIn.ShiftDate.HasValue)
                        {
                            // Each side contributes at most one outlet code with a count of 1. If
                            // scan and sim codes are equal the list holds two identical entries,
                            // giving two metrics for the same outlet.
                            var sp = new List<(string outletCode, int count)>();
                            if (!string.IsNullOrEmpty(checkIn.ScanWorkCode))
                                sp.Add((checkIn.ScanWorkCode, 1));
                            if (!string.IsNullOrEmpty(checkOut.SimWorkCode))
                                sp.Add((checkOut.SimWorkCode, 1));

                            // sp is empty when neither code is present, and then both the outlet
                            // lookup and the plan lookup are skipped.
                            if (sp.Count > 0)
                            {
                                // Distinct avoids asking for the same SicamId twice.
                                // ToDictionaryAsync throws if two outlets share one SicamId, and
                                // that exception fails the group after the shift is already
                                // inserted.
                                var distinctCodes = sp.Select(x => x.outletCode).Distinct().ToList();
                                // Codes are matched against the outlet's SicamId; codes with no
                                // matching outlet are skipped in the loop below.
                                var outletIdMap = await _outletRepository.Query()
                                    .Where(o => distinctCodes.Contains(o.SicamId))
                                    .ToDictionaryAsync(o => o.SicamId, o => (int?)o.Id);

                                // Plan codes from both rows are merged and deduplicated so that a
                                // single query resolves them all.
                                var distinctPlanCodes = checkIn.PlanCodes
                                    .Concat(checkOut.PlanCodes)
                                    .Distinct()
                                    .ToList();
                                // The database round-trip is skipped when neither row has plan
                                // codes, leaving an empty map.
                                var planIdMap = distinctPlanCodes.Count > 0
                                    ? await _planRepository.Query()
                                        .Where(p => distinctPlanCodes.Contains(p.Code))
                                        .Select(p => new { p.Id, p.Code, p.PlanType })
                                        .ToDictionaryAsync(p => p.Code, p => (dynamic)p)
                                    : new Dictionary<string, dynamic>();

                                var metrics = new List<AttendanceMetricDto>();
                                foreach (var (outletCode, count) in sp)
                                {
                                    // The map's values are int? only so that TryGetValue can bind
                                    // a nullable. Every entry holds an outlet Id, so .Value below
                                    // is always set.
                                    if (!outletIdMap.TryGetValue(outletCode, out int? outletId)) continue;

                                    // The defaults, 0 and PlanType.PG, survive only when no plan
                                    // resolves, and such outlets are dropped by the planId check.
                                    // PG is therefore never sent as a fallback.
                                    int planId = 0;
                                    PlanType planType = PlanType.PG;

                                    // The same plan, the first code from check-in then check-out
                                    // that exists in the database, is applied to every outlet of
                                    // the shift.
                                    var planCode = checkIn.PlanCodes
                                        .Concat(checkOut.PlanCodes)
                                        .FirstOrDefault(code => planIdMap.ContainsKey(code));

                                    // planInfo2 is dynamic, so Id and PlanType are read at run
                                    // time, and PlanType is cast back to the enum.
                                    if (!string.IsNullOrWhiteSpace(planCode) && planIdMap.TryGetValue(planCode, out var planInfo2))
                                    {
                                        planId = planInfo2.Id;
                                        planType = (PlanType)planInfo2.PlanType;
                                    }

                                    // Outlets without a resolvable plan get no metric; if none
                                    // resolve, RecordKpiAttendanceAsync is not called at all.
                                    if (planId <= 0)
                                        continue;

                                    // MetricUnit is looked up only in the check-in row's
                                    // MetricUnits, keyed by outlet code. Example: scan code X with
                                    // MetricUnits {X: 3} gives 3, while a sim code Y with no entry
                                    // there gives null.
                                    metrics.Add(new AttendanceMetricDto
                                    {
                                        OutletId = outletId.Value,
                                        TimeCount = count,
                                        PlanId = planId,
                                        PlanType = planType,
                                        MetricUnit = checkIn.MetricUnits?.TryGetValue(outletCode, out var fromScan) == true ? (int)fromScan : null
                                    });
                                }

                                // The KPI call uses the check-in time as the attendance date and
                                // the importing user as initiator. It runs in the same try block
                                // as the insert.
                                if (metrics.Any())
                                    await RecordKpiAttendanceAsync(user_Id: int.Parse(userId), attendanceDate: checkIn.CheckInTime, metrics: metrics, initiatorId: updatedBy);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The failure report points at the group's check-in row, so RowIndex is
                        // the earliest row of that employee-day, not necessarily the row that
                        // caused the error.
                        result.TotalFailed++;
                        result.FailedRows.Add(new AttendanceImportFailedRow
                        {
                            RowIndex = group.CheckIn.RowIndex,
                            UserId = group.UserId,
                            FullName = group.CheckIn.FullName,
                            Date = group.CheckIn.ShiftDate,
                            StartW = group.CheckIn.StartTime?.ToString(),
                            EndW = null,
                            Error = ex.Message
                        });
                    }
                }
                #endregion
            }
            else
            {
                // DẠNG PATTERN A
                #region PATTERN A IMPORT
                var parsedRows = new List<AttendanceExcelRow>();

                // Pattern A headers are in Vietnamese; the column meaning follows the same
                // fallback-to-0 rule as pattern B.
                int colCheckLoai = headerMap.GetValueOrDefault("Check loại", 0);
                // IDNS is the user id column for this layout. If it is absent, userIdTxt stays
                // null and every data row is skipped.
                int colUserId   = headerMap.GetValueOrDefault("IDNS", 0);
                int colFullName = headerMap.GetValueOrDefault("Họ và tên", 0);
                int colDate     = headerMap.GetValueOrDefault("Ngày", 0);
                int colStartW    = headerMap.GetValueOrDefault("Giờ bắt đầu", 0);
                int colEndW      = headerMap.GetValueOrDefault("Giờ kết thúc", 0);
                int colScanDate = headerMap.GetValueOrDefault("Ngày scan", 0);
                int colScanW    = headerMap.GetValueOrDefault("Giờ scan", 0);
                int colSimW     = headerMap.GetValueOrDefault("Giờ sim", 0);
                int colOt1  = headerMap.GetValueOrDefault("OT 1", 0);
                int colOt2  = headerMap.GetValueOrDefault("OT 2", 0);
                int colOt3  = headerMap.GetValueOrDefault("OT 3", 0);
                int colOt2N = headerMap.GetValueOrDefault("OT 2N", 0);
                int colOt3N = headerMap.GetValueOrDefault("OT 3N", 0);
                int colWLocDesc = headerMap.GetValueOrDefault("Kênh", 0);
                int colOt4  = headerMap.GetValueOrDefault("OT 4", 0);
                int colOt5  = headerMap.GetValueOrDefault("OT 5", 0);
                int colOt6  = headerMap.GetValueOrDefault("OT 6", 0);

                // Unlike pattern B, dates here reach the parser as the cells' displayed text with
                // no conversion, so their format is whatever the sheet shows.
                int totalRows = worksheet.Dimension.End.Row;

                // Data again starts at row 2, and rows with an empty id are dropped before any
                // parsing.
                for (int row = 2; row <= totalRows; row++)
                {
                    // If the Check loại column is missing, checkLoai is empty and no row can match
                    // the check-in label.
                    var checkLoai = colCheckLoai > 0 ? worksheet.Cells[row, colCheckLoai].Text?.Trim() : "";
                    var userIdTxt = colUserId > 0    ? worksheet.Cells[row, colUserId].Text?.Trim()   : null;
                    if (string.IsNullOrEmpty(userIdTxt)) continue;

                    // Only the exact, case-sensitive string "Giờ vào" selects CheckIn. Any other
                    // spelling or an empty cell makes the row CheckOut. Grouping below still
                    // orders rows by CheckInTime, not by CheckType. A missing name column gives
                    // "--" instead of an empty name.
                    var excelRow = new AttendanceExcelRow
                    {
                        RowIndex = row,
                        CheckType = checkLoai == "Giờ vào" ? AttendanceCheckType.CheckIn : AttendanceCheckType.CheckOut,
                        UserId = userIdTxt,
                        FullName = colFullName > 0 ? worksheet.Cells[row, colFullName].Text?.Trim(): "--",
                        Date = colDate > 0 ? worksheet.Cells[row, colDate].Text?.Trim() : null,
                        StartW = colStartW > 0 ? worksheet.Cells[row, colStartW].Text?.Trim() : null,
                        EndW = colEndW > 0 ? worksheet.Cells[row, colEndW].Text?.Trim() : null,
                        ScanDate = colScanDate > 0 ? worksheet.Cells[row, colScanDate].Text?.Trim() : null,
                        ScanW = colScanW > 0 ? worksheet.Cells[row, colScanW].Text?.Trim()    : null,
                        SimW  = colSimW  > 0 ? worksheet.Cells[row, colSimW].Text?.Trim()     : null,
                        Ot1Hours = colOt1  > 0 ? worksheet.Cells[row, colOt1].Text?.Trim()  : null,
                        Ot2Hours = colOt2  > 0 ? worksheet.Cells[row, colOt2].Text?.Trim()  : null,
                        Ot3Hours = colOt3  > 0 ? worksheet.Cells[row, colOt3].Text?.Trim()  : null,
                        Ot2NHours = colOt2N > 0 ? worksheet.Cells[row, colOt2N].Text?.Trim() : null,
                        Ot3NHours = colOt3N > 0 ? worksheet.Cells[row, colOt3N].Text?.Trim() : null,
                        WorkLocationDesc = colWLocDesc > 0 ? worksheet.Cells[row, colWLocDesc].Text?.Trim() : null,
                        Ot4Hours = colOt4 > 0 ? worksheet.Cells[row, colOt4].Text?.Trim() : null,
                        Ot5Hours = colOt5 > 0 ? worksheet.Cells[row, colOt5].Text?.Trim() : null,
                        Ot6Hours = colOt6 > 0 ? worksheet.Cells[row, colOt6].Text?.Trim() : null,
                    };

                    // Both layouts feed the same parser, so accepted rows from either one expose
                    // CheckInTime, CheckOutTime, ShiftDate, codes and plan codes in the same
                    // shape.
                    var parsed = ParseAttendanceExcelRow(excelRow);
                    if (parsed != null)
                        parsedRows.Add(parsed);
                }

                // Grouping and the choice of the earliest and latest rows are the same as in
                // pattern B.
                foreach (var group in parsedRows
                    .GroupBy(r => new { r.UserId, Date = r.CheckInTime.Date })
                    .Select(g => new
                    {
                        g.Key.UserId,
                        Date = g.Key.Date,
                        CheckIn  = g.OrderBy(r => r.CheckInTime).First(),
                        CheckOut = g.OrderByDescending(r => r.CheckInTime).First()
                    }))
                {
                    // As in pattern B, each employee-day is isolated, so an exception stops only
                    // that group.
                    try
                    {
                        var checkIn  = group.CheckIn;
                        var checkOut = group.CheckOut;
                        string userId = group.UserId;

                        string skipReason = null;
                        // These reasons differ from pattern B's only by the bracketed suffix. As
                        // there, only the end-before-start test can actually set one.
                        if (checkIn == null)  skipReason = "Không có Scan Work (giờ vào)";
                        else if (checkOut == null) skipReason = "Không có Sim Work (giờ ra)";
                        else if (checkOut.CheckOutTime < checkIn.CheckInTime) skipReason = "Sim Work trước Scan Work";

                        if (skipReason != null)
                        {
                            result.TotalSkipped++;
                            // Unlike pattern B, pattern A records the skipped group with its
                            // check-out row attached for display.
                            result.SkippedRows.Add(new AttendanceSkippedRow
                            {
                                RowIndex     = checkIn?.RowIndex ?? checkOut?.RowIndex ?? 0,
                                UserId       = userId,
                                FullName     = checkIn?.FullName ?? checkOut?.FullName,
                                Date         = checkIn?.ShiftDate ?? checkOut?.ShiftDate,
                                Reason       = skipReason,
                                RedundantRow = checkOut
                            });
                            continue;
                        }

                        var groupDate = group.Date;
                        var existing = await _attendanceRepository.Query()
                            .Where(a => a.UserId == int.Parse(userId) && a.CheckInTime.Date == groupDate)
                            .ToListAsync();

                        // A stored record of the same day with the identical check-in instant
                        // blocks the insert, just as in pattern B.
                        bool exactDuplicate = existing.Any(a => a.CheckInTime == checkIn.CheckInTime);
                        if (exactDuplicate)
                        {
                            result.TotalDuplicated++;
                            result.DuplicatedRows.Add(new AttendanceDuplicatedRow
                            {
                                RowIndex = checkIn.RowIndex,
                                UserId   = userId,
                                FullName = checkIn.FullName,
                                Date     = checkIn.ShiftDate,
                                StartW   = checkIn.Ot4NHours,
                                EndW     = checkIn.Ot5NHours,
                                Reason    = "Trùng giờ chính xác với record đã tồn tại"
                            });
                            continue;
                        }

                        // The overlap test uses the whole span from the first row's check-in to
                        // the last row's check-out, with no excludeId, because this shift is not
                        // stored yet.
                        var overlap = await FindOverlappingShiftAsync(
                            userId: int.Parse(userId),
                            start: checkIn.CheckInTime,
                            end: checkOut.CheckOutTime);
                        if (overlap != null)
                        {
                            result.TotalOverlapping++;
                            result.OverlappedRows.Add(new AttendanceOverlappedRow
                            {
                                RowIndex       = checkIn.RowIndex,
                                UserId         = userId,
                                FullName       = checkIn.FullName,
                                Date           = checkIn.ShiftDate,
                                StartW         = checkIn.Ot4NHours,
                                EndW           = checkIn.Ot5NHours,
                                OverlappedWith = BuildOverlapMessage(overlap)
                            });
                            continue;
                        }

                        var timeNow    = DateTimeHelper.CurrentTime();
                        var attendance = new Attendance
                        {
                            UserId            = int.Parse(userId),
                            CheckInTime       = checkIn.CheckInTime,
                            CheckInOdo        = checkIn.StartOdo ?? 0,
                            CheckInLat        = 0, CheckInLng = 0,
                            CheckOutTime      = checkOut.CheckOutTime,
                            CheckOutOdo       = checkOut.EndOdo,
                            AttendanceType    = AttendanceType.Normal,
                            IsActive          = true,
                            CreatedTime       = timeNow,
                            UpdatedTime       = timeNow,
                            UpdatedBy         = updatedBy,
                            UpdatedByUserName = updatedByUserName
                        };

                        await _attendanceRepository.InsertAsync(attendance);
                        result.TotalSuccess++;

                        // From here the metric steps match pattern B exactly; only the local names
                        // differ (sp1, outletIdMap1, planIdMap2).
                        if (checkIn.ShiftDate.HasValue)
                        {
                            // The tuple element is named outletId, but it holds an outlet code
                            // that outletIdMap1 later resolves to a database Id.
                            var sp1 = new List<(string outletId, int count)>();
                            if (!string.IsNullOrEmpty(checkIn.ScanWorkCode))
                                sp1.Add((checkIn.ScanWorkCode, 1));
                            if (!string.IsNullOrEmpty(checkOut.SimWorkCode))
                                sp1.Add((checkOut.SimWorkCode, 1));

                            if (sp1.Count > 0)
                            {
                                var distinctCodes1 = sp1.Select(x => x.outletId).Distinct().ToList();
                                // Codes are matched against SicamId as in pattern B. An unmatched
                                // code adds no metric.
                                var outletIdMap1 = await _outletRepository.Query()
                                    .Where(o => distinctCodes1.Contains(o.SicamId))
                                    .ToDictionaryAsync(o => o.SicamId, o => (int?)o.Id);

                                var distinctPlanCodes2 = checkIn.PlanCodes
                                    .Concat(checkOut.PlanCodes)
                                    .Distinct()
                                    .ToList();
                                var planIdMap2 = distinctPlanCodes2.Count > 0
                                    ? await _planRepository.Query()
                                        .Where(p => distinctPlanCodes2.Contains(p.Code))
                                        .Select(p => new { p.Id, p.Code, p.PlanType })
                                        .ToDictionaryAsync(p => p.Code, p => (dynamic)p)
                                    : new Dictionary<string, dynamic>();

                                var metrics = new List<AttendanceMetricDto>();
                                foreach (var (outletId, count) in sp1)
                                {
                                    // outletId_ is the resolved database Id. The code string
                                    // outletId is still the key used for the MetricUnits lookup
                                    // below.
                                    if (!outletIdMap1.TryGetValue(outletId, out int? outletId_)) continue;

                                    int planId = 0;
                                    PlanType planType = PlanType.PG;

                                    var planCode = checkIn.PlanCodes
                                        .Concat(checkOut.PlanCodes)
                                        .FirstOrDefault(code => planIdMap2.ContainsKey(code));

                                    // The plan is the first code, check-in codes first, that
                                    // exists in planIdMap2, and it is applied to every outlet of
                                    // the shift.
                                    if (!string.IsNullOrWhiteSpace(planCode) && planIdMap2.TryGetValue(planCode, out var planInfo))
                                    {
                                        planId = planInfo.Id;
                                        planType = (PlanType)planInfo.PlanType;
                                    }

                                    if (planId <= 0)
                                        continue;

                                    metrics.Add(new AttendanceMetricDto
                                    {
                                        OutletId   = outletId_.Value,
                                        TimeCount  = count,
                                        PlanId     = planId,
                                        PlanType   = planType,
                                        MetricUnit = checkIn.MetricUnits?.TryGetValue(outletId, out var m1) == true ? (int)m1 : null
                                    });
                                }

                                // RecordKpiAttendanceAsync is called only when at least one outlet
                                // resolved both an Id and a plan.
                                if (metrics.Any())
                                    await RecordKpiAttendanceAsync(user_Id: int.Parse(userId), attendanceDate: checkIn.CheckInTime, metrics: metrics, initiatorId: updatedBy);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Unlike pattern B, the failure report uses null-conditional access on
                        // both rows. It falls back to the check-out row's values, and to RowIndex
                        // 0, when the check-in row is missing.
                        result.TotalFailed++;
                        result.FailedRows.Add(new AttendanceImportFailedRow
                        {
                            RowIndex = group.CheckIn?.RowIndex ?? group.CheckOut?.RowIndex ?? 0,
                            UserId   = group.UserId,
                            FullName = group.CheckIn?.FullName ?? group.CheckOut?.FullName,
                            Date     = group.CheckIn?.ShiftDate ?? group.CheckOut?.ShiftDate,
                            StartW   = group.CheckIn?.Ot4NHours,
                            EndW     = group.CheckOut?.Ot5NHours,
                            Error    = ex.Message
                        });
                    }
                }
                #endregion
            }

            // Skipped, overlapping and duplicated groups are all reported together as "skipped";
            // only exceptions make the import result an error.
            var totalSkippedAll = result.TotalSkipped + result.TotalOverlapping + result.TotalDuplicated;
            // Example: 10 inserted, 2 duplicated, 1 overlapping and 0 failed gives Result.Ok and
            // the message "10 ghi nhận, 3 bỏ qua". A single failed group turns the whole result
            // into Error, while the shifts already inserted stay saved.
            result.Result  = result.TotalFailed == 0 ? Result.Ok : Result.Error;
            result.Message = result.TotalFailed == 0
                ? $"Import hoàn tất: {result.TotalSuccess} ghi nhận, {totalSkippedAll} bỏ qua"
                : $"Import hoàn tất có lỗi: {result.TotalSuccess} ghi nhận, {result.TotalFailed} lỗi, {totalSkippedAll} bỏ qua";
        }
        catch (Exception ex)
        {
            // Counters and row lists filled in before the exception stay in the returned result.
            // Only Result and Message are overwritten.
            result.Result  = Result.Exception;
            result.Message = $"Lỗi khi xử lý file Excel: {ex.Message}";
        }

        // Every path returns this same instance, and the method never rethrows.
        return result;
    }

}
