/*
 * Builds the receive and return history for one truck. It first checks that the truck exists. It
 * then loads that truck's Received and Returned activities, newest first. Matching users and
 * agencies are fetched in one batched query each and attached to every item in memory, and each
 * item also gets its media from a separate call. Success, not-found and failure are all reported
 * through the returned result instead of being thrown.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Results.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Lada.Framework.DTO;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Domains.Categories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks;

public partial class TruckService
{
    /// <summary>
    /// Lấy lịch sử hoạt động giao nhận của một chiếc xe
    /// </summary>
    public async Task<TruckActivityResult> GetTruckActivityHistoryAsync(int truckId)
    {
        var result = new TruckActivityResult();

        // Exceptions from the repositories or the media lookup are caught below and turned into an
        // Exception result, so callers read failures from the result object.
        try
        {
            // Kiểm tra xe có tồn tại không
            var truck = await _truckRepository.GetByIdAsync(truckId);
            // A missing truck returns Error with Items left unset. This differs from an existing
            // truck with no activities, which still succeeds with an empty list.
            if (truck == null)
            {
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = "Không tìm thấy xe tải";
                return result;
            }

            // Lấy lịch sử từ TruckActivity
            var activities = await _truckActivityRepository.Query()
                .Where(ta => ta.TruckId == truckId && (ta.ActionType == ActionType.Received || ta.ActionType == ActionType.Returned))
                .OrderByDescending(ta => ta.CreatedTime)
                .Select(ta => new TruckActivityItem
                {
                    Id = ta.Id,
                    TruckId = ta.TruckId,
                    LicensePlate = truck.LicensePlate ?? string.Empty,
                    UserId = ta.UserId,
                    AgencyId = ta.AgencyId,
                    ActionType = ta.ActionType,
                    CurrentOdo = ta.CurrentOdo,
                    Note = ta.Note ?? string.Empty,
                    CreatedTime = ta.CreatedTime,
                    CreatedBy = ta.CreatedBy,
                    CreatedByUserName = ta.CreatedByUserName ?? string.Empty,
                    UpdatedTime = ta.UpdatedTime,
                    UpdatedBy = ta.UpdatedBy,
                    UpdatedByUserName = ta.UpdatedByUserName ?? string.Empty
                })
                .ToListAsync();

            // Lấy thông tin user và agency của các activity
            var userIds = activities.Select(a => a.UserId).Distinct().ToList();
            // All distinct user ids are looked up in a single query, so the number of user queries
            // does not grow with the number of activities.
            var userInfos = await _userRepository.Query()
                .Where(u => userIds.Contains(u.Id))
                .Select(u => new
                {
                    Id = u.Id,
                    UserName = u.UserName ?? "",
                    FullName = u.FullName ?? ""
                })
                .ToListAsync();

            // Ids of zero or below are dropped, so activities without an agency add nothing to the
            // agency query and keep AgencyName at its default.
            var agencyIds = activities.Select(a => a.AgencyId).Where(id => id > 0).Distinct().ToList();
            var agencyInfos = await _agencyRepository.Query()
                .Where(a => agencyIds.Contains(a.Id))
                .Select(a => new
                {
                    Id = a.Id,
                    Name = a.Name ?? ""
                })
                .ToListAsync();

            // Gán thông tin user và agency vào activity items
            foreach (var item in activities)
            {
                // Each item does a linear search of the loaded users. For example, 50 activities
                // and 5 users give up to 250 comparisons.
                var user = userInfos.FirstOrDefault(u => u.Id == item.UserId);
                // If no user row matches, UserName and FullName keep their default values.
                if (user != null)
                {
                    item.UserName = user.UserName ?? string.Empty;
                    item.FullName = user.FullName ?? string.Empty;
                }

                var agency = agencyInfos.FirstOrDefault(a => a.Id == item.AgencyId);
                if (agency != null)
                {
                    item.AgencyName = agency.Name ?? string.Empty;
                }

                // Lấy ảnh của hoạt động
                item.MediaItems = await GetActivityMediaAsync(item.Id);
            }

            result.Items = activities;
            result.Result = Lada.Framework.DTO.Result.Success;
            // The count in the message is the number of items returned; for example, three
            // activities give "Tìm thấy 3 hoạt động."
            result.Message = $"Lấy lịch sử giao nhận xe thành công. Tìm thấy {activities.Count} hoạt động.";
        }
        catch (Exception e)
        {
            result.Result = Lada.Framework.DTO.Result.Exception;
            // The first inner exception's message is preferred; deeper nested exceptions are not
            // inspected.
            result.Message = "Lỗi hệ thống: " + (e.InnerException?.Message ?? e.Message);
        }

        return result;
    }
}
