/*
 * Reads and maintains payroll adjustments through one repository. Reads filter on the month and
 * year an adjustment applies to, load the related User, and map each entity with ToItem after the
 * query has run. Create, update and delete return a BaseResult carrying a success or error Result
 * and a message instead of throwing for a missing id or record. Writes stamp audit fields from the
 * CurrentUser with UTC times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr;

public class PayrollAdjustmentService : IPayrollAdjustmentService
{
    private readonly IRepository<PayrollAdjustment> _repo;

    public PayrollAdjustmentService(IRepository<PayrollAdjustment> repo)
    {
        _repo = repo;
    }

    /// <summary>
    /// Month and year must both match exactly. Adjustments come back newest first by creation time,
    /// and an empty list is returned when none match.
    /// </summary>
    public async Task<List<PayrollAdjustmentItem>> GetByUserAndPeriodAsync(int userId, int month, int year)
    {
        var items = await _repo.Query()
            .Include(a => a.User)
            .Where(a => a.UserId == userId && a.AppliesToMonth == month && a.AppliesToYear == year)
            .OrderByDescending(a => a.CreatedTime)
            .ToListAsync();
        return items.Select(a => a.ToItem()).ToList();
    }

    /// <summary>
    /// Returns every user's adjustments for the period, ordered by the related user's full name.
    /// </summary>
    public async Task<List<PayrollAdjustmentItem>> GetByPeriodAsync(int month, int year)
    {
        var items = await _repo.Query()
            .Include(a => a.User)
            .Where(a => a.AppliesToMonth == month && a.AppliesToYear == year)
            .OrderBy(a => a.User.FullName)
            .ToListAsync();
        return items.Select(a => a.ToItem()).ToList();
    }

    public async Task<BaseResult> CreateAsync(PayrollAdjustmentModel model, CurrentUser currentUser)
    {
        // Whatever Id the mapping produces is replaced by a fresh Guid, and creation audit fields
        // come from the caller.
        var entity = model.ToEntity();
        entity.Id = Guid.NewGuid();
        entity.CreatedBy = currentUser.UserId;
        entity.CreatedByUserName = currentUser.UserName;
        entity.CreatedTime = DateTimeOffset.UtcNow;
        await _repo.InsertAsync(entity);
        return new BaseResult { Result = Result.Success, Message = "Tạo thành công" };
    }

    public async Task<BaseResult> UpdateAsync(PayrollAdjustmentModel model, CurrentUser currentUser)
    {
        // A model without an Id is rejected before any lookup.
        if (!model.Id.HasValue)
            return new BaseResult { Result = Result.Error, Message = "Id không hợp lệ" };

        var entity = await _repo.GetByIdAsync(model.Id.Value);
        if (entity == null)
            return new BaseResult { Result = Result.Error, Message = "Không tìm thấy" };

        // Fields are copied one by one onto the loaded entity, so the creation audit fields keep
        // their original values.
        entity.UserId = model.UserId;
        entity.AppliesToMonth = model.AppliesToMonth;
        entity.AppliesToYear = model.AppliesToYear;
        entity.Amount = model.Amount;
        entity.IsPenalty = model.IsPenalty;
        entity.Reason = model.Reason;
        entity.UpdatedBy = currentUser.UserId;
        entity.UpdatedByUserName = currentUser.UserName;
        entity.UpdatedTime = DateTimeOffset.UtcNow;
        await _repo.UpdateAsync(entity);
        return new BaseResult { Result = Result.Success, Message = "Cập nhật thành công" };
    }

    public async Task<BaseResult> DeleteAsync(Guid id)
    {
        // An unknown id returns an error result and nothing is deleted.
        var entity = await _repo.GetByIdAsync(id);
        if (entity == null)
            return new BaseResult { Result = Result.Error, Message = "Không tìm thấy" };
        await _repo.DeleteAsync(entity);
        return new BaseResult { Result = Result.Success, Message = "Xóa thành công" };
    }
}
