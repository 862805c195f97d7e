/*
 * Runs the whole life of an employee leave request and keeps the yearly leave balances in step
 * with it. A new request is checked, then created as Pending if the requester has a manager in
 * their preferences, or as ManagerApproved if not, and its working-day count is added to the
 * matching balance's PendingDays. Manager actions move Pending requests to ManagerApproved or
 * ManagerRejected. HR actions move ManagerApproved requests to HrApproved or HrRejected, and both
 * kinds go through one shared approval routine. Rejection and cancellation take the request's days
 * back out of PendingDays, while HR approval moves them from PendingDays to UsedDays. The balance
 * row for a request is found by user, leave type and the year of the request's FromDate.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr
{
    /// <summary>
    /// Holds no state beyond the injected repositories, so every read and write in each call goes
    /// through them.
    /// </summary>
    public class LeaveService : ILeaveService
    {
        private readonly IRepository<LeaveRequest> _leaveRequestRepo;
        private readonly IRepository<EmployeeLeaveBalance> _balanceRepo;
        private readonly IRepository<LeaveType> _leaveTypeRepo;
        private readonly IRepository<Holiday> _holidayRepo;
        /// <summary>
        /// Gives each user's ManagerId, which decides whether a new request must pass a manager
        /// before HR.
        /// </summary>
        private readonly IRepository<Lada.Framework.Data.Domains.Identity.UserPreference> _userPrefRepo;
        /// <summary>
        /// Used only to look up manager and HR approver full names when a user lists their own
        /// requests.
        /// </summary>
        private readonly IUserRepository<Lada.Framework.Data.Domains.Identity.User> _userRepo;

        public LeaveService(
            IRepository<LeaveRequest> leaveRequestRepo,
            IRepository<EmployeeLeaveBalance> balanceRepo,
            IRepository<LeaveType> leaveTypeRepo,
            IRepository<Holiday> holidayRepo,
            IRepository<Lada.Framework.Data.Domains.Identity.UserPreference> userPrefRepo,
            IUserRepository<Lada.Framework.Data.Domains.Identity.User> userRepo)
        {
            _leaveRequestRepo = leaveRequestRepo;
            _balanceRepo = balanceRepo;
            _leaveTypeRepo = leaveTypeRepo;
            _holidayRepo = holidayRepo;
            _userPrefRepo = userPrefRepo;
            _userRepo = userRepo;
        }

        /// <summary>
        /// Checks the request in a fixed order: dates, an active leave type, the attachment,
        /// working days, overlap, then balance. The first failure comes back as a Warning before
        /// anything is written. Only when every check passes does it raise PendingDays and insert
        /// the request.
        /// </summary>
        public async Task<BaseResult> CreateLeaveRequestAsync(CreateLeaveRequestModel model, CurrentUser currentUser)
        {
            var result = new BaseResult();
            try
            {
                // Validate dates
                if (model.ToDate < model.FromDate)
                {
                    // Reached only when ToDate is strictly earlier than FromDate, so equal dates
                    // pass and describe a one-day request.
                    result.Result = Lada.Framework.DTO.Result.Warning;
                    result.Message = "Ngày kết thúc phải sau ngày bắt đầu.";
                    return result;
                }

                // Validate leave type
                var leaveType = await _leaveTypeRepo.Query()
                    .FirstOrDefaultAsync(lt => lt.Id == model.LeaveTypeId && lt.IsActive && !lt.IsDeleted);
                // An inactive or soft-deleted type is treated the same as one that does not exist.
                if (leaveType == null)
                {
                    result.Result = Lada.Framework.DTO.Result.Warning;
                    result.Message = "Loại nghỉ phép không tồn tại hoặc đã bị vô hiệu hóa.";
                    return result;
                }

                // Validate attachment if required
                if (leaveType.RequiresAttachment && string.IsNullOrEmpty(model.AttachmentUrl))
                {
                    // This tests only for a null or empty URL. An attachment sent for a type that
                    // does not need one is simply stored.
                    result.Result = Lada.Framework.DTO.Result.Warning;
                    result.Message = $"Loại nghỉ phép \"{leaveType.Name}\" yêu cầu đính kèm giấy tờ.";
                    return result;
                }

                // Calculate working days
                var year = model.FromDate.Year;
                // Holidays are loaded for both the year of FromDate and the year of ToDate, so a
                // range running from late December into January sees the holidays of both years.
                var holidays = await _holidayRepo.Query()
                    .Where(h => !h.IsDeleted && (h.Year == year || h.Year == model.ToDate.Year))
                    .Select(h => h.Date)
                    .ToListAsync();
                // This count is stored as TotalDays, and it is the amount later moved between
                // PendingDays and UsedDays.
                var totalDays = CalculateWorkingDays(model.FromDate, model.ToDate, holidays);
                // A range made only of weekends and holidays counts zero; for example, a
                // Saturday-to-Sunday request is turned away here.
                if (totalDays <= 0)
                {
                    result.Result = Lada.Framework.DTO.Result.Warning;
                    result.Message = "Khoảng thời gian nghỉ không có ngày làm việc nào (toàn Lễ/Cuối tuần).";
                    return result;
                }

                // Check overlap
                var overlap = await _leaveRequestRepo.Query().AnyAsync(lr =>
                    lr.UserId == currentUser.UserId && !lr.IsDeleted &&
                    (lr.Status == LeaveRequestStatus.Pending || lr.Status == LeaveRequestStatus.ManagerApproved || lr.Status == LeaveRequestStatus.HrApproved) &&
                    lr.FromDate <= model.ToDate && lr.ToDate >= model.FromDate);
                // Only requests that are Pending, ManagerApproved or HrApproved count as
                // overlapping, so cancelled or rejected ones do not block. The date test includes
                // both ends, so a request ending on the day another starts counts as an overlap.
                if (overlap)
                {
                    result.Result = Lada.Framework.DTO.Result.Warning;
                    result.Message = "Khoảng thời gian nghỉ trùng với đơn nghỉ phép khác.";
                    return result;
                }

                // Check balance
                var balanceYear = model.FromDate.Year;
                // The balance row is chosen by the year of FromDate alone, so a range crossing
                // into the next year takes all its days from the first year's balance.
                var balance = await _balanceRepo.Query().FirstOrDefaultAsync(b =>
                    b.UserId == currentUser.UserId && b.LeaveTypeId == model.LeaveTypeId && b.Year == balanceYear && !b.IsDeleted);

                // Leave types without MaxDaysPerYear skip this check entirely. A balance row found
                // above still has its PendingDays raised further down.
                if (leaveType.MaxDaysPerYear.HasValue)
                {
                    // For a type with a yearly cap, having no balance row for that year stops the
                    // request.
                    if (balance == null)
                    {
                        result.Result = Lada.Framework.DTO.Result.Warning;
                        result.Message = "Bạn chưa được cấp phát quỹ phép cho loại này. Vui lòng liên hệ HR.";
                        return result;
                    }

                    // Example: 12 allocated plus 3 carried over, minus 4 used and 2 pending, gives
                    // 9 remaining.
                    var remaining = balance.TotalAllocatedDays + balance.CarriedOverDays - balance.UsedDays - balance.PendingDays;
                    // Chuyển phép: kiểm tra hạn chót
                    if (balance.CarriedOverDays > 0 && leaveType.CarryOverDeadlineMonth > 0)
                    {
                        var now = DateTime.Now;
                        // Once the server's current month is past CarryOverDeadlineMonth within
                        // the balance year, carried-over days drop out of the sum. With the
                        // figures above and a deadline month of 3, a request made in April sees 12
                        // - 4 - 2 = 6. The server clock is used here, not the request dates.
                        if (now.Month > leaveType.CarryOverDeadlineMonth && now.Year == balanceYear)
                        {
                            remaining = balance.TotalAllocatedDays - balance.UsedDays - balance.PendingDays;
                        }
                    }

                    // A request for exactly the remaining number of days passes.
                    if (remaining < totalDays)
                    {
                        result.Result = Lada.Framework.DTO.Result.Warning;
                        result.Message = $"Không đủ phép. Còn lại: {remaining} ngày, yêu cầu: {totalDays} ngày.";
                        return result;
                    }
                }

                // Check manager preference
                int? managerId = null;
                var pref = await _userPrefRepo.Query().FirstOrDefaultAsync(p => p.UserId == currentUser.UserId);
                // If there is no preference row, or its ManagerId is zero or less, managerId stays
                // null.
                if (pref?.ManagerId != null && pref.ManagerId > 0)
                    managerId = pref.ManagerId;

                // Without a manager, the request skips the manager step and lands straight in the
                // HR queue, which lists ManagerApproved requests.
                var status = managerId.HasValue ? LeaveRequestStatus.Pending : LeaveRequestStatus.ManagerApproved;

                // Create request
                var entity = new LeaveRequest
                {
                    Id = Guid.NewGuid(),
                    UserId = currentUser.UserId,
                    LeaveTypeId = model.LeaveTypeId,
                    FromDate = model.FromDate.Date,
                    ToDate = model.ToDate.Date,
                    TotalDays = totalDays,
                    Reason = model.Reason,
                    AttachmentUrl = model.AttachmentUrl,
                    Status = status,
                    ManagerId = managerId,
                    CreatedBy = currentUser.UserId,
                    CreatedByUserName = currentUser.UserName,
                    CreatedTime = DateTimeOffset.UtcNow
                };

                // Update pending balance
                if (balance != null)
                {
                    // Days are held as pending from the moment of creation, so the remaining-days
                    // check counts them against later requests. Cancellation or rejection gives
                    // them back, and HR approval turns them into used days.
                    balance.PendingDays += totalDays;
                    balance.UpdatedBy = currentUser.UserId;
                    balance.UpdatedByUserName = currentUser.UserName;
                    balance.UpdatedTime = DateTimeOffset.UtcNow;
                    await _balanceRepo.UpdateAsync(balance);
                }

                // The balance update is sent before the request is inserted.
                await _leaveRequestRepo.InsertAsync(entity);

                result.Result = Lada.Framework.DTO.Result.Success;
                result.Message = managerId.HasValue
                    ? "Đã gửi đơn nghỉ phép cho quản lý duyệt."
                    : "Đã gửi đơn nghỉ phép cho nhân sự duyệt.";
            }
            catch (DbUpdateConcurrencyException)
            {
                // A concurrency conflict raised while saving is reported as a Warning, so the
                // caller can try again, rather than as an Error.
                result.Result = Lada.Framework.DTO.Result.Warning;
                result.Message = "Có xung đột dữ liệu. Vui lòng thử lại.";
            }
            catch (Exception ex)
            {
                // Any other exception is caught, and its message goes back to the caller inside an
                // Error result.
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = "Lỗi hệ thống: " + ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Only the owner can cancel, because the lookup also filters on the caller's UserId;
        /// another user's request comes back as not found. Pending and ManagerApproved requests can
        /// be cancelled, but HrApproved, rejected or already cancelled ones cannot.
        /// </summary>
        public async Task<BaseResult> CancelLeaveRequestAsync(Guid id, CurrentUser currentUser)
        {
            var result = new BaseResult();
            try
            {
                var request = await _leaveRequestRepo.Query()
                    .FirstOrDefaultAsync(lr => lr.Id == id && lr.UserId == currentUser.UserId && !lr.IsDeleted);

                if (request == null)
                {
                    result.Result = Lada.Framework.DTO.Result.Warning;
                    result.Message = "Không tìm thấy đơn nghỉ phép.";
                    return result;
                }

                if (request.Status != LeaveRequestStatus.Pending && request.Status != LeaveRequestStatus.ManagerApproved)
                {
                    result.Result = Lada.Framework.DTO.Result.Warning;
                    result.Message = "Chỉ có thể hủy đơn đang chờ duyệt.";
                    return result;
                }

                request.Status = LeaveRequestStatus.Cancelled;
                request.UpdatedBy = currentUser.UserId;
                request.UpdatedByUserName = currentUser.UserName;
                request.UpdatedTime = DateTimeOffset.UtcNow;
                // The request is saved as Cancelled before its days are given back to the balance.
                await _leaveRequestRepo.UpdateAsync(request);

                // Return pending days
                var balance = await _balanceRepo.Query().FirstOrDefaultAsync(b =>
                    b.UserId == request.UserId && b.LeaveTypeId == request.LeaveTypeId && b.Year == request.FromDate.Year && !b.IsDeleted);
                if (balance != null)
                {
                    // Pending days are released but never go below zero; for example, 1 pending
                    // minus a 3-day request leaves 0.
                    balance.PendingDays = Math.Max(0, balance.PendingDays - request.TotalDays);
                    balance.UpdatedBy = currentUser.UserId;
                    balance.UpdatedByUserName = currentUser.UserName;
                    balance.UpdatedTime = DateTimeOffset.UtcNow;
                    await _balanceRepo.UpdateAsync(balance);
                }

                result.Result = Lada.Framework.DTO.Result.Success;
                result.Message = "Đã hủy đơn nghỉ phép.";
            }
            catch (Exception ex)
            {
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = "Lỗi hệ thống: " + ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Returns one user's non-deleted requests, newest first, with manager and HR approver
        /// names filled in from a single batched user query.
        /// </summary>
        public async Task<List<LeaveRequestItem>> GetMyLeaveRequestsAsync(int userId, int? year)
        {
            var query = _leaveRequestRepo.Query()
                .Include(lr => lr.LeaveType)
                .Where(lr => lr.UserId == userId && !lr.IsDeleted);

            // A request whose FromDate or ToDate falls in the year matches, so a range crossing
            // the year boundary shows up in both years' lists.
            if (year.HasValue)
                query = query.Where(lr => lr.FromDate.Year == year.Value || lr.ToDate.Year == year.Value);

            var list = await query.OrderByDescending(lr => lr.CreatedTime).ToListAsync();

            // Resolve user names for managers and HR approvers
            var allUserIds = list.Where(lr => lr.ManagerId.HasValue && lr.ManagerId.Value > 0).Select(lr => lr.ManagerId!.Value)
                .Union(list.Where(lr => lr.HrApproverUserId.HasValue && lr.HrApproverUserId.Value > 0).Select(lr => lr.HrApproverUserId!.Value))
                .Distinct().ToList();
            var userLookup = new Dictionary<int, string>();
            // Ids of zero or below are left out, and the user query runs only when at least one id
            // remains.
            if (allUserIds.Any())
            {
                var users = await _userRepo.Query().Where(u => allUserIds.Contains(u.Id)).Select(u => new { u.Id, u.FullName }).ToListAsync();
                foreach (var u in users) userLookup[u.Id] = u.FullName;
            }

            // A manager or approver id missing from the lookup gives a null name.
            return list.Select(r => new LeaveRequestItem
            {
                Id = r.Id,
                UserId = r.UserId,
                LeaveTypeId = r.LeaveTypeId,
                LeaveTypeName = r.LeaveType?.Name ?? "",
                FromDate = r.FromDate,
                ToDate = r.ToDate,
                TotalDays = r.TotalDays,
                Reason = r.Reason,
                AttachmentUrl = r.AttachmentUrl,
                Status = r.Status,
                StatusStr = r.Status.GetDescription(),
                ManagerId = r.ManagerId,
                ManagerName = r.ManagerId.HasValue ? userLookup!.GetValueOrDefault(r.ManagerId.Value) : null,
                ManagerNote = r.ManagerNote,
                ManagerActionAt = r.ManagerActionAt,
                HrApproverUserId = r.HrApproverUserId,
                HrApproverName = r.HrApproverUserId.HasValue ? userLookup!.GetValueOrDefault(r.HrApproverUserId.Value) : null,
                HrNote = r.HrNote,
                HrActionAt = r.HrActionAt,
                CreatedTime = r.CreatedTime.GetValueOrDefault()
            }).ToList();
        }

        /// <summary>
        /// Returns one row per leave type that has a balance for the user in that year, in the
        /// type's SortOrder. RemainingDays uses the same sum as the creation check, but it always
        /// counts carried-over days, whatever the deadline month.
        /// </summary>
        public async Task<List<LeaveBalanceItem>> GetMyLeaveBalancesAsync(int userId, int year)
        {
            var list = await _balanceRepo.Query()
                .Include(b => b.LeaveType)
                .Where(b => b.UserId == userId && b.Year == year && !b.IsDeleted)
                .OrderBy(b => b.LeaveType.SortOrder)
                .ToListAsync();

            return list.Select(b => new LeaveBalanceItem
            {
                Id = b.Id,
                UserId = b.UserId,
                LeaveTypeId = b.LeaveTypeId,
                LeaveTypeName = b.LeaveType?.Name ?? "",
                LeaveTypeCode = b.LeaveType?.Code ?? "",
                Year = b.Year,
                TotalAllocatedDays = b.TotalAllocatedDays,
                CarriedOverDays = b.CarriedOverDays,
                UsedDays = b.UsedDays,
                PendingDays = b.PendingDays,
                RemainingDays = b.TotalAllocatedDays + b.CarriedOverDays - b.UsedDays - b.PendingDays
            }).ToList();
        }

        /// <summary>
        /// Lists the Pending requests of one manager as a paged SmartTable result, mapped through
        /// MapToItem.
        /// </summary>
        public async Task<SmartTableResult<LeaveRequestItem>> GetPendingForManagerAsync(SmartTableParam param, int managerId)
        {
            var query = _leaveRequestRepo.Query()
                .Include(lr => lr.LeaveType)
                .Include(lr => lr.User)
                .Where(lr => lr.ManagerId == managerId && lr.Status == LeaveRequestStatus.Pending && !lr.IsDeleted);

            // Any sort the client sent is replaced, so these lists are always newest first.
            param.Sort = new Sort { Predicate = "CreatedTime", Reverse = true };
            return await query.ToSmartTableResultAsync(param, MapToItem);
        }

        /// <summary>
        /// Each of the four approve and reject entry points hands off to ProcessApproval, and they
        /// differ only in the two flags.
        /// </summary>
        public async Task<BaseResult> ManagerApproveAsync(LeaveApprovalModel model, CurrentUser currentUser)
            => await ProcessApproval(model, currentUser, isManager: true, isApprove: true);

        public async Task<BaseResult> ManagerRejectAsync(LeaveApprovalModel model, CurrentUser currentUser)
            => await ProcessApproval(model, currentUser, isManager: true, isApprove: false);

        /// <summary>
        /// The HR queue is every ManagerApproved request, whoever the manager is.
        /// </summary>
        public async Task<SmartTableResult<LeaveRequestItem>> GetPendingForHrAsync(SmartTableParam param)
        {
            var query = _leaveRequestRepo.Query()
                .Include(lr => lr.LeaveType)
                .Include(lr => lr.User)
                .Where(lr => lr.Status == LeaveRequestStatus.ManagerApproved && !lr.IsDeleted);

            param.Sort = new Sort { Predicate = "CreatedTime", Reverse = true };
            return await query.ToSmartTableResultAsync(param, MapToItem);
        }

        public async Task<SmartTableResult<LeaveRequestItem>> SearchAllAsync(SmartTableParam param)
        {
            var query = _leaveRequestRepo.Query()
                .Include(lr => lr.LeaveType)
                .Include(lr => lr.User)
                .Where(lr => !lr.IsDeleted);

            // PredicateObject is read dynamically. Status, UserId and Year are each applied only
            // when present, and together they narrow the query with AND.
            if (param.Search.PredicateObject is { })
            {
                dynamic filter = param.Search.PredicateObject;
                // Filter by status
                if (filter.Status != null)
                {
                    // The status filter is converted through int to the enum, so it has to arrive
                    // as a number.
                    var status = (LeaveRequestStatus)(int)filter.Status;
                    query = query.Where(lr => lr.Status == status);
                }
                // Filter by userId
                if (filter.UserId != null)
                {
                    int userId = filter.UserId;
                    query = query.Where(lr => lr.UserId == userId);
                }
                // Filter by year
                if (filter.Year != null)
                {
                    // Here the year matches FromDate only, unlike GetMyLeaveRequestsAsync, which
                    // also matches ToDate.
                    int year = filter.Year;
                    query = query.Where(lr => lr.FromDate.Year == year);
                }
            }

            param.Sort = new Sort { Predicate = "CreatedTime", Reverse = true };
            return await query.ToSmartTableResultAsync(param, MapToItem);
        }

        public async Task<BaseResult> HrApproveAsync(LeaveApprovalModel model, CurrentUser currentUser)
            => await ProcessApproval(model, currentUser, isManager: false, isApprove: true);

        public async Task<BaseResult> HrRejectAsync(LeaveApprovalModel model, CurrentUser currentUser)
            => await ProcessApproval(model, currentUser, isManager: false, isApprove: false);

        /// <summary>
        /// Loads the request by Id alone, checks that its status fits the acting role, records the
        /// actor's note and time, and sets the new status. It then adjusts the balance and saves
        /// the request once at the end. A failed check returns a Warning before anything is
        /// written.
        /// </summary>
        private async Task<BaseResult> ProcessApproval(LeaveApprovalModel model, CurrentUser currentUser, bool isManager, bool isApprove)
        {
            var result = new BaseResult();
            try
            {
                var request = await _leaveRequestRepo.Query().FirstOrDefaultAsync(lr => lr.Id == model.Id && !lr.IsDeleted);
                if (request == null)
                {
                    result.Result = Lada.Framework.DTO.Result.Warning;
                    result.Message = "Không tìm thấy đơn nghỉ phép.";
                    return result;
                }

                if (isManager)
                {
                    if (request.Status != LeaveRequestStatus.Pending)
                    {
                        result.Result = Lada.Framework.DTO.Result.Warning;
                        result.Message = "Đơn này không ở trạng thái chờ quản lý duyệt.";
                        return result;
                    }
                    // Only the manager stored on the request may act. Because this compares a
                    // nullable id with the caller's id, a request with no ManagerId never matches.
                    if (request.ManagerId != currentUser.UserId)
                    {
                        result.Result = Lada.Framework.DTO.Result.Warning;
                        result.Message = "Bạn không phải quản lý trực tiếp của nhân viên này.";
                        return result;
                    }
                    request.ManagerNote = model.Note;
                    request.ManagerActionAt = DateTimeOffset.UtcNow;

                    if (isApprove)
                    {
                        request.Status = LeaveRequestStatus.ManagerApproved;
                        result.Message = "Đã duyệt và chuyển sang nhân sự.";
                    }
                    else
                    {
                        request.Status = LeaveRequestStatus.ManagerRejected;
                        result.Message = "Đã từ chối đơn nghỉ phép.";
                        // Rejected days go back to the balance before the request's own update is
                        // saved below.
                        await ReturnPendingDays(request, currentUser);
                    }
                }
                else
                {
                    // Nothing here ties the HR actor to the request. The caller is recorded as
                    // HrApproverUserId on either outcome.
                    if (request.Status != LeaveRequestStatus.ManagerApproved)
                    {
                        result.Result = Lada.Framework.DTO.Result.Warning;
                        result.Message = "Đơn này không ở trạng thái chờ nhân sự duyệt.";
                        return result;
                    }
                    request.HrApproverUserId = currentUser.UserId;
                    request.HrNote = model.Note;
                    request.HrActionAt = DateTimeOffset.UtcNow;

                    if (isApprove)
                    {
                        request.Status = LeaveRequestStatus.HrApproved;
                        result.Message = "Đã duyệt đơn nghỉ phép.";
                        // Move pending → used
                        var balance = await _balanceRepo.Query().FirstOrDefaultAsync(b =>
                            b.UserId == request.UserId && b.LeaveTypeId == request.LeaveTypeId && b.Year == request.FromDate.Year && !b.IsDeleted);
                        if (balance != null)
                        {
                            // Example: 5 pending and 3 used, with a 2-day request, become 3
                            // pending and 5 used. Pending stops at zero, while used always grows
                            // by the full TotalDays.
                            balance.PendingDays = Math.Max(0, balance.PendingDays - request.TotalDays);
                            balance.UsedDays += request.TotalDays;
                            balance.UpdatedBy = currentUser.UserId;
                            balance.UpdatedByUserName = currentUser.UserName;
                            balance.UpdatedTime = DateTimeOffset.UtcNow;
                            await _balanceRepo.UpdateAsync(balance);
                        }
                    }
                    else
                    {
                        request.Status = LeaveRequestStatus.HrRejected;
                        result.Message = "Đã từ chối đơn nghỉ phép.";
                        await ReturnPendingDays(request, currentUser);
                    }
                }

                // The audit fields and the single request update apply to all four outcomes.
                request.UpdatedBy = currentUser.UserId;
                request.UpdatedByUserName = currentUser.UserName;
                request.UpdatedTime = DateTimeOffset.UtcNow;
                await _leaveRequestRepo.UpdateAsync(request);

                result.Result = Lada.Framework.DTO.Result.Success;
            }
            catch (DbUpdateConcurrencyException)
            {
                result.Result = Lada.Framework.DTO.Result.Warning;
                result.Message = "Có xung đột dữ liệu. Vui lòng thử lại.";
            }
            catch (Exception ex)
            {
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = "Lỗi hệ thống: " + ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Used by both rejection paths and does the same release as CancelLeaveRequestAsync. It
        /// does nothing when no balance row exists for the user, type and FromDate year.
        /// </summary>
        private async Task ReturnPendingDays(LeaveRequest request, CurrentUser currentUser)
        {
            var balance = await _balanceRepo.Query().FirstOrDefaultAsync(b =>
                b.UserId == request.UserId && b.LeaveTypeId == request.LeaveTypeId && b.Year == request.FromDate.Year && !b.IsDeleted);
            if (balance != null)
            {
                balance.PendingDays = Math.Max(0, balance.PendingDays - request.TotalDays);
                balance.UpdatedBy = currentUser.UserId;
                balance.UpdatedByUserName = currentUser.UserName;
                balance.UpdatedTime = DateTimeOffset.UtcNow;
                await _balanceRepo.UpdateAsync(balance);
            }
        }

        /// <summary>
        /// Counts each calendar day from fromDate to toDate, both included and ignoring times, that
        /// is not a Saturday, a Sunday or a holiday date. Example: Friday to Tuesday with Monday a
        /// holiday counts Friday and Tuesday, giving 2. If toDate is before fromDate, the loop
        /// never runs and the result is 0.
        /// </summary>
        public int CalculateWorkingDays(DateTime fromDate, DateTime toDate, List<DateTime> holidays)
        {
            int workingDays = 0;
            var current = fromDate.Date;
            while (current <= toDate.Date)
            {
                // Each day is checked against the holiday list by scanning it and comparing date
                // parts only.
                if (current.DayOfWeek != DayOfWeek.Saturday && current.DayOfWeek != DayOfWeek.Sunday
                    && !holidays.Any(h => h.Date == current.Date))
                {
                    workingDays++;
                }
                current = current.AddDays(1);
            }
            return workingDays;
        }

        /// <summary>
        /// Builds the rows for the SmartTable lists. Unlike GetMyLeaveRequestsAsync, it fills the
        /// requester's names from the included User and does not set manager or HR approver names.
        /// A missing CreatedTime becomes the default DateTimeOffset.
        /// </summary>
        private LeaveRequestItem MapToItem(LeaveRequest r) => new()
        {
            Id = r.Id,
            UserId = r.UserId,
            UserFullName = r.User?.FullName ?? "",
            UserName = r.User?.UserName ?? "",
            LeaveTypeId = r.LeaveTypeId,
            LeaveTypeName = r.LeaveType?.Name ?? "",
            FromDate = r.FromDate,
            ToDate = r.ToDate,
            TotalDays = r.TotalDays,
            Reason = r.Reason,
            AttachmentUrl = r.AttachmentUrl,
            Status = r.Status,
            StatusStr = r.Status.GetDescription(),
            ManagerId = r.ManagerId,
            ManagerNote = r.ManagerNote,
            ManagerActionAt = r.ManagerActionAt,
            HrApproverUserId = r.HrApproverUserId,
            HrNote = r.HrNote,
            HrActionAt = r.HrActionAt,
            CreatedTime = r.CreatedTime.GetValueOrDefault()
        };
    }
}
