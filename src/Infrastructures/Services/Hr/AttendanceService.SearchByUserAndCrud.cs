/*
 * Serves a single user's attendance records and creates, updates, deletes and fetches attendance
 * entities. The search narrows the repository query to one user and an optional check-in date
 * range, loads users and media, then maps each entity to an AttendanceItem with check-in and
 * check-out media URLs resolved through the unified media service. Delete returns a BaseResult
 * rather than throwing.
 */
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr
{
    public partial class AttendanceService : IAttendanceService
    {
        public async Task<SmartTableResult<AttendanceItem>> SearchByUserAsync(SmartTableParam param, int userId)
        {
            var query = _attendanceRepository.Query().Where(x => x.UserId == userId);

            // The predicate object is read dynamically, so CheckInStart and CheckInEnd are
            // resolved at runtime and must both be present for the date filter to apply; either
            // one alone is ignored.
            if (param.Search?.PredicateObject != null)
            {
                dynamic obj = param.Search.PredicateObject;
                if (obj.CheckInStart != null && obj.CheckInEnd != null)
                {
                    DateTimeOffset start = obj.CheckInStart;
                    DateTimeOffset end = obj.CheckInEnd;

                    // Both ends are converted to the server's local time before taking day bounds,
                    // so a range ending on the 5th still matches check-ins late on that day.
                    var startParam = Lada.Framework.Infrastructures.Helpers.DateTimeHelper.StartOfDay(start.ToLocalTime());
                    var endParam = Lada.Framework.Infrastructures.Helpers.DateTimeHelper.EndOfDay(end.ToLocalTime());

                    query = query.Where(x => x.CheckInTime >= startParam && x.CheckInTime <= endParam);
                }
            }

            // Eager loading is required because the mapping loop below reads AttendanceMedias and
            // each Media; without it those navigations would be empty.
            var queryWithIncludes = query
                .Include(x => x.User)
                .Include(x => x.AttendanceMedias)
                    .ThenInclude(am => am.Media);

            // Any sort sent by the caller is replaced, so results always come newest check-in
            // first.
            param.Sort = new Sort { Predicate = "CheckInTime", Reverse = true };

            // The identity projection keeps full entities so their loaded navigation properties
            // survive for mapping.
            var smartTableResult = await queryWithIncludes.ToSmartTableResultAsync(param, x => x);

            var attendanceItems = new List<AttendanceItem>();
            if (smartTableResult.Items.Count() > 0)
            {
                foreach (var a in smartTableResult.Items)
                {
                    var item = a.ToItem();
                    if (a.AttendanceMedias != null && a.AttendanceMedias.Count > 0)
                    {
                        foreach (var attMedia in a.AttendanceMedias)
                        {
                            if (attMedia.Media != null)
                            {
                                // Each URL lookup is awaited one at a time, so a record with many
                                // media makes that many sequential calls.
                                var mediaItem = new AttendanceMediaItem
                                {
                                    Id = attMedia.Media.Id,
                                    AltText = attMedia.Media.AltText ?? string.Empty,
                                    Caption = attMedia.Media.Caption ?? string.Empty,
                                    DisplayOrder = attMedia.Media.DisplayOrder,
                                    Url = await _unifiedMediaService.GetUrlBySystemPathAsync(attMedia.Media.SystemPath)
                                };

                                // Media whose type is neither CheckIn nor CheckOut are not added
                                // to the item.
                                if (attMedia.Type == AttendanceMediaType.CheckIn)
                                {
                                    item.CheckInMedias.Add(mediaItem);
                                }
                                else if (attMedia.Type == AttendanceMediaType.CheckOut)
                                {
                                    item.CheckOutMedias.Add(mediaItem);
                                }
                            }
                        }
                    }
                    attendanceItems.Add(item);
                }
            }

            // The count runs as a separate query over the filtered set. For example, 45 records
            // with page size 20 give 45/20 = 2.25, rounded up to 3 pages.
            var totalRecord = queryWithIncludes.Count();
            return new SmartTableResult<AttendanceItem>
            {
                Items = attendanceItems,
                TotalRecord = totalRecord,
                NumberOfPages = (int)Math.Ceiling(totalRecord / (double)param.Pagination.PageSize)
            };
        }

        public async Task<Attendance> CreateAsync(Attendance attendance)
        {
            // Any Id set by the caller is overwritten with a new Guid.
            attendance.Id = Guid.NewGuid();
            await _attendanceRepository.InsertAsync(attendance);
            return attendance;
        }

        public async Task<Attendance> UpdateAsync(Attendance attendance)
        {
            await _attendanceRepository.UpdateAsync(attendance);
            return attendance;
        }

        /// <summary>
        /// Result.Error marks a bad id or a missing record, while Result.Fail marks an exception
        /// from the lookup or the delete.
        /// </summary>
        public async Task<BaseResult> DeleteAsync(Guid id, int deletedBy, string deletedByUserName)
        {
            var result = new BaseResult();

            if (id == Guid.Empty)
            {
                result.Result = Result.Error;
                result.Message = "Id bản ghi chấm công không hợp lệ";
                return result;
            }

            try
            {
                var attendance = await _attendanceRepository.Query()
                    .FirstOrDefaultAsync(a => a.Id == id);

                if (attendance == null)
                {
                    result.Result = Result.Error;
                    result.Message = "Không tìm thấy bản ghi chấm công hoặc bản ghi đã bị xoá";
                    return result;
                }

                // Audit fields are set on the entity before it is handed to the repository delete,
                // so the entity passed in carries the deleting user and time.
                attendance.UpdatedTime = Lada.Framework.Infrastructures.Helpers.DateTimeHelper.CurrentTime();
                attendance.UpdatedBy = deletedBy;
                attendance.UpdatedByUserName = deletedByUserName;

                await _attendanceRepository.DeleteAsync(attendance);

                result.Result = Result.Success;
                // The success message shows the check-in time as day/month/year hours:minutes.
                result.Message = $"Đã xoá bản ghi chấm công ngày {attendance.CheckInTime:dd/MM/yyyy HH:mm}";
            }
            catch (Exception ex)
            {
                result.Result = Result.Fail;
                result.Message = "Lỗi khi xoá chấm công: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Delegates directly to the repository, with no includes and no mapping.
        /// </summary>
        public async Task<Attendance> GetByIdAsync(Guid id)
        {
            return await _attendanceRepository.GetByIdAsync(id);
        }
    }
}
