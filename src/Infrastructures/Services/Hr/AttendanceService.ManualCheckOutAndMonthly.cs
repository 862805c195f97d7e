/*
 * Closes an open attendance record by hand, with optional check-out photos, and reports attendance
 * per month. It gives a whole-company summary from a stored procedure and a per-user list of days
 * computed here from raw check-in and check-out pairs. ManualCheckOutAsync validates in a fixed
 * order before any write, then updates the record, and only afterwards stores photos through
 * SaveAttendanceMediaAsync.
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
using Microsoft.EntityFrameworkCore;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System.Data;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr;

public partial class AttendanceService : IAttendanceService
{
    /// <summary>
    /// The lookup and the checks run outside the try, so a failing query or overlap search
    /// propagates to the caller instead of becoming an Exception result. The overlap search spans
    /// check-in to the new check-out and leaves out this record itself.
    /// </summary>
    public async Task<BaseResult> ManualCheckOutAsync(ManualCheckOutModel model)
    {
        var result = new BaseResult();

        var attendance = await _attendanceRepository.Query()
            .FirstOrDefaultAsync(a => a.Id == model.AttendanceId);

        if (attendance == null)
        {
            result.Result = Result.Error;
            result.Message = "Không tìm thấy bản ghi chấm công";
            return result;
        }

        if (attendance.CheckOutTime.HasValue)
        {
            result.Result = Result.Error;
            result.Message = "Bản ghi này đã có giờ ra";
            return result;
        }

        if (model.CheckOutTime < attendance.CheckInTime)
        {
            result.Result = Result.Error;
            result.Message = "Giờ ra không được trước giờ vào";
            return result;
        }

        // ✅ Kiểm tra ca đè theo nhân viên
        var overlap = await FindOverlappingShiftAsync(
            userId: attendance.UserId,
            start: attendance.CheckInTime,
            end: model.CheckOutTime,
            excludeId: attendance.Id
        );

        if (overlap != null)
        {
            result.Result = Result.Error;
            result.Message = BuildOverlapMessage(overlap);
            return result;
        }

        var timeNow = DateTimeHelper.CurrentTime();

        try
        {
            attendance.CheckOutTime = model.CheckOutTime;
            // The odometer is overwritten only when one is given; otherwise the stored value
            // stays.
            if (model.CheckOutOdo.HasValue)
                attendance.CheckOutOdo = model.CheckOutOdo.Value;

            attendance.UpdatedTime     = timeNow;
            attendance.UpdatedBy       = model.UpdatedBy;
            attendance.UpdatedByUserName = model.UpdatedByUserName;

            // The record is saved before the photos. If a photo save fails, the check-out stays
            // saved and the first failing Result is returned with a combined message.
            await _attendanceRepository.UpdateAsync(attendance);

            // Ảnh giờ ra
            if (model.MediaFiles != null && model.MediaFiles.Any())
            {
                var saveResults = await SaveAttendanceMediaAsync(new AttendanceMediaModel
                {
                    AttendanceId        = attendance.Id,
                    Files               = model.MediaFiles,
                    AttendanceMediaType = AttendanceMediaType.CheckOut,
                    UpdatedBy           = model.UpdatedBy,
                    UpdatedByUserName   = model.UpdatedByUserName
                });

                var mediaError = saveResults.FirstOrDefault(r => r.Result != Result.Ok);
                if (mediaError != null)
                {
                    result.Result  = mediaError.Result;
                    result.Message = "Đã lưu giờ ra nhưng lỗi khi lưu ảnh: " + mediaError.Message;
                    return result;
                }
            }

            result.Result  = Result.Ok;
            result.Message = "Chấm ra thành công";
        }
        catch (Exception ex)
        {
            result.Result  = Result.Exception;
            result.Message = "Lỗi khi chấm ra: " + ex.Message;
        }

        return result;
    }


    // Hàm chuẩn hóa giờ từ chuỗi
    private static bool TryParseTime(string raw, out TimeSpan span)
    {
        span = TimeSpan.Zero;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        // Exact formats are tried first; the general parse then accepts other invariant forms such
        // as day-prefixed spans. Empty input returns false with span set to zero.
        var fmts = new[] { "hh\\:mm\\:ss", "h\\:mm\\:ss", "hh\\:mm", "h\\:mm" };
        // Input is trimmed before each attempt, so " 7:30 " parses as 7 hours 30 minutes through
        // the h\:mm format.
        if (TimeSpan.TryParseExact(raw.Trim(), fmts, CultureInfo.InvariantCulture, out span)) return true;
        if (TimeSpan.TryParse(raw.Trim(), CultureInfo.InvariantCulture, out span)) return true;
        return false;
    }

    // ============================================================
    //  Thống kê compliance theo tháng — lấy từ SP sp_GetAttendanceSummaryByMonth
    //  KHÔNG tự tính công thức
    // ============================================================
    public async Task<List<AttendanceSummaryItem>> GetAttendanceSummaryByMonthAsync(int month, int year)
    {
        // Summary figures come entirely from the stored procedure; this method only passes month
        // and year.
        var parameters = new DynamicParameters();
        parameters.Add("Month", month);
        parameters.Add("Year",  year);

        // Dapper maps result columns to AttendanceSummaryItem properties by name, and a month with
        // no rows gives an empty list.
        var data = await _dbConnection.QueryAsync<AttendanceSummaryItem>(
            "sp_GetAttendanceSummaryByMonth", parameters,
            commandType: CommandType.StoredProcedure);

        return data.ToList();
    }

    // ============================================================
    //  Chi tiết từng ngày theo nhân viên
    //  Logic compliance được giữ ở đây, KHÔNG gọi lại SP
    // ============================================================
    public async Task<List<AttendanceDetailItem>> GetAttendanceDetailByUserAsync(int month, int year, int userId)
    {
        // Lấy dữ liệu thô từ DB bằng LINQ
        DateTimeOffset endDate = new DateTime(year, month, 1).AddMonths(1);
        // The range runs from the first of the month up to, but not including, the first of the
        // next; AddMonths rolls December into January of the next year, and an out-of-range month
        // throws from the DateTime constructor. The implicit conversion gives both bounds the
        // local offset.
        DateTimeOffset startDate = new DateTime(year, month, 1);

        var raws = await _attendanceRepository
            .Query(a => a.UserId == userId && a.CheckInTime >= startDate && a.CheckInTime < endDate)
            .Select(a => new
            {
                a.CheckInTime,
                a.CheckOutTime
            })
            .OrderBy(a => a.CheckInTime).ToListAsync();

        // Với mỗi ngày → kiểm tra compliance ngay trong C#
        var result = raws.GroupBy(a => a.CheckInTime.Date)
             .OrderBy(g => g.Key)
             .Select(g => new AttendanceDetailItem
             {
                 Day = g.Key,
                 Hours = g.Where(s => s.CheckOutTime.HasValue).Sum(s => AttendanceFormulas.CalculateOvertimeKips((s.CheckOutTime!.Value - s.CheckInTime).TotalHours))
             });

        // Days are grouped by the date of CheckInTime, so a shift past midnight counts toward its
        // check-in day. Open shifts add nothing, and a day with only open shifts still appears
        // with Hours 0. Each closed shift passes its length in hours to the formula, for example
        // 08:00 to 17:30 gives 9.5. The query stays deferred until this ToList.
        return result.ToList();
    }
}
