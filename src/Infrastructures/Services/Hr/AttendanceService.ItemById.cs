/*
 * Builds the detail view of one attendance record: employee names, formatted check-in and
 * check-out times, odometer readings, and the check-in and check-out photos with their URLs
 * resolved through the media service.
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
        /// <summary>
        /// Returns null when no record has the id. A missing user gives empty names, and a record
        /// still open has an empty CheckOutTime string.
        /// </summary>
        private async Task<AttendanceItem?> GetAttendanceItemById(Guid attendanceId)
        {
            var attendance = await _attendanceRepository.Query()
                .Include(a => a.User)
                .Include(a => a.AttendanceMedias)
                    .ThenInclude(am => am.Media)
                .Where(a => a.Id == attendanceId)
                .FirstOrDefaultAsync();

            if (attendance == null) return null;

            var item = new AttendanceItem
            {
                Id = attendance.Id,
                UserId = attendance.UserId,
                UserName = attendance.User?.UserName ?? "",
                UserFullName = attendance.User?.FullName ?? "",
                CheckInTime = attendance.CheckInTime.ToString("dd/MM/yyyy HH:mm"),
                CheckOutTime = attendance.CheckOutTime?.ToString("dd/MM/yyyy HH:mm") ?? "",
                CheckInOdo = attendance.CheckInOdo,
                CheckOutOdo = attendance.CheckOutOdo,
            };

            // Photos are split by link type and ordered by DisplayOrder, with a link lacking media
            // sorting as 0. Each URL is resolved by an awaited call, one photo at a time, and a
            // blank system path gives an empty URL without a call.
            var checkInMedia = attendance.AttendanceMedias
                .Where(am => am.Type == AttendanceMediaType.CheckIn)
                .OrderBy(am => am.Media?.DisplayOrder ?? 0)
                .ToList();

            item.CheckInMedias = new List<AttendanceMediaItem>();
            foreach (var m in checkInMedia)
            {
                // Id is the media id carried by the link, not the link's own id.
                item.CheckInMedias.Add(new AttendanceMediaItem
                {
                    Id = m.MediaId,
                    Url = !string.IsNullOrEmpty(m.Media?.SystemPath) ? await _unifiedMediaService.GetUrlBySystemPathAsync(m.Media.SystemPath) : "",
                    AltText = m.Media?.AltText ?? "",
                    Caption = m.Media?.Caption ?? "",
                    DisplayOrder = m.Media?.DisplayOrder ?? 0
                });
            }

            var checkOutMedia = attendance.AttendanceMedias
                .Where(am => am.Type == AttendanceMediaType.CheckOut)
                .OrderBy(am => am.Media?.DisplayOrder ?? 0)
                .ToList();

            item.CheckOutMedias = new List<AttendanceMediaItem>();
            foreach (var m in checkOutMedia)
            {
                item.CheckOutMedias.Add(new AttendanceMediaItem
                {
                    Id = m.MediaId,
                    Url = !string.IsNullOrEmpty(m.Media?.SystemPath) ? await _unifiedMediaService.GetUrlBySystemPathAsync(m.Media.SystemPath) : "",
                    AltText = m.Media?.AltText ?? "",
                    Caption = m.Media?.Caption ?? "",
                    DisplayOrder = m.Media?.DisplayOrder ?? 0
                });
            }

            return item;
        }
    }
}
