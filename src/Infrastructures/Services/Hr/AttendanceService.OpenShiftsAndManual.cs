/*
 * Handles a user's open shifts and manual attendance records. It finds the user's current open
 * shift, suggests a checkout time from order activity, checks for overlapping shifts, closes
 * shifts left open longer than SHIFT_MAX_HOURS, saves check-in and check-out photos, and creates
 * or edits records by hand. Checkout suggestion and stale-shift closing both use
 * GetShiftInferenceUpperBoundAsync to limit the search window, then
 * GetLatestOrderActivityTimeAsync to find the last activity inside that window. CheckOverlapAsync
 * and CreateOrUpdateManualAsync share FindOverlappingShiftAsync and BuildOverlapMessage, so
 * overlaps are detected and worded the same way in both. Every time stamp comes from
 * DateTimeHelper.CurrentTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Hr;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr
{
    public partial class AttendanceService : IAttendanceService
    {
        /// <summary>
        /// Only the newest open shift is examined, so an older open shift never shows up here. A
        /// stale newest shift is hidden, not closed, and closing is left to the stale-shift methods
        /// below. The returned item is built by GetAttendanceItemById from the shift's Id.
        /// </summary>
        public async Task<AttendanceItem> GetCurrentAttendance(int userId)
        {
            // Tìm ca mở GẦN NHẤT của user.
            // Nếu khoảng hở từ CheckInTime đến bây giờ vượt ngưỡng 20 giờ → trả null (xem là stale).
            var now = DateTimeHelper.CurrentTime();
            var currentShift = await _attendanceRepository.Query()
                .Include(a => a.User)
                .Include(a => a.AttendanceMedias)
                    .ThenInclude(am => am.Media)
                .Where(a => a.UserId == userId && a.CheckOutTime == null)
                .OrderByDescending(a => a.CheckInTime)
                .FirstOrDefaultAsync();

            if (currentShift == null)
                return null;

            // The comparison is strict, so a shift exactly SHIFT_MAX_HOURS old is still returned.
            // Example: if SHIFT_MAX_HOURS were 20, a check-in at 08:00 checked at 06:00 the next
            // day is 22 hours old, so null is returned.
            var elapsedHours = (now - currentShift.CheckInTime).TotalHours;
            if (elapsedHours > SHIFT_MAX_HOURS)
            {
                return null;
            }

            return await GetAttendanceItemById(currentShift.Id);
        }

        public async Task<SuggestCheckOutTimeResult> SuggestCheckOutTimeAsync(int userId, DateTimeOffset checkInTime)
        {
            var result = new SuggestCheckOutTimeResult();

            // A non-positive user id returns early without a database query, and SuggestedTime
            // keeps its default value.
            if (userId <= 0)
            {
                result.HasData = false;
                return result;
            }

            // HasData = false khi không có hoạt động trong ca.
            var tranTheoNguong = await GetShiftInferenceUpperBoundAsync(userId, checkInTime);
            // The suggestion is the latest order activity between check-in and the upper bound. An
            // activity at or before check-in counts as no data, so a suggested checkout is always
            // later than checkInTime.
            var suggestedTime = await GetLatestOrderActivityTimeAsync(userId, checkInTime, tranTheoNguong);
            if (!suggestedTime.HasValue || suggestedTime.Value <= checkInTime)
            {
                result.HasData = false;
                return result;
            }

            result.HasData = true;
            result.SuggestedTime = suggestedTime;
            return result;
        }

        public async Task<AttendanceOverlapResult> CheckOverlapAsync(int userId, DateTimeOffset? checkInTime, DateTimeOffset? checkOutTime, Guid? excludeId)
        {
            var result = new AttendanceOverlapResult();

            // A non-positive user id, or no times at all, returns the default result, in which
            // HasOverlap has not been set.
            if (userId <= 0 || (!checkInTime.HasValue && !checkOutTime.HasValue))
            {
                return result;
            }

            // When only a checkout time is given, it serves as the start of the range.
            // CreateOrUpdateManualAsync applies the same rule, so this check matches what manual
            // creation would store.
            var start = checkInTime ?? checkOutTime!.Value;

            // checkOutTime is passed through even when null, so FindOverlappingShiftAsync decides
            // how an open-ended range is handled. excludeId lets an edited record skip itself.
            var overlap = await FindOverlappingShiftAsync(userId, start, checkOutTime, excludeId);
            if (overlap != null)
            {
                result.HasOverlap = true;
                // The overlap's times are returned alongside the message, so the caller can show
                // the conflicting range.
                result.Message = BuildOverlapMessage(overlap);
                result.OverlapCheckInTime = overlap.CheckInTime;
                result.OverlapCheckOutTime = overlap.CheckOutTime;
            }

            return result;
        }

        /// <summary>
        /// Updates the status of the first truck whose CurrentDriverId is this user. When no truck
        /// matches, nothing changes. Any exception is swallowed, so callers cannot tell whether the
        /// update happened.
        /// </summary>
        private async Task UpdateUserTruckOperatingStatus(int userId, OperatingStatus operatingStatus)
        {
            try
            {
                var userTruck = await _truckRepository.Query()
                    .FirstOrDefaultAsync(t => t.CurrentDriverId == userId);

                if (userTruck != null)
                {
                    userTruck.OperatingStatus = operatingStatus;
                    await _truckRepository.UpdateAsync(userTruck);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the point where the search for shift evidence stops: the user's next check-in if
        /// it falls before shiftStart plus SHIFT_MAX_HOURS, otherwise that hard limit. Example with
        /// SHIFT_MAX_HOURS 20 and a start at 08:00: a next check-in at 18:00 gives 18:00, while a
        /// next check-in at 06:00 the following day gives 04:00.
        /// </summary>
        private async Task<DateTimeOffset> GetShiftInferenceUpperBoundAsync(int userId, DateTimeOffset shiftStart, Guid? excludeId = null)
        {
            var hardThreshold = shiftStart.AddHours(SHIFT_MAX_HOURS);

            // The strict "greater than" ignores any record that starts at exactly shiftStart.
            // excludeId removes one more record by Id from the candidates.
            var nextShiftStart = await _attendanceRepository.Query()
                .Where(a => a.UserId == userId
                    && a.CheckInTime > shiftStart
                    && (excludeId == null || a.Id != excludeId.Value))
                .OrderBy(a => a.CheckInTime)
                .Select(a => (DateTimeOffset?)a.CheckInTime)
                .FirstOrDefaultAsync();

            // A next shift that starts exactly at the hard limit produces the same value on either
            // branch, so the strict comparison does not change the result.
            return nextShiftStart.HasValue && nextShiftStart.Value < hardThreshold
                ? nextShiftStart.Value
                : hardThreshold;
        }

        /// <summary>
        /// Tự động đóng ca mở quá ngưỡng 20 giờ.
        /// Tìm hoạt động đơn hàng cuối của user trong (CheckInTime, nextShiftStart ?? CheckInTime+20h)
        /// → nếu có thì đóng ca tại thời điểm đó và trả true, nếu không thì trả false.
        /// </summary>
        private async Task<bool> AutoCloseStaleShiftAsync(Attendance staleShift)
        {
            // The shift's own Id is passed as excludeId, so it is never mistaken for the following
            // shift.
            var upperBound = await GetShiftInferenceUpperBoundAsync(staleShift.UserId, staleShift.CheckInTime, staleShift.Id);
            var lastActivity = await GetLatestOrderActivityTimeAsync(staleShift.UserId, staleShift.CheckInTime, upperBound);
            // When there is no activity after check-in, the entity is left untouched and false is
            // returned, which lets CloseStaleShiftAsync apply its fallback.
            if (!lastActivity.HasValue || lastActivity.Value <= staleShift.CheckInTime)
            {
                return false;
            }

            var now = DateTimeHelper.CurrentTime();
            // The shift closes at the last activity time, not at the current time.
            // UpdatedByUserName is set to STALE_CLOSE_BY_ORDER to mark a system closure, while
            // UpdatedBy is left as it was.
            staleShift.CheckOutTime = lastActivity.Value;
            staleShift.UpdatedTime = now;
            staleShift.UpdatedByUserName = STALE_CLOSE_BY_ORDER;
            await _attendanceRepository.UpdateAsync(staleShift);
            return true;
        }

        /// <summary>
        /// Always closes the shift: first from order evidence, and if there is none, at its own
        /// check-in time.
        /// </summary>
        private async Task CloseStaleShiftAsync(Attendance staleShift)
        {
            var closed = await AutoCloseStaleShiftAsync(staleShift);
            if (!closed)
            {
                // Bước 2: ca bỏ ngỏ không có hoạt động → đóng tại CheckInTime (0 giờ).
                var now = DateTimeHelper.CurrentTime();
                // Setting checkout equal to check-in records a zero-length shift instead of
                // inventing hours. STALE_CLOSE_NO_EVIDENCE tells these apart from closures based
                // on orders.
                staleShift.CheckOutTime = staleShift.CheckInTime;
                staleShift.UpdatedTime = now;
                staleShift.UpdatedByUserName = STALE_CLOSE_NO_EVIDENCE;
                await _attendanceRepository.UpdateAsync(staleShift);
            }
        }

        /// <summary>
        /// Closes every open shift of one user that started more than SHIFT_MAX_HOURS ago, oldest
        /// first. Each shift passes through CloseStaleShiftAsync, which always assigns a checkout,
        /// so the returned count equals the number of shifts closed unless an update throws.
        /// </summary>
        private async Task<int> CloseStaleShiftsOfUserAsync(int userId)
        {
            var threshold = DateTimeHelper.CurrentTime().AddHours(-SHIFT_MAX_HOURS);
            var staleShifts = await _attendanceRepository.Query()
                .Where(a => a.UserId == userId
                    && a.CheckOutTime == null
                    && a.CheckInTime < threshold)
                .OrderBy(a => a.CheckInTime)
                .ToListAsync();

            foreach (var staleShift in staleShifts)
            {
                await CloseStaleShiftAsync(staleShift);
            }

            return staleShifts.Count;
        }

        /// <summary>
        /// Closes stale shifts (CheckOutTime == null && CheckInTime < now-20h) across all users
        /// where order activity gives a close time. Returns the number of shifts closed.
        /// </summary>
        public async Task<int> CloseStaleShiftsAsync()
        {
            // This cutoff applies to CheckInTime: only shifts that started before now minus
            // SHIFT_MAX_HOURS qualify.
            var upperBound = DateTimeHelper.CurrentTime().AddHours(-SHIFT_MAX_HOURS);
            // Unlike the per-user version, there is no fallback here. Shifts without order
            // activity stay open, are not counted, and are selected again on the next call.
            var staleShifts = await _attendanceRepository.Query()
                .Where(a => a.CheckOutTime == null && a.CheckInTime < upperBound)
                .ToListAsync();

            int closedCount = 0;
            foreach (var staleShift in staleShifts)
            {
                var closed = await AutoCloseStaleShiftAsync(staleShift);
                if (closed) closedCount++;
            }

            return closedCount;
        }

        /// <summary>
        /// The date parts of the DateTimeOffset values are compared in their own offsets. Example:
        /// check-in at 22:00 on day D and checkout at 06:00 on D+1 give the range message, while
        /// the same-day or null checkout cases give the single-date message.
        /// </summary>
        private static string BuildOverlapMessage(Attendance overlap)
        {
            // Khi CheckOutTime null hoặc cùng ngày với CheckInTime thì chỉ hiển thị một ngày.
            var overlapEnd = overlap.CheckOutTime?.Date;
            if (overlapEnd.HasValue && overlapEnd.Value != overlap.CheckInTime.Date)
            {
                return $"Nhân viên đã có chấm công từ ngày {overlap.CheckInTime:dd/MM/yyyy} " +
                       $"đến {overlap.CheckOutTime!.Value:dd/MM/yyyy}";
            }
            return $"Nhân viên đã có chấm công ngày {overlap.CheckInTime:dd/MM/yyyy}";
        }


        /// <summary>
        /// Saves each uploaded file as a Media row plus an AttendanceMedia link and returns one
        /// result per file, in input order. A null or empty list returns an empty list. A failing
        /// file records an Error and the loop moves on to the next file. Rows already inserted stay
        /// in place if a later step fails.
        /// </summary>
        private async Task<List<Soldevel.BackEnd.Infrastructures.DTO.Results.Media.SaveMediaResult>> SaveAttendanceMediaAsync(AttendanceMediaModel model)
        {
            var results = new List<Soldevel.BackEnd.Infrastructures.DTO.Results.Media.SaveMediaResult>();

            if (model.Files == null || !model.Files.Any())
                return results;

            try
            {
                var currentTime = DateTimeHelper.CurrentTime();

                for (int i = 0; i < model.Files.Count; i++)
                {
                    var file = model.Files[i];
                    var saveResult = new Soldevel.BackEnd.Infrastructures.DTO.Results.Media.SaveMediaResult
                    {
                        InputFilename = file.FileName,
                        Result = Lada.Framework.DTO.Result.Success
                    };

                    try
                    {
                        // Images are processed as ImageType.Origin, and a result other than
                        // Success skips both inserts for that file.
                        var processResult = await _unifiedMediaService.ProcessImageAsync(file, ImageType.Origin);

                        if (processResult.Result == Lada.Framework.DTO.Result.Success)
                        {
                            // Create Media entity
                            var media = new Media
                            {
                                Id = Guid.NewGuid(),
                                SystemPath = processResult.SystemPath,
                                AltText = $"Ảnh chấm công {(model.AttendanceMediaType == AttendanceMediaType.CheckIn ? "vào" : "ra")}",
                                Caption = $"Ảnh chấm công {(model.AttendanceMediaType == AttendanceMediaType.CheckIn ? "vào" : "ra")}",
                                DisplayOrder = i,
                                CreatedTime = currentTime,
                                UpdatedTime = currentTime,
                                CreatedBy = model.UpdatedBy,
                                CreatedByUserName = model.UpdatedByUserName,
                                UpdatedBy = model.UpdatedBy,
                                UpdatedByUserName = model.UpdatedByUserName
                            };

                            // The Media row is inserted first because the link row at 261 refers
                            // to media.Id, which was generated in memory at 245.
                            await _mediaRepository.InsertAsync(media);

                            // Create AttendanceMedia link
                            var attendanceMedia = new AttendanceMedia
                            {
                                AttendanceId = model.AttendanceId,
                                MediaId = media.Id,
                                Type = model.AttendanceMediaType,
                                CreatedTime = currentTime,
                                UpdatedTime = currentTime,
                                CreatedBy = model.UpdatedBy,
                                CreatedByUserName = model.UpdatedByUserName,
                                UpdatedBy = model.UpdatedBy,
                                UpdatedByUserName = model.UpdatedByUserName
                            };

                            await _attendanceMediaRepository.InsertAsync(attendanceMedia);

                            saveResult.OutputFileName = processResult.SystemPath;
                            saveResult.Url = processResult.Url;
                            saveResult.Message = "Lưu ảnh chấm công thành công";
                        }
                        else
                        {
                            // The processor's own result and message are passed back, so the
                            // caller sees why that file was rejected.
                            saveResult.Result = processResult.Result;
                            saveResult.Message = processResult.Message;
                        }
                    }
                    catch (Exception fileEx)
                    {
                        saveResult.Result = Lada.Framework.DTO.Result.Error;
                        saveResult.Message = $"Lỗi xử lý file {file.FileName}: {fileEx.Message}";
                    }

                    results.Add(saveResult);
                }
            }
            catch (Exception ex)
            {
                // This entry has no InputFilename, so it reports a failure outside any single file
                // and is appended after any per-file results.
                results.Add(new Soldevel.BackEnd.Infrastructures.DTO.Results.Media.SaveMediaResult
                {
                    Result = Lada.Framework.DTO.Result.Error,
                    Message = $"Lỗi hệ thống khi lưu media: {ex.Message}"
                });
            }

            return results;
        }

        /// <summary>
        /// Checks the user, the presence of at least one time, and the time order before touching
        /// the database. A null Id creates a record and any other Id edits one. Every outcome is
        /// reported through Result and Message rather than by throwing.
        /// </summary>
        public async Task<Lada.Framework.DTO.BaseResult> CreateOrUpdateManualAsync(ManualAttendanceModel model)
        {
            var result = new Lada.Framework.DTO.BaseResult();

            if (model.UserId <= 0)
            {
                result.Result = Lada.Framework.DTO.Result.Warning;
                result.Message = "Vui lòng chọn nhân viên";
                return result;
            }

            // Cho phép check-in-only hoặc check-out-only.
            if (model.CheckInTime == null && model.CheckOutTime == null)
            {
                result.Result = Lada.Framework.DTO.Result.Warning;
                result.Message = "Cần nhập ít nhất giờ vào hoặc giờ ra";
                return result;
            }

            // This pre-check only applies when both times are supplied. Edit mode repeats it after
            // merging with the stored values.
            if (model.CheckInTime != null && model.CheckOutTime != null
                && model.CheckOutTime.Value < model.CheckInTime.Value)
            {
                result.Result = Lada.Framework.DTO.Result.Warning;
                result.Message = "Giờ ra không được trước giờ vào";
                return result;
            }

            var currentTime = DateTimeHelper.CurrentTime();

            try
            {
                if (model.Id == null)
                {
                    // Create mode
                    var start = model.CheckInTime ?? model.CheckOutTime!.Value;
                    var overlap = await FindOverlappingShiftAsync(model.UserId, start, model.CheckOutTime);
                    if (overlap != null)
                    {
                        result.Result = Lada.Framework.DTO.Result.Warning;
                        result.Message = BuildOverlapMessage(overlap);
                        return result;
                    }

                    var attendance = new Attendance
                    {
                        UserId = model.UserId,
                        CheckInTime = model.CheckInTime ?? model.CheckOutTime!.Value,
                        CheckOutTime = model.CheckOutTime,
                        CheckInOdo = model.CheckInOdo ?? 0,
                        CheckOutOdo = model.CheckOutOdo,
                        CreatedTime = currentTime,
                        UpdatedTime = currentTime,
                        CreatedBy = model.UpdatedBy,
                        CreatedByUserName = model.UpdatedByUserName,
                        UpdatedBy = model.UpdatedBy,
                        UpdatedByUserName = model.UpdatedByUserName
                    };

                    await _attendanceRepository.InsertAsync(attendance);

                    result.Result = Lada.Framework.DTO.Result.Success;
                    result.Message = "Tạo chấm công thủ công thành công";
                    return result;
                }
                else
                {
                    // Edit mode
                    var attendance = await _attendanceRepository.Query()
                        .FirstOrDefaultAsync(a => a.Id == model.Id.Value);

                    if (attendance == null)
                    {
                        result.Result = Lada.Framework.DTO.Result.Warning;
                        result.Message = "Không tìm thấy bản ghi chấm công";
                        return result;
                    }

                    // This is a partial update: null fields keep their stored values, so a time or
                    // odometer reading cannot be cleared through this method.
                    if (model.CheckInTime != null)
                        attendance.CheckInTime = model.CheckInTime.Value;
                    if (model.CheckOutTime != null)
                        attendance.CheckOutTime = model.CheckOutTime.Value;
                    if (model.CheckInOdo != null)
                        attendance.CheckInOdo = model.CheckInOdo.Value;
                    if (model.CheckOutOdo != null)
                        attendance.CheckOutOdo = model.CheckOutOdo.Value;

                    // Re-validate after partial update
                    if (attendance.CheckOutTime != null
                        && attendance.CheckOutTime.Value < attendance.CheckInTime)
                    {
                        result.Result = Lada.Framework.DTO.Result.Warning;
                        result.Message = "Giờ ra không được trước giờ vào";
                        return result;
                    }

                    // Overlap check excluding itself
                    var overlap = await FindOverlappingShiftAsync(
                        attendance.UserId,
                        attendance.CheckInTime,
                        attendance.CheckOutTime,
                        excludeId: attendance.Id);
                    // The record's own Id is excluded, so editing a record does not report an
                    // overlap with itself.
                    if (overlap != null)
                    {
                        result.Result = Lada.Framework.DTO.Result.Warning;
                        result.Message = BuildOverlapMessage(overlap);
                        return result;
                    }

                    // Audit fields are set only on the success path, after every validation has
                    // passed.
                    attendance.UpdatedTime = currentTime;
                    attendance.UpdatedBy = model.UpdatedBy;
                    attendance.UpdatedByUserName = model.UpdatedByUserName;

                    await _attendanceRepository.UpdateAsync(attendance);

                    result.Result = Lada.Framework.DTO.Result.Success;
                    result.Message = "Cập nhật chấm công thành công";
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the queries or writes becomes an Error result that carries
                // the exception message.
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = $"Lỗi khi lưu chấm công: {ex.Message}";
                return result;
            }
        }
    }
}
