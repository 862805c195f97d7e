/*
 * Finds the latest time a user handled an order during a shift, as the later of their last pickup
 * and their last delivery. Two queries join order operations to time-track rows on a shared Id.
 * Each filters to the user and to times within shiftStart and shiftEnd inclusive, then sorts
 * descending so the first row is the latest.
 */
using AutoMapper;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Hr;
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Domains.Orders;
using OfficeOpenXml;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr
{
	public partial class AttendanceService : IAttendanceService
	{
        // DeliveredById yoki PickedupById bo'yicha oxirgi buyurtma vaqti
        private async Task<DateTimeOffset?> GetLastOrderTimeByUserIdAsync(int userId, DateTimeOffset shiftStart, DateTimeOffset shiftEnd)
        {
            // PickedupById bo'yicha
            var pickupQuery = from ops in _orderOpsRepository.Query()
                              join tt in _orderTimeTrackRepository.Query() on ops.Id equals tt.Id
                              where ops.PickedupById == userId
                                    && tt.PickupTime != null
                                    && tt.PickupTime >= shiftStart
                                    && tt.PickupTime <= shiftEnd
                              orderby tt.PickupTime descending
                              select tt.PickupTime;
            // Gives null when the user picked up nothing in the window, because the selected
            // column is nullable.
            var lastPickup = await pickupQuery.FirstOrDefaultAsync();

            // DeliveredById bo'yicha
            var deliveryQuery = from ops in _orderOpsRepository.Query()
                                join tt in _orderTimeTrackRepository.Query() on ops.Id equals tt.Id
                                where ops.DeliveredById == userId
                                      && tt.DeliveryDate != null
                                      && tt.DeliveryDate >= shiftStart
                                      && tt.DeliveryDate <= shiftEnd
                                orderby tt.DeliveryDate descending
                                select tt.DeliveryDate;
            // Same as above for deliveries; this query runs only after the pickup query has
            // finished.
            var lastDelivery = await deliveryQuery.FirstOrDefaultAsync();

            // Eng katta vaqtni qaytarish
            if (lastPickup == null && lastDelivery == null) return null;
            // If only one of the two has a time, that time is returned. For example, no pickups
            // and a delivery at 14:30 gives 14:30.
            if (lastPickup == null) return lastDelivery;
            if (lastDelivery == null) return lastPickup;
            // With pickup 10:00 and delivery 11:15 this returns 11:15; equal instants return the
            // delivery value.
            return lastPickup > lastDelivery ? lastPickup : lastDelivery;
        }
    }
}
