/*
 * Manages leave configuration: leave type definitions and each employee's yearly leave balances,
 * stored through injected repositories. Leave types can be searched, listed, created or updated
 * with a unique-code check, and soft-deleted only when no live balance refers to them. Balances
 * are searched together with their user and leave-type data and a computed remaining figure. A
 * balance is created once per user, type and year, and later adjusted only in its allocated and
 * carried-over days. Deleted rows are flagged with IsDeleted rather than removed, and every query
 * here filters them out.
 */
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Lada.Framework.DTO.SmartTable;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr
{
    public class LeaveConfigService : ILeaveConfigService
    {
        /// <summary>
        /// Leave type definitions. Rows are soft-deleted through IsDeleted.
        /// </summary>
        private readonly IRepository<LeaveType> _leaveTypeRepo;
        /// <summary>
        /// Balances keyed by user, leave type and year. DeleteLeaveTypeAsync checks this repository
        /// to block deleting a type that is in use.
        /// </summary>
        private readonly IRepository<EmployeeLeaveBalance> _balanceRepo;
        private readonly IUserRepository<User> _userRepo;

        public LeaveConfigService(
            IRepository<LeaveType> leaveTypeRepo,
            IRepository<EmployeeLeaveBalance> balanceRepo,
            IUserRepository<User> userRepo)
        {
            _leaveTypeRepo = leaveTypeRepo;
            _balanceRepo = balanceRepo;
            _userRepo = userRepo;
        }

        // ─── Leave Types ──────────────────────────────────────────

        public async Task<SmartTableResult<LeaveTypeItem>> SearchLeaveTypesAsync(SmartTableParam param)
        {
            // Only soft-deleted types are excluded. Inactive types stay visible here, unlike in
            // GetActiveLeaveTypesAsync.
            var query = _leaveTypeRepo.Query()
                .Where(lt => !lt.IsDeleted);

            // PredicateObject is dynamic. The pattern only tests that it is non-null, and each
            // filter applies only when its key was supplied.
            if (param.Search.PredicateObject is { })
            {
                if (param.Search.PredicateObject.Keyword != null)
                {
                    // The keyword is cast from dynamic into a string local because the query
                    // lambda becomes an expression tree, which cannot hold dynamic operations.
                    // Both sides are lower-cased, so the match ignores case: " ab " matches the
                    // code "AB1".
                    var keyword = ((string)param.Search.PredicateObject.Keyword).Trim().ToLower();
                    query = query.Where(lt => lt.Name.ToLower().Contains(keyword) || lt.Code.ToLower().Contains(keyword));
                }
            }

            // Any sort sent by the caller is overwritten with ascending SortOrder before paging.
            param.Sort = new Sort { Predicate = "SortOrder", Reverse = false };

            var result = await query.ToSmartTableResultAsync(param, lt => new LeaveTypeItem
            {
                Id = lt.Id,
                Name = lt.Name,
                Code = lt.Code,
                IsPaidLeave = lt.IsPaidLeave,
                DefaultDaysPerYear = lt.DefaultDaysPerYear,
                MaxDaysPerYear = lt.MaxDaysPerYear,
                MaxCarryOverDays = lt.MaxCarryOverDays,
                CarryOverDeadlineMonth = lt.CarryOverDeadlineMonth,
                RequiresAttachment = lt.RequiresAttachment,
                SortOrder = lt.SortOrder,
                IsActive = lt.IsActive,
            });

            return result;
        }

        public async Task<BaseResult> CreateOrUpdateLeaveTypeAsync(LeaveTypeModel model)
        {
            var result = new BaseResult();

            // Any exception from the queries or the save is caught below and returned as an Error
            // result carrying the exception message.
            try
            {
                // Check duplicate code
                var duplicate = await _leaveTypeRepo.Query()
                    .AnyAsync(lt => lt.Code == model.Code && !lt.IsDeleted && (!model.Id.HasValue || lt.Id != model.Id.Value));

                // Deleted rows are ignored, and when an Id is given the row being edited is
                // excluded too. Saving a type with its own current code therefore passes, while a
                // code held by another live type stops the save before any write.
                if (duplicate)
                {
                    result.Result = Result.Warning;
                    result.Message = $"Mã \"{model.Code}\" đã tồn tại.";
                    return result;
                }

                // An Id of Guid.Empty counts as absent and goes to the insert branch, which
                // assigns a fresh Guid.
                if (model.Id.HasValue && model.Id != Guid.Empty)
                {
                    var entity = await _leaveTypeRepo.Query()
                        .FirstOrDefaultAsync(lt => lt.Id == model.Id && !lt.IsDeleted);
                    // A missing or already deleted row yields a Warning; it is not recreated.
                    if (entity is null)
                    {
                        result.Result = Result.Warning;
                        result.Message = "Không tìm thấy loại nghỉ phép.";
                        return result;
                    }

                    entity.Name = model.Name;
                    entity.Code = model.Code;
                    entity.IsPaidLeave = model.IsPaidLeave;
                    entity.DefaultDaysPerYear = model.DefaultDaysPerYear;
                    entity.MaxDaysPerYear = model.MaxDaysPerYear;
                    entity.MaxCarryOverDays = model.MaxCarryOverDays;
                    entity.CarryOverDeadlineMonth = model.CarryOverDeadlineMonth;
                    entity.RequiresAttachment = model.RequiresAttachment;
                    entity.SortOrder = model.SortOrder;
                    entity.IsActive = model.IsActive;
                    // The editor identity comes from the model, while the timestamp is taken here
                    // in UTC.
                    entity.UpdatedBy = model.UpdatedBy;
                    entity.UpdatedByUserName = model.UpdatedByUserName;
                    entity.UpdatedTime = DateTimeOffset.UtcNow;

                    await _leaveTypeRepo.UpdateAsync(entity);
                }
                else
                {
                    // For new rows the model's UpdatedBy fields fill the Created fields, and the
                    // Updated fields are left unset.
                    var entity = new LeaveType
                    {
                        Id = Guid.NewGuid(),
                        Name = model.Name,
                        Code = model.Code,
                        IsPaidLeave = model.IsPaidLeave,
                        DefaultDaysPerYear = model.DefaultDaysPerYear,
                        MaxDaysPerYear = model.MaxDaysPerYear,
                        MaxCarryOverDays = model.MaxCarryOverDays,
                        CarryOverDeadlineMonth = model.CarryOverDeadlineMonth,
                        RequiresAttachment = model.RequiresAttachment,
                        SortOrder = model.SortOrder,
                        IsActive = model.IsActive,
                        CreatedBy = model.UpdatedBy,
                        CreatedByUserName = model.UpdatedByUserName,
                        CreatedTime = DateTimeOffset.UtcNow,
                    };

                    await _leaveTypeRepo.InsertAsync(entity);
                }

                result.Result = Result.Success;
                result.Message = "Lưu thành công.";
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = $"Lỗi: {ex.Message}";
            }

            return result;
        }

        public async Task<BaseResult> DeleteLeaveTypeAsync(Guid id)
        {
            var result = new BaseResult();
            // This method has no try/catch, so repository exceptions reach the caller.
            var entity = await _leaveTypeRepo.Query()
                .FirstOrDefaultAsync(lt => lt.Id == id && !lt.IsDeleted);

            if (entity is null)
            {
                result.Result = Result.Warning;
                result.Message = "Không tìm thấy loại nghỉ phép.";
                return result;
            }

            // Any live balance for this type, in any year, blocks deletion, and the warning asks
            // the user to deactivate the type instead. Deleted balances do not count.
            var hasBalance = await _balanceRepo.Query()
                .AnyAsync(b => b.LeaveTypeId == id && !b.IsDeleted);

            if (hasBalance)
            {
                result.Result = Result.Warning;
                result.Message = "Loại nghỉ phép đã được sử dụng, không thể xóa. Hãy vô hiệu hóa thay thế.";
                return result;
            }

            // The row stays stored but drops out of every query in this service through the
            // IsDeleted filters.
            entity.IsDeleted = true;
            entity.UpdatedTime = DateTimeOffset.UtcNow;
            await _leaveTypeRepo.UpdateAsync(entity);

            result.Result = Result.Success;
            result.Message = "Xóa thành công.";
            return result;
        }

        public async Task<List<LeaveTypeItem>> GetActiveLeaveTypesAsync()
        {
            // Returns active, non-deleted types ordered by SortOrder as a plain unpaged list, for
            // example to fill a selection list.
            return await _leaveTypeRepo.Query()
                .Where(lt => lt.IsActive && !lt.IsDeleted)
                .OrderBy(lt => lt.SortOrder)
                .Select(lt => new LeaveTypeItem
                {
                    Id = lt.Id,
                    Name = lt.Name,
                    Code = lt.Code,
                    IsPaidLeave = lt.IsPaidLeave,
                    DefaultDaysPerYear = lt.DefaultDaysPerYear,
                    MaxDaysPerYear = lt.MaxDaysPerYear,
                    MaxCarryOverDays = lt.MaxCarryOverDays,
                    CarryOverDeadlineMonth = lt.CarryOverDeadlineMonth,
                    RequiresAttachment = lt.RequiresAttachment,
                    SortOrder = lt.SortOrder,
                    IsActive = lt.IsActive,
                })
                .ToListAsync();
        }

        // ─── Leave Balances ───────────────────────────────────────

        public async Task<SmartTableResult<LeaveBalanceItem>> SearchBalancesAsync(SmartTableParam param)
        {
            // Include loads the related user and leave type so the projection and the keyword
            // filter can read their names. Soft-deleted balances are excluded.
            var query = _balanceRepo.Query()
                .Include(b => b.LeaveType)
                .Include(b => b.User)
                .Where(b => !b.IsDeleted);

            if (param.Search.PredicateObject is { })
            {
                if (param.Search.PredicateObject.Year != null)
                {
                    // Assigning to an int local converts the dynamic value at run time and keeps
                    // dynamic out of the expression tree. A value that cannot convert to int
                    // throws here.
                    int year = param.Search.PredicateObject.Year;
                    query = query.Where(b => b.Year == year);
                }
                if (param.Search.PredicateObject.UserId != null)
                {
                    int userId = param.Search.PredicateObject.UserId;
                    query = query.Where(b => b.UserId == userId);
                }
                if (param.Search.PredicateObject.LeaveTypeId != null)
                {
                    // LeaveTypeId arrives as a string. Guid.Parse throws FormatException on
                    // malformed text, and this method does not catch it.
                    var leaveTypeId = Guid.Parse((string)param.Search.PredicateObject.LeaveTypeId);
                    query = query.Where(b => b.LeaveTypeId == leaveTypeId);
                }
                if (param.Search.PredicateObject.Keyword != null)
                {
                    var keyword = ((string)param.Search.PredicateObject.Keyword).Trim().ToLower();
                    // Matches the user's full name or user name, ignoring case.
                    query = query.Where(b => b.User.FullName.ToLower().Contains(keyword) || b.User.UserName.ToLower().Contains(keyword));
                }
            }

            // The caller's sort is overwritten so the newest year comes first.
            param.Sort = new Sort { Predicate = "Year", Reverse = true };

            // RemainingDays is derived, not stored. With 12 allocated, 3 carried over, 5 used and
            // 2 pending, it is 12 + 3 - 5 - 2 = 8. Missing related rows yield empty names instead
            // of nulls.
            var result = await query.ToSmartTableResultAsync(param, b => new LeaveBalanceItem
            {
                Id = b.Id,
                UserId = b.UserId,
                UserFullName = b.User?.FullName ?? "",
                UserName = b.User?.UserName ?? "",
                LeaveTypeId = b.LeaveTypeId,
                LeaveTypeName = b.LeaveType?.Name ?? "",
                LeaveTypeCode = b.LeaveType?.Code ?? "",
                Year = b.Year,
                TotalAllocatedDays = b.TotalAllocatedDays,
                CarriedOverDays = b.CarriedOverDays,
                UsedDays = b.UsedDays,
                PendingDays = b.PendingDays,
                RemainingDays = b.TotalAllocatedDays + b.CarriedOverDays - b.UsedDays - b.PendingDays,
            });

            return result;
        }

        public async Task<BaseResult> CreateOrUpdateBalanceAsync(LeaveBalanceAdjustModel model)
        {
            var result = new BaseResult();

            try
            {
                // The update path changes only TotalAllocatedDays and CarriedOverDays. UserId,
                // LeaveTypeId, Year, UsedDays and PendingDays keep their stored values.
                if (model.Id.HasValue && model.Id != Guid.Empty)
                {
                    var entity = await _balanceRepo.Query()
                        .FirstOrDefaultAsync(b => b.Id == model.Id && !b.IsDeleted);
                    if (entity is null)
                    {
                        result.Result = Result.Warning;
                        result.Message = "Không tìm thấy quỹ phép.";
                        return result;
                    }

                    entity.TotalAllocatedDays = model.TotalAllocatedDays;
                    entity.CarriedOverDays = model.CarriedOverDays;
                    entity.UpdatedBy = model.UpdatedBy;
                    entity.UpdatedByUserName = model.UpdatedByUserName;
                    entity.UpdatedTime = DateTimeOffset.UtcNow;

                    await _balanceRepo.UpdateAsync(entity);
                }
                else
                {
                    // Only one live balance may exist per user, leave type and year, and this
                    // check runs before any insert.
                    var exists = await _balanceRepo.Query()
                        .AnyAsync(b => b.UserId == model.UserId && b.LeaveTypeId == model.LeaveTypeId && b.Year == model.Year && !b.IsDeleted);

                    if (exists)
                    {
                        result.Result = Result.Warning;
                        result.Message = "Quỹ phép cho nhân viên này, loại phép này, năm này đã tồn tại.";
                        return result;
                    }

                    // New balances start with zero used and pending days, so their remaining
                    // figure equals allocated plus carried-over days.
                    var entity = new EmployeeLeaveBalance
                    {
                        Id = Guid.NewGuid(),
                        UserId = model.UserId,
                        LeaveTypeId = model.LeaveTypeId,
                        Year = model.Year,
                        TotalAllocatedDays = model.TotalAllocatedDays,
                        CarriedOverDays = model.CarriedOverDays,
                        UsedDays = 0,
                        PendingDays = 0,
                        CreatedBy = model.UpdatedBy,
                        CreatedByUserName = model.UpdatedByUserName,
                        CreatedTime = DateTimeOffset.UtcNow,
                    };

                    await _balanceRepo.InsertAsync(entity);
                }

                result.Result = Result.Success;
                result.Message = "Lưu thành công.";
            }
            catch (DbUpdateException ex) when (ex.InnerException?.Message.Contains("unique", StringComparison.OrdinalIgnoreCase) == true)
            {
                // Handles an insert that passes the check above but fails on save with an inner
                // exception message mentioning "unique", reporting it as the same duplicate
                // warning. The comparison with true makes the filter false when there is no inner
                // exception.
                result.Result = Result.Warning;
                result.Message = "Quỹ phép cho nhân viên này, loại phép này, năm này đã tồn tại.";
            }
            catch (Exception ex)
            {
                // Any other failure becomes an Error result holding the raw exception message.
                result.Result = Result.Error;
                result.Message = $"Lỗi: {ex.Message}";
            }

            return result;
        }
    }
}
