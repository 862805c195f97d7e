/*
 * Imports attendance records from the first worksheet of an Excel stream, one record per user per
 * work day. Users are matched by attendance code, and existing records are loaded up front so that
 * duplicate user/day pairs can be rejected without querying per row. Each data row is either
 * inserted, counted as a duplicate or overlap error, or skipped, and the counts and per-row
 * messages are collected in the returned result. Any exception ends the import with an EXCEPTION
 * result instead of being thrown.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Results.Hr;
using Lada.Framework.Data;
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr
{
    public partial class AttendanceService : IAttendanceService
    {
        public async Task<AttendanceImportResult> ImportFromExcelAsync(Stream fileStream, string fileName, int updatedBy, string updatedByUserName)
        {
            var result = new AttendanceImportResult();
            var now = Lada.Framework.Infrastructures.Helpers.DateTimeHelper.CurrentTime();
            // All imported times take this offset from the current moment, whatever work date the
            // row has.
            var fenlelixOffset = now.Offset;

            try
            {
                // The license is set before the package is constructed, because the package is
                // opened from the stream on the next line.
                OfficeOpenXml.ExcelPackage.License.SetNonCommercialOrganization("Contoso Transport");

                using (var package = new OfficeOpenXml.ExcelPackage(fileStream))
                {
                    var worksheet = package.Workbook.Worksheets[0];
                    // An empty sheet has a null Dimension, which becomes 0 here. Row 1 is the
                    // header, so a count of 1 or less means there are no data rows.
                    var rowCount = worksheet.Dimension?.Rows ?? 0;

                    if (rowCount <= 1)
                    {
                        result.Result = Lada.Framework.DTO.Result.ERROR;
                        result.Message = "File Excel không có dữ liệu";
                        return result;
                    }

                    // Build AttendanceCode → (UserId, FullName) lookup
                    var users = await _userRepository.Query()
                        .Where(u => !u.IsDeleted && u.AttendanceCode != null && u.AttendanceCode != "")
                        .Select(u => new { u.Id, u.AttendanceCode, u.FullName })
                        .ToListAsync();

                    var codeToUser = new Dictionary<string, (int Id, string FullName)>();
                    foreach (var u in users)
                    {
                        // Codes are trimmed, and the first user found for a code wins. Lookup uses
                        // the default ordinal, case-sensitive string comparison, so cell values
                        // must match exactly after trimming.
                        var code = u.AttendanceCode!.Trim();
                        if (!codeToUser.ContainsKey(code))
                            codeToUser[code] = (u.Id, u.FullName);
                    }

                    // Build existing attendance set to detect duplicates (UserId + Date)
                    var existingRecords = await _attendanceRepository.Query()
                        .Select(a => new { a.UserId, a.CheckInTime })
                        .ToListAsync();

                    // The key is the user id and the date part of CheckInTime, for example
                    // "7|yyyy-MM-dd". Rows build the same format at the duplicate check further
                    // down, so the two must stay in step.
                    var existingSet = new HashSet<string>(
                        existingRecords.Select(a => $"{a.UserId}|{a.CheckInTime.Date:yyyy-MM-dd}")
                    );

                    // Excel columns: A=Ngày(1), D=Mã chấm công(4), E=Giờ vào(5), F=Giờ ra(6)
                    for (int row = 2; row <= rowCount; row++)
                    {
                        // Date-typed cells are formatted back to dd/MM/yyyy so that both typed and
                        // text cells go through the single TryParseExact below.
                        var dateStr = worksheet.Cells[row, 1].Value is DateTime dateCellValue
                            ? dateCellValue.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
                            : worksheet.Cells[row, 1].GetValue<string>()?.Trim();
                        var attendanceCode = worksheet.Cells[row, 4].GetValue<string>()?.Trim();
                        var checkInTimeStr = worksheet.Cells[row, 5].GetValue<string>()?.Trim();
                        var checkOutTimeStr = worksheet.Cells[row, 6].GetValue<string>()?.Trim();

                        // Rows with neither a date nor a code are treated as blank. They are not
                        // counted in any total.
                        if (string.IsNullOrEmpty(dateStr) && string.IsNullOrEmpty(attendanceCode))
                            continue;

                        // From here, every path increments exactly one of SkippedRows, ErrorRows
                        // or ProcessedRows, so those three add up to TotalRows.
                        result.TotalRows++;

                        if (string.IsNullOrEmpty(attendanceCode))
                        {
                            result.SkippedRows++;
                            result.ErrorMessages.Add($"Dòng {row}: thiếu mã chấm công");
                            continue;
                        }

                        // Find user by AttendanceCode
                        if (!codeToUser.TryGetValue(attendanceCode, out var userInfo))
                        {
                            result.SkippedRows++;
                            result.ErrorMessages.Add($"Dòng {row}: không tìm thấy nhân viên mã chấm công '{attendanceCode}'");
                            continue;
                        }

                        // Parse date dd/MM/yyyy
                        if (!DateTime.TryParseExact(dateStr, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var workDate))
                        {
                            result.SkippedRows++;
                            result.ErrorMessages.Add($"Dòng {row}: ngày '{dateStr}' không hợp lệ (định dạng dd/MM/yyyy)");
                            continue;
                        }

                        // Rows with no times at all are skipped without an error message.
                        if (string.IsNullOrEmpty(checkInTimeStr) && string.IsNullOrEmpty(checkOutTimeStr))
                        {
                            result.SkippedRows++;
                            continue;
                        }

                        // Check duplicate
                        var key = $"{userInfo.Id}|{workDate:yyyy-MM-dd}";
                        // Duplicates count as ErrorRows, not SkippedRows.
                        if (existingSet.Contains(key))
                        {
                            result.ErrorRows++;
                            result.ErrorMessages.Add($"Dòng {row}: đã tồn tại chấm công ngày {workDate:dd/MM/yyyy} cho {userInfo.FullName}");
                            continue;
                        }

                        // Parse times
                        DateTimeOffset? checkInTime = null;
                        DateTimeOffset? checkOutTime = null;

                        // If one time fails to parse while the other parses, the bad one is
                        // dropped silently and the row is still imported.
                        if (!string.IsNullOrEmpty(checkInTimeStr) && TryParseTime(checkInTimeStr, out var checkInTimeSpan))
                            checkInTime = new DateTimeOffset(workDate.Add(checkInTimeSpan), fenlelixOffset);

                        if (!string.IsNullOrEmpty(checkOutTimeStr) && TryParseTime(checkOutTimeStr, out var checkOutTimeSpan))
                            checkOutTime = new DateTimeOffset(workDate.Add(checkOutTimeSpan), fenlelixOffset);

                        if (checkInTime == null && checkOutTime == null)
                        {
                            result.SkippedRows++;
                            result.ErrorMessages.Add($"Dòng {row}: giờ vào/ra không hợp lệ");
                            continue;
                        }

                        // When there is no check-in, the check-out time is used as the reference
                        // for the overlap search.
                        var checkTime = checkInTime ?? checkOutTime!.Value;
                        var overlapping = await FindOverlappingShiftAsync(userInfo.Id, checkTime, checkOutTime, null, false);
                        if (overlapping is not null)
                        {
                            result.ErrorRows++;
                            result.ErrorMessages.Add($"Dòng {row}: {userInfo.FullName} — {BuildOverlapMessage(overlapping)}");
                            continue;
                        }

                        var attendance = new Attendance
                        {
                            UserId = userInfo.Id,
                            CheckInTime = checkInTime ?? checkOutTime!.Value,
                            CheckOutTime = checkOutTime,
                            CheckInOdo = 0,
                            CreatedTime = now,
                            UpdatedTime = now,
                            CreatedBy = updatedBy,
                            CreatedByUserName = updatedByUserName,
                            UpdatedBy = updatedBy,
                            UpdatedByUserName = updatedByUserName
                        };

                        await _attendanceRepository.InsertAsync(attendance);
                        // Recording the key lets a later row in the same file for the same user
                        // and day be caught as a duplicate.
                        existingSet.Add(key);
                        result.ProcessedRows++;
                    }

                    // SUCCESS is returned even if no row was inserted. Callers should read the
                    // counters and ErrorMessages to see what happened.
                    result.Result = Lada.Framework.DTO.Result.SUCCESS;
                    result.Message = $"Import hoàn tất: {result.ProcessedRows} dòng thành công, {result.ErrorRows} dòng trùng, {result.SkippedRows} dòng bỏ qua";
                    return result;
                }
            }
            catch (Exception ex)
            {
                // The message is replaced with the exception text, but counters already
                // incremented stay in the result.
                result.Result = Lada.Framework.DTO.Result.EXCEPTION;
                result.Message = $"Lỗi khi import: {ex.Message}";
                return result;
            }
        }
    }
}
