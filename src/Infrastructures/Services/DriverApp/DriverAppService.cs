/*
 * Builds the mobile driver dashboard. A stored procedure supplies the base model, or an empty one
 * when it returns no row. Attendance details and then current-truck details are layered on top.
 * Each loader catches every exception, so a failure in either still returns the dashboard with
 * whatever was filled in. For the assigned truck, the latest odometer comes from either the user's
 * newest attendance record or the truck's newest activity record, whichever is more recent.
 */
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Soldevel.BackEnd.Infrastructures.DTO.Models.DriverApp;
using Soldevel.BackEnd.Infrastructures.Services.Hr;
using Soldevel.BackEnd.Infrastructures.Services.Trucks;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.DriverApp;

public class DriverAppService : IDriverAppService
{
    private readonly IDbConnection _dbConnection;
    private readonly IAttendanceService _attendanceService;
    private readonly ITruckActivityService _truckActivityService;
    private readonly IRepository<Lada.Framework.Data.Domains.Hr.Attendance> _attendanceRepository;
    private readonly IRepository<Lada.Framework.Data.Domains.Trucks.TruckActivity> _truckActivityRepository;

    public DriverAppService(
        IDbConnection dbConnection,
        IAttendanceService attendanceService,
        ITruckActivityService truckActivityService,
        IRepository<Lada.Framework.Data.Domains.Hr.Attendance> attendanceRepository,
        IRepository<Lada.Framework.Data.Domains.Trucks.TruckActivity> truckActivityRepository)
    {
        _dbConnection = dbConnection;
        _attendanceService = attendanceService;
        _truckActivityService = truckActivityService;
        _attendanceRepository = attendanceRepository;
        _truckActivityRepository = truckActivityRepository;
    }

    /// <summary>
    /// Both loaders mutate the same model in place and only write fields when they find data, so
    /// values from the procedure stay in place otherwise.
    /// </summary>
    public async Task<DashboardModel> GetDashboard(int userId)
    {
        // 從 SP 取主要資料
        var dashboard = await _dbConnection.QueryFirstOrDefaultAsync<DashboardModel>(
            "MobileApp_Driver_GetDashboard",
            new { UserId = userId },
            commandType: CommandType.StoredProcedure) ?? new DashboardModel();

        // 載入出勤資訊
        await LoadAttendanceInfo(dashboard, userId);

        // 載入目前車輛資訊
        await LoadCurrentTruckInfo(dashboard, userId);

        return dashboard;
    }

    private async Task LoadAttendanceInfo(DashboardModel dashboard, int userId)
    {
        try
        {
            var currentAttendance = await _attendanceService.GetCurrentAttendance(userId);
            // With no current attendance, the check-in and check-out flags keep their procedure or
            // default values.
            if (currentAttendance != null)
            {
                dashboard.CurrentAttendance = currentAttendance;
                dashboard.HasCheckedInToday = true;
                dashboard.TodayCheckInTime = currentAttendance.CheckInTime;
                dashboard.TodayCheckInOdo = currentAttendance.CheckInOdo;

                // Check-out counts as done only when the check-out time string is non-empty. A
                // check-in without a check-out leaves the check-out fields untouched.
                if (!string.IsNullOrEmpty(currentAttendance.CheckOutTime))
                {
                    dashboard.HasCheckedOutToday = true;
                    dashboard.TodayCheckOutTime = currentAttendance.CheckOutTime;
                    dashboard.TodayCheckOutOdo = currentAttendance.CheckOutOdo;
                }
            }
        }
        catch (System.Exception)
        {
            // 忽略出勤資訊載入失敗
        }
    }

    private async Task LoadCurrentTruckInfo(DashboardModel dashboard, int userId)
    {
        try
        {
            var truckResult = await _truckActivityService.GetCurrentUserTruck(userId);
            // A null result, null Items or an empty list all skip the truck fields. With several
            // items, only the first is used as the current truck.
            if (truckResult?.Items?.Any() == true)
            {
                var truck = truckResult.Items.First();
                dashboard.CurrentTruck = truck;
                dashboard.HasAssignedTruck = true;
                dashboard.CurrentTruckLicensePlate = truck.LicensePlate;
                dashboard.CurrentTruckAgencyName = truck.AgencyName;

                // 載入最新里程
                dashboard.CurrentTruckLatestOdo = await GetLatestTruckOdo(truck.Id, userId);
            }
        }
        catch (System.Exception)
        {
            // 忽略車輛資訊載入失敗
        }
    }

    private async Task<int?> GetLatestTruckOdo(int truckId, int userId)
    {
        try
        {
            // 優先從出勤記錄取得最新里程
            var todayAttendance = await _attendanceRepository
                .Query()
                .Where(a => a.UserId == userId)
                .OrderByDescending(a => a.CheckOutTime ?? a.CheckInTime)
                .FirstOrDefaultAsync();

            // Prefers the check-out reading and falls back to check-in, so this may be null.
            var odoFromAttendance = todayAttendance?.CheckOutOdo ?? todayAttendance?.CheckInOdo;

            // 再檢查車輛動態表
            var latestActivity = await _truckActivityRepository
                .Query()
                .Where(ta => ta.TruckId == truckId && ta.CurrentOdo != null)
                .OrderByDescending(ta => ta.CreatedTime)
                .Select(ta => new { ta.CurrentOdo, ta.CreatedTime })
                .FirstOrDefaultAsync();

            // The attendance reading counts only when it is newer than this truck's latest activity
            // reading: taking the truck over records one, so an older attendance may belong to
            // another truck the user drove, or predate newer readings of this truck.
            var attendanceTime = todayAttendance?.CheckOutTime ?? todayAttendance?.CheckInTime;
            // With no attendance record, attendanceTime is null, the comparison is false, and the
            // activity reading wins. For example, an attendance check-out at 10:00 against
            // activity at 09:00 returns the attendance odometer. If both are missing, the method
            // returns null.
            return latestActivity == null || attendanceTime > latestActivity.CreatedTime
                ? odoFromAttendance
                : latestActivity.CurrentOdo;
        }
        catch (System.Exception)
        {
            // Any query failure yields no latest odometer rather than failing the truck section.
            return null;
        }
    }
}
