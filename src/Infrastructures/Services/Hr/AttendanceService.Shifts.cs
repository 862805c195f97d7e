using Lada.Framework.Data.Domains.Hr;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr
{
    public partial class AttendanceService : IAttendanceService
    {
        /// <summary>
        /// Ca của nhân viên giao với khoảng [start, end] (end null: chỉ thời điểm start); null khi không có.
        /// A shift with no check-out counts as running up to CheckInTime + SHIFT_MAX_HOURS when
        /// openShiftIsRunning, and as its check-in instant otherwise (how a check-in-only entry is
        /// stored). Shifts that only touch at an end (one ends 17:00, the other starts 17:00) do
        /// not overlap.
        /// </summary>
        private async Task<Attendance?> FindOverlappingShiftAsync(int userId, DateTimeOffset start, DateTimeOffset? end = null,
            Guid? excludeId = null, bool openShiftIsRunning = true)
        {
            var rangeEnd = end.HasValue && end.Value > start ? end.Value : start;
            var openSince = start.AddHours(-SHIFT_MAX_HOURS);

            // Narrowed in the database to shifts that could reach the range; the exact rule runs
            // below on the few rows left.
            var candidates = await _attendanceRepository.Query()
                .Where(a => a.UserId == userId
                    && (excludeId == null || a.Id != excludeId.Value)
                    && a.CheckInTime <= rangeEnd
                    && (a.CheckOutTime == null ? a.CheckInTime >= openSince : a.CheckOutTime >= start))
                .OrderBy(a => a.CheckInTime)
                .ToListAsync();

            return candidates.FirstOrDefault(a =>
            {
                var shiftStart = a.CheckInTime;
                var shiftEnd = a.CheckOutTime ?? (openShiftIsRunning ? shiftStart.AddHours(SHIFT_MAX_HOURS) : shiftStart);
                if (shiftEnd < shiftStart) shiftEnd = shiftStart;
                return Overlaps(shiftStart, shiftEnd, start, rangeEnd);
            });
        }

        private static bool Overlaps(DateTimeOffset aStart, DateTimeOffset aEnd, DateTimeOffset bStart, DateTimeOffset bEnd)
        {
            var aIsPoint = aStart == aEnd;
            var bIsPoint = bStart == bEnd;
            if (aIsPoint && bIsPoint) return aStart == bStart;
            // A point lying on a span's end does not count (a check-in at the moment another shift
            // ended is a new shift); a point strictly inside does.
            if (aIsPoint) return bStart <= aStart && aStart < bEnd;
            if (bIsPoint) return aStart <= bStart && bStart < aEnd;
            return aStart < bEnd && bStart < aEnd;
        }

        /// <summary>
        /// Last order activity (pickup or delivery) of the user between shiftStart and upperBound,
        /// both inclusive; null when none.
        /// </summary>
        private Task<DateTimeOffset?> GetLatestOrderActivityTimeAsync(int userId, DateTimeOffset shiftStart, DateTimeOffset upperBound)
            => GetLastOrderTimeByUserIdAsync(userId, shiftStart, upperBound);
    }
}
