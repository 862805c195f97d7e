/*
 * Holds a driver dashboard snapshot: order counts by kind and stage, fee and collection totals,
 * today's attendance state and the assigned truck. Next to the nested AttendanceItem and
 * TruckItem, flat fields hold check-in and check-out times and odometer readings, plus the truck's
 * plate, agency and latest odometer. These nullable fields stay null when unset.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.DriverApp;

public class DashboardModel
{
    public int TotalPickupOrders { get; set; }
    public int TotalDeliveryOrders { get; set; }
    public int TotalReturnOrders { get; set; }

    public int PickingupOrders { get; set; }
    public int DeliveryingOrders { get; set; }
    public int PickedupOrders { get; set; }
    public int DeliveredOrders { get; set; }
    public int ReturningOrders { get; set; }
    public int ReturnedOrders { get; set; }

    public decimal TotalSourceFee { get; set; }
    public decimal TotalDestFee { get; set; }
    public decimal TotalCollectAmount { get; set; }

    public AttendanceItem? CurrentAttendance { get; set; }

    public bool HasCheckedInToday { get; set; }
    public bool HasCheckedOutToday { get; set; }

    /// <summary>
    /// The times are strings rather than DateTime, so whoever fills them decides the format.
    /// </summary>
    public string? TodayCheckInTime { get; set; }
    public string? TodayCheckOutTime { get; set; }

    public int? TodayCheckInOdo { get; set; }
    public int? TodayCheckOutOdo { get; set; }

    public TruckItem? CurrentTruck { get; set; }

    public bool HasAssignedTruck { get; set; }
    public string? CurrentTruckLicensePlate { get; set; }
    public string? CurrentTruckAgencyName { get; set; }
    public int? CurrentTruckLatestOdo { get; set; }
}
