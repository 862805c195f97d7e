/*
 * Works out the latest check-in time for one user's shift. It adds a late allowance in minutes to
 * the shift start and never lets the result pass the shift end. The allowance comes from the
 * user's own setting when that setting has a value, and otherwise from the company-wide setting.
 * It returns null when neither setting supplies a value, and it logs the computed window to the
 * console in both cases.
 */
using System.Linq.Expressions;
using AutoMapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Soldevel.BackEnd.Infrastructures.Services.Notifications;
using Soldevel.BackEnd.Infrastructures.Services.Email;
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Enums;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr
{
    public partial class AttendanceService : IAttendanceService
    {
        private async Task<DateTimeOffset?> GetShiftDeadlineAsync(int userId, DateTimeOffset shiftStart, DateTimeOffset shiftEnd)
        {
            var userSetting = await _userSettingRepository.Query()
                .FirstOrDefaultAsync(us => us.UserId == userId);

            int? maxMinutesLate = null;

            // A user row whose MaxMinutesLate is null does not block the company fallback; only a
            // non-null user value wins.
            if (userSetting != null && userSetting.MaxMinutesLate.HasValue)
            {
                maxMinutesLate = userSetting.MaxMinutesLate.Value;
            }
            else
            {
                // Takes the first company setting row without any filter, so the lookup assumes a
                // single company-wide row.
                var companySetting = await _companySettingRepository.Query()
                    .FirstOrDefaultAsync();

                if (companySetting != null && companySetting.MaxMinutesLate.HasValue)
                {
                    maxMinutesLate = companySetting.MaxMinutesLate.Value;
                }
            }

            // With no allowance anywhere, callers get no deadline instead of a zero-minute one.
            if (maxMinutesLate == null)
            {
                Console.WriteLine($"[Attendance] Shift for User {userId}: Start: {shiftStart:yyyy-MM-dd HH:mm}, End: {shiftEnd:yyyy-MM-dd HH:mm}, Deadline: NULL, MaxMinutesLate: NULL");
                return null;
            }

            var deadline = shiftStart.AddMinutes(maxMinutesLate.Value);

            // Example: start 08:00 with a 30-minute allowance gives 08:30; if the shift ends at
            // 08:15, the deadline is capped to 08:15.
            var effectiveDeadline = deadline > shiftEnd ? shiftEnd : deadline;

            Console.WriteLine($"[Attendance] Shift for User {userId}: Start: {shiftStart:yyyy-MM-dd HH:mm}, End: {shiftEnd:yyyy-MM-dd HH:mm}, Deadline: {effectiveDeadline:yyyy-MM-dd HH:mm}, MaxMinutesLate: {maxMinutesLate.Value}");

            return effectiveDeadline;
        }
    }
}
