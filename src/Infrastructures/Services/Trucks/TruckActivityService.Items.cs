/*
 * Builds the read model of one truck activity. The activity row is fetched first, then its truck,
 * driver user and agency are looked up one at a time to fill display names. The media items come
 * last, through GetActivityMediaItems.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    public partial class TruckActivityService
    {
        /// <summary>
        /// Reads one stored activity with its truck plate, the driver's and the agency's names and
        /// its photos; null when the id matches no activity.
        /// </summary>
        private async Task<TruckActivityItem?> GetActivityItemById(int activityId)
        {
            var activity = await _truckActivityRepository.Query()
                .FirstOrDefaultAsync(x => x.Id == activityId);
            // Returning here skips the three lookups and the media query, so a missing activity
            // costs a single query.
            if (activity == null)
                return null;

            // Each lookup is its own round trip, and a missing truck, user or agency is not an
            // error. The ?. below leaves LicensePlate, UserName, FullName or AgencyName null,
            // while the ids are still copied from the activity.
            var truck = await _truckRepository.Query().FirstOrDefaultAsync(x => x.Id == activity.TruckId);
            var user = await _userRepository.Query().FirstOrDefaultAsync(x => x.Id == activity.UserId);
            var agency = await _agencyRepository.Query().FirstOrDefaultAsync(x => x.Id == activity.AgencyId);

            return new TruckActivityItem
            {
                Id = activity.Id,
                TruckId = activity.TruckId,
                LicensePlate = truck?.LicensePlate,
                UserId = activity.UserId,
                UserName = user?.UserName,
                FullName = user?.FullName,
                AgencyId = activity.AgencyId,
                AgencyName = agency?.Name,
                Note = activity.Note,
                ActionType = activity.ActionType,
                CurrentOdo = activity.CurrentOdo,
                CreatedTime = activity.CreatedTime,
                CreatedBy = activity.CreatedBy,
                CreatedByUserName = activity.CreatedByUserName,
                UpdatedTime = activity.UpdatedTime,
                UpdatedBy = activity.UpdatedBy,
                UpdatedByUserName = activity.UpdatedByUserName,
                MediaItems = await GetActivityMediaItems(activityId)
            };
        }
    }
}
