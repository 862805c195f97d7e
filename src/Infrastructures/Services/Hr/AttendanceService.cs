/*
 * Records a user's shift start and end as attendance rows and keeps the user's truck status in
 * step with them. PunchAsync is the single entry point: it first runs the stale-shift cleanup,
 * then looks for the user's latest attendance with no check-out time, checking that one out if
 * found and otherwise checking in. CheckIn refuses a shift that overlaps an existing one, inserts
 * the row, saves any photos and marks the truck Working. CheckOut validates the target row, stamps
 * the end time and odometer, saves photos and marks the truck Free. Both return the reloaded
 * attendance item with a success or error result.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Media;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr
{
    public partial class AttendanceService : IAttendanceService
    {
        private const double SHIFT_MAX_HOURS = 20;

        private const string STALE_CLOSE_BY_ORDER = "system-auto-close";
        private const string STALE_CLOSE_NO_EVIDENCE = "system-khong-can-cu";
        private readonly IRepository<Attendance> _attendanceRepository;
        private readonly IRepository<AttendanceMedia> _attendanceMediaRepository;
        private readonly IRepository<Media> _mediaRepository;
        private readonly IUnifiedMediaService _unifiedMediaService;
        private readonly IRepository<Truck> _truckRepository;
        private readonly IUserRepository<User> _userRepository;
        private readonly IRepository<OrderOps> _orderOpsRepository;
        private readonly IRepository<OrderTimeTrack> _orderTimeTrackRepository;
        private readonly IDbConnection _dbConnection;

        public AttendanceService(
            IRepository<Attendance> attendanceRepository,
            IRepository<AttendanceMedia> attendanceMediaRepository,
            IRepository<Media> mediaRepository,
            IUnifiedMediaService unifiedMediaService,
            IRepository<Truck> truckRepository,
            IUserRepository<User> userRepository,
            IRepository<OrderOps> orderOpsRepository,
            IRepository<OrderTimeTrack> orderTimeTrackRepository,
            IDbConnection dbConnection)
        {
            _attendanceRepository = attendanceRepository;
            _attendanceMediaRepository = attendanceMediaRepository;
            _mediaRepository = mediaRepository;
            _unifiedMediaService = unifiedMediaService;
            _truckRepository = truckRepository;
            _userRepository = userRepository;
            _orderOpsRepository = orderOpsRepository;
            _orderTimeTrackRepository = orderTimeTrackRepository;
            _dbConnection = dbConnection;
        }

        public async Task<CheckInOutResult> PunchAsync(CheckInOutModel model)
        {
            // This runs before the open-shift lookup, so the lookup sees the user's attendance
            // after the cleanup has run.
            await CloseStaleShiftsOfUserAsync(model.UserId);

            // If several rows are open, ordering by CheckInTime descending picks the most recently
            // started one as the shift to close.
            var existingAttendance = await _attendanceRepository.Query()
                .Where(a => a.UserId == model.UserId && a.CheckOutTime == null)
                .OrderByDescending(a => a.CheckInTime)
                .FirstOrDefaultAsync();

            if (existingAttendance != null)
            {
                // This writes the found Id into the caller's model, because CheckOut reads the
                // target row from model.AttendanceId rather than taking it as a parameter.
                model.AttendanceId = existingAttendance.Id;
                return await CheckOut(model);
            }
            return await CheckIn(model);
        }

        public async Task<CheckInOutResult> CheckIn(CheckInOutModel model)
        {
            var result = new CheckInOutResult();
            // One timestamp is reused for CheckInTime, CreatedTime, UpdatedTime and ActionTime, so
            // all four match exactly.
            var currentTime = DateTimeHelper.CurrentTime();

            // Không cho 2 ca chồng nhau: nếu user đã có ca giao khung giờ hiện tại → chặn.
            var overlapping = await FindOverlappingShiftAsync(model.UserId, currentTime, null, null, true);
            // When an overlapping shift is found, the method returns an error before anything is
            // written, and the message is built from that existing shift.
            if (overlapping != null)
            {
                result.Result = Result.Error;
                result.Message = BuildOverlapMessage(overlapping);
                return result;
            }

            var attendance = new Attendance
            {
                Id = Guid.NewGuid(),
                UserId = model.UserId,
                CheckInTime = currentTime,
                CheckInOdo = model.Odo,
                CreatedTime = currentTime,
                UpdatedTime = currentTime,
                CreatedBy = model.UpdatedBy,
                UpdatedBy = model.UpdatedBy,
                CreatedByUserName = model.UpdatedByUserName,
                UpdatedByUserName = model.UpdatedByUserName
            };

            // The row is inserted before the media is saved because the media model needs
            // attendance.Id to link the photos.
            await _attendanceRepository.InsertAsync(attendance);

            if (model.MediaFiles != null && model.MediaFiles.Any())
            {
                var mediaModel = new AttendanceMediaModel
                {
                    AttendanceId = attendance.Id,
                    Files = model.MediaFiles,
                    AttendanceMediaType = AttendanceMediaType.CheckInPhoto,
                    UpdatedBy = model.UpdatedBy,
                    UpdatedByUserName = model.UpdatedByUserName
                };

                var saveResults = await SaveAttendanceMediaAsync(mediaModel);
                // Only the first non-success result is reported; its Result and Message are copied
                // to the response as they are.
                var failedResult = saveResults.FirstOrDefault(r => r.Result != Result.Success);
                if (failedResult != null)
                {
                    result.Result = failedResult.Result;
                    result.Message = failedResult.Message;
                    // This early return also skips the truck status update and the reload below,
                    // so a media failure leaves the truck status unchanged.
                    return result;
                }
            }

            // The truck status is changed only after the row and all photos are saved
            // successfully.
            await UpdateUserTruckOperatingStatus(model.UserId, OperatingStatus.Working);
            // The item is reloaded by Id instead of being built from the local entity, so the
            // response reflects what was actually stored.
            var attendanceItem = await GetAttendanceItemById(attendance.Id);

            result.Result = Result.Success;
            result.Message = "Check-in thành công";
            result.Item = attendanceItem;
            result.ActionType = "CheckIn";
            result.ActionTime = currentTime;
            result.IsCheckIn = true;

            return result;
        }

        public async Task<CheckInOutResult> CheckOut(CheckInOutModel model)
        {
            var result = new CheckInOutResult();
            var currentTime = DateTimeHelper.CurrentTime();

            // PunchAsync always sets AttendanceId before calling this method, so this branch is
            // reached only by direct callers that leave it empty.
            if (!model.AttendanceId.HasValue)
            {
                result.Result = Result.Error;
                result.Message = "Không tìm thấy ID bản ghi chấm công";
                return result;
            }

            var attendance = await _attendanceRepository.Query()
                .FirstOrDefaultAsync(a => a.Id == model.AttendanceId.Value);

            if (attendance == null)
            {
                result.Result = Result.Error;
                result.Message = "Không tìm thấy bản ghi chấm công";
                return result;
            }

            // A row that already has a check-out time is rejected instead of being overwritten, so
            // repeating a check-out keeps the first end time and odometer.
            if (attendance.CheckOutTime.HasValue)
            {
                result.Result = Result.Error;
                result.Message = "Đã check-out trước đó";
                return result;
            }

            // The end time and odometer are saved before the photos, so a later media failure
            // returns an error while this update stays in place.
            attendance.CheckOutTime = currentTime;
            attendance.CheckOutOdo = model.Odo;
            await _attendanceRepository.UpdateAsync(attendance);


            if (model.MediaFiles != null && model.MediaFiles.Any())
            {
                // This mirrors the check-in media step, but the photos are tagged CheckOutPhoto so
                // the two sets can be told apart on the same attendance.
                var mediaModel = new AttendanceMediaModel
                {
                    AttendanceId = attendance.Id,
                    Files = model.MediaFiles,
                    AttendanceMediaType = AttendanceMediaType.CheckOutPhoto,
                    UpdatedBy = model.UpdatedBy,
                    UpdatedByUserName = model.UpdatedByUserName
                };

                var saveResults = await SaveAttendanceMediaAsync(mediaModel);
                var failedResult = saveResults.FirstOrDefault(r => r.Result != Result.Success);
                if (failedResult != null)
                {
                    result.Result = failedResult.Result;
                    result.Message = failedResult.Message;
                    return result;
                }
            }

            // The status update uses model.UserId, not attendance.UserId, so the truck updated
            // belongs to the user given in the request.
            await UpdateUserTruckOperatingStatus(model.UserId, OperatingStatus.Free);

            var attendanceItem = await GetAttendanceItemById(attendance.Id);

            result.Result = Result.Success;
            result.Message = "Check-out thành công";
            result.Item = attendanceItem;
            result.ActionType = "CheckOut";
            result.ActionTime = currentTime;
            // IsCheckIn and ActionType let the caller tell which branch PunchAsync took without
            // comparing messages.
            result.IsCheckIn = false;

            return result;
        }
    }
}
