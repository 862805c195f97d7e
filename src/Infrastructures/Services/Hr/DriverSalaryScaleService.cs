/*
 * Keeps the list of driver salary scale rows (score band, level, probation and official salary),
 * backed by one generic repository. GetAllAsync reads them all in SortOrder, CreateOrUpdateAsync
 * edits one in place or adds one, and DeleteAsync removes one by id. Writes record who made the
 * change and when, and report success or NotFound through a BaseResult.
 */
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr;

public class DriverSalaryScaleService : IDriverSalaryScaleService
{
    private readonly IRepository<DriverSalaryScale> _repo;

    public DriverSalaryScaleService(IRepository<DriverSalaryScale> repo)
    {
        _repo = repo;
    }

    public async Task<List<DriverSalaryScaleItem>> GetAllAsync()
    {
        // The ordering runs in the database query; the ToItem mapping runs in memory only after
        // ToListAsync has loaded the rows.
        var entities = await _repo.Query()
            .OrderBy(s => s.SortOrder)
            .ToListAsync();
        return entities.Select(s => s.ToItem()).ToList();
    }

    public async Task<BaseResult> CreateOrUpdateAsync(DriverSalaryScaleModel model, CurrentUser currentUser)
    {
        // Any Id value, Guid.Empty included, takes the update path.
        if (model.Id.HasValue)
        {
            var entity = await _repo.GetByIdAsync(model.Id.Value);
            if (entity == null) return new BaseResult { Result = Result.NotFound, Message = "Không tìm thấy" };
            // Every editable field is overwritten from the model. Only the Updated* audit fields
            // are stamped, so the Created* values stay as first saved.
            entity.Level = model.Level;
            entity.LevelName = model.LevelName;
            entity.MinScore = model.MinScore;
            entity.MaxScore = model.MaxScore;
            entity.ProbationSalary = model.ProbationSalary;
            entity.OfficialSalary = model.OfficialSalary;
            entity.IsActive = model.IsActive;
            entity.SortOrder = model.SortOrder;
            entity.UpdatedBy = currentUser.UserId;
            entity.UpdatedByUserName = currentUser.UserName;
            entity.UpdatedTime = DateTimeOffset.UtcNow;
            await _repo.UpdateAsync(entity);
        }
        else
        {
            var entity = model.ToEntity();
            // The new Guid replaces whatever Id ToEntity produced. Only the Created* audit fields
            // are set on insert.
            entity.Id = Guid.NewGuid();
            entity.CreatedBy = currentUser.UserId;
            entity.CreatedByUserName = currentUser.UserName;
            entity.CreatedTime = DateTimeOffset.UtcNow;
            await _repo.InsertAsync(entity);
        }
        return new BaseResult { Result = Result.Ok, Message = "Lưu thành công" };
    }

    public async Task<BaseResult> DeleteAsync(Guid id)
    {
        var entity = await _repo.GetByIdAsync(id);
        // A missing row returns NotFound before any delete call is made.
        if (entity == null) return new BaseResult { Result = Result.NotFound, Message = "Không tìm thấy" };
        await _repo.DeleteAsync(entity);
        return new BaseResult { Result = Result.Ok, Message = "Xóa thành công" };
    }
}
