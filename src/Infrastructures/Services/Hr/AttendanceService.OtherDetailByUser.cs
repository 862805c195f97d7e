/*
 * Loads a user's monthly attendance detail rows from a stored procedure, then fills in each row's
 * overtime from that user's completed check-in/check-out records for the same month. Overtime is
 * converted per record, summed per check-in calendar day, and matched to each row by its work
 * date.
 */
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Text.Json;
using Dapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Shared;
using Lada.Framework.Data.Contexts;
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Enums;
using Lada.Framework.Extensions.Authorization;
using Lada.Framework.Http;
using Lada.Framework.Http.Requests.Files;
using Lada.Framework.Http.Requests.Hr;
using Lada.Framework.Interfaces;
using Lada.Framework.Interfaces.Http;
using Lada.Framework.Utilities;
using Lada.Framework.Utilities.Constants;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr;

public partial class AttendanceService : IAttendanceService
{
    #region Methods

    /// <summary>
    /// Lấy danh sách chấm công theo userId, tháng, năm
    /// </summary>
    /// <param name="userId"></param>
    /// <param name="month"></param>
    /// <param name="year"></param>
    /// <returns></returns>
    public async Task<List<AttendanceDetailItem>> GetAttendanceDetailByUserAsync(int userId, int month, int year)
    {
        // Parameter names must match those the stored procedure declares.
        var parameters = new DynamicParameters();
        parameters.Add("Month", month);
        parameters.Add("Year", year);
        parameters.Add("UserId", userId);

        var list = await _dbConnection.QueryAsync<AttendanceDetailItem>(
            "sp_GetAttendanceDetailByUser",
            parameters,
            commandType: CommandType.StoredProcedure
        );
        // Materialized so the loop below changes the same items that are returned.
        var records = list.ToList();

        // Lấy attendance records để tính OT
        var startDate = new DateTimeOffset(year, month, 1, 0, 0, 0, TimeSpan.FromHours(7));
        // The window runs from the first day at 00:00 +07:00 up to, but not including, the first
        // day of the next month, and AddMonths rolls December into January. A month outside 1–12
        // makes the DateTimeOffset constructor throw before any query runs.
        var endDate = startDate.AddMonths(1);
        var attendances = await _attendanceRepository.Query()
            .Where(a => a.UserId == userId
                && a.CheckInTime >= startDate
                && a.CheckInTime < endDate
                && a.CheckOutTime.HasValue)
            .Select(a => new { a.CheckInTime, a.CheckOutTime })
            .ToListAsync();

        // Tính tổng OT theo ngày
        Dictionary<DateTime, decimal> overtimeByDate = attendances
            .GroupBy(s => s.CheckInTime.Date)
            .ToDictionary(
                g => g.Key,
                g => g.Sum(s =>
                {
                    // The query's HasValue filter means CheckOutTime is set here. For example, a
                    // check-in at 08:00 and a check-out at 18:30 pass 10.5 hours, and several
                    // records on one day are converted separately and then summed.
                    var hours = (s.CheckOutTime!.Value - s.CheckInTime).TotalHours;
                    return AttendanceFormulas.CalculateOvertimeKips(hours);
                }));

        // Gán vào list kết quả
        foreach (var item in records)
        {
            // Rows whose work date has no completed attendance get 0.
            item.OvertimeKips = overtimeByDate.TryGetValue(item.WorkDate.Date, out var ot) ? ot : 0m;
        }

        return records;
    }

    #endregion
}
