/*
 * Serves the searchable, paged attendance list. A query is built from optional filters in the
 * predicate object: keyword, user, and check-in and check-out day ranges. User and media are
 * eager-loaded, newest-check-in-first order is forced, and one page is fetched through
 * ToSmartTableResultAsync. Each entity is then mapped to an AttendanceItem with its media URLs
 * resolved and split by type. Paging totals come from a separate count of the filtered query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr;

public partial class AttendanceService : IAttendanceService
{
    public async Task<SmartTableResult<AttendanceItem>> SearchAsync(SmartTableParam param)
    {
        // Starts with all attendance rows; each filter below narrows the query further, so filters
        // combine with AND.
        var query = _attendanceRepository.Query();

        if (param.Search.PredicateObject is not null)
        {
            var dict = param.Search.PredicateObject;
            if (dict.Keyword != null)
            {
                // The dynamic keyword is cast to string, trimmed and lowercased; a whitespace-only
                // keyword adds no filter.
                var keyword = ((string)dict.Keyword).Trim().ToLower();
                if (!string.IsNullOrEmpty(keyword))
                {
                    // Substring match on full name, user name, or the user id as text, so "12"
                    // matches ids 12, 120 and 312.
                    query = query.Where(x => (x.User.FullName.ToLower().Contains(keyword) || x.User.UserName.ToLower().Contains(keyword) || x.UserId.ToString().Contains(keyword)));
                }
            }

            if (dict.UserId != null)
            {
                int userId = dict.UserId;
                query = query.Where(x => x.UserId == userId);
            }

            // The range applies only when both ends are present; a lone start or end is ignored.
            if (dict.CheckInStart != null && dict.CheckInEnd != null)
            {
                DateTimeOffset checkInStart = dict.CheckInStart;
                DateTimeOffset checkInEnd = dict.CheckInEnd;

                // Lọc theo ngày, không quan tâm đến thời gian
                var startParam = DateTimeHelper.StartOfDay(checkInStart.ToLocalTime());
                // Both bounds are widened to whole local days, so a start of 10:30 and an end of
                // 09:00 on the same day still cover that entire day.
                var endParam = DateTimeHelper.EndOfDay(checkInEnd.ToLocalTime());

                query = query.Where(x => x.CheckInTime >= startParam && x.CheckInTime <= endParam);
            }

            // Same rule as the check-in range: both ends are required and both are widened to
            // whole days.
            if (dict.CheckOutStart != null && dict.CheckOutEnd != null)
            {
                DateTimeOffset checkOutStart = dict.CheckOutStart;
                DateTimeOffset checkOutEnd = dict.CheckOutEnd;

                // Lọc theo ngày, không quan tâm đến thời gian
                var startParam = DateTimeHelper.StartOfDay(checkOutStart.ToLocalTime());
                var endParam = DateTimeHelper.EndOfDay(checkOutEnd.ToLocalTime());

                query = query.Where(x => x.CheckOutTime >= startParam && x.CheckOutTime <= endParam);
            }
        }

        var queryWithIncludes = query
            .Include(x => x.User)
            .Include(x => x.AttendanceMedias)
            .ThenInclude(am => am.Media);

        // Any sort sent by the caller is replaced, so results are always ordered newest check-in
        // first.
        param.Sort = new Sort
        {
            Predicate = "CheckInTime",
            Reverse = true
        };

        // The identity projection keeps the entities themselves, so their loaded media navigations
        // can be read below.
        var result = await queryWithIncludes.ToSmartTableResultAsync(param, x => x);

        var attendanceItems = new List<AttendanceItem>();

        if (result.Items.Count() > 0)
        {
            foreach (var item in result.Items)
            {
                var attendanceItem = item.ToItem();
                if (item.AttendanceMedias != null && item.AttendanceMedias.Count > 0)
                {
                    foreach (var attendanceMedia in item.AttendanceMedias)
                    {
                        if (attendanceMedia.Media != null)
                        {
                            var mediaItem = new AttendanceMediaItem
                            {
                                Id = attendanceMedia.Media.Id,
                                Url = await _unifiedMediaService.GetUrlBySystemPathAsync(attendanceMedia.Media.SystemPath),
                                AltText = attendanceMedia.Media.AltText ?? string.Empty,
                                Caption = attendanceMedia.Media.Caption ?? string.Empty,
                                DisplayOrder = attendanceMedia.Media.DisplayOrder
                            };
                            // Media whose type is neither CheckIn nor CheckOut is not added to the
                            // item.
                            if (attendanceMedia.Type == AttendanceMediaType.CheckIn)
                            {
                                attendanceItem.CheckInMedias.Add(mediaItem);
                            }
                            else if (attendanceMedia.Type == AttendanceMediaType.CheckOut)
                            {
                                attendanceItem.CheckOutMedias.Add(mediaItem);
                            }
                        }
                    }
                }
                attendanceItems.Add(attendanceItem);
            }
        }

        // Get total count for pagination
        var total = queryWithIncludes.Count();

        var smartTableResult = new SmartTableResult<AttendanceItem>
        {
            Items = attendanceItems,
            TotalRecord = total,
            NumberOfPages = (int)Math.Ceiling((double)total / param.Pagination.PageSize)
        };

        return smartTableResult;
    }
}
