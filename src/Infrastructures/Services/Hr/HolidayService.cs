/*
 * Manages holiday records, treating rows flagged IsDeleted as gone for every read and lookup.
 * SearchAsync builds a filtered query from a dynamic predicate object and pages it through the
 * smart-table helper, while GetByYearAsync returns a plain ordered list for one year.
 * CreateOrUpdateAsync picks insert or update by whether the model carries a non-empty Id.
 * DeleteAsync only flags the row, so it stays stored but drops out of all later results.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr;

public class HolidayService : IHolidayService
{
    private readonly IRepository<Holiday> _repository;

    public HolidayService(IRepository<Holiday> repository)
    {
        _repository = repository;
    }

    public async Task<SmartTableResult<HolidayItem>> SearchAsync(SmartTableParam param)
    {
        // Every search starts from live rows only, so soft-deleted holidays never reach the table.
        var query = _repository.Query().Where(h => !h.IsDeleted);

        // Filter
        if (param.Search.PredicateObject != null)
        {
            // Members of the predicate object are bound at run time; a null Year or Keyword simply
            // skips that filter.
            dynamic searchObj = param.Search.PredicateObject;

            // Filter by year
            if (searchObj.Year != null)
            {
                // An expression tree cannot hold a dynamic operation, so the value is cast into a
                // typed local before the lambda captures it.
                int year = (int)searchObj.Year;
                query = query.Where(h => h.Year == year);
            }

            // Filter by keyword
            if (searchObj.Keyword != null)
            {
                // Both sides are lowercased for a case-insensitive substring match, e.g. " Labor "
                // becomes "labor" and matches "International Labor Day".
                string keyword = ((string)searchObj.Keyword).Trim().ToLower();
                query = query.Where(h => h.Name.ToLower().Contains(keyword));
            }
        }

        // Sort mặc định
        param.Sort = new Sort { Predicate = "Date", Reverse = false };

        // The caller's sort has just been overwritten, so pages always come ordered by Date
        // ascending.
        var result = await query.ToSmartTableResultAsync(param, h => new HolidayItem
        {
            Id = h.Id,
            Name = h.Name,
            Date = h.Date,
            Year = h.Year
        });

        return result;
    }

    public async Task<BaseResult> CreateOrUpdateAsync(HolidayModel model)
    {
        var result = new BaseResult();
        try
        {
            // A null Id or Guid.Empty means create; any other Id must match a live row, otherwise
            // the call returns Fail and nothing is written.
            if (model.Id != null && model.Id != Guid.Empty)
            {
                // Update
                var holiday = await _repository.Query()
                    .FirstOrDefaultAsync(h => h.Id == model.Id && !h.IsDeleted);
                if (holiday == null)
                {
                    result.Result = Lada.Framework.DTO.Result.Fail;
                    result.Message = "Không tìm thấy ngày lễ.";
                    return result;
                }

                holiday.Name = model.Name;
                // Taking .Date drops the time part, so a date sent as 09:30 is stored at midnight
                // of that day.
                holiday.Date = model.Date.Date;
                holiday.Year = model.Year;
                holiday.UpdatedBy = model.UpdatedBy;
                holiday.UpdatedByUserName = model.UpdatedByUserName;
                holiday.UpdatedTime = DateTimeOffset.UtcNow;
                await _repository.UpdateAsync(holiday);
            }
            else
            {
                // Create
                var holiday = new Holiday
                {
                    Id = Guid.NewGuid(),
                    Name = model.Name,
                    Date = model.Date.Date,
                    Year = model.Year,
                    CreatedBy = model.UpdatedBy,
                    CreatedByUserName = model.UpdatedByUserName,
                    CreatedTime = DateTimeOffset.UtcNow
                };
                // New rows take their Created stamps from the model's UpdatedBy fields and get no
                // Updated values.
                await _repository.InsertAsync(holiday);
            }

            result.Result = Lada.Framework.DTO.Result.Success;
            result.Message = "Lưu thành công.";
        }
        catch (Exception ex)
        {
            // Any exception from lookup or save becomes an Error result carrying the exception
            // text, so callers check Result instead of catching.
            result.Result = Lada.Framework.DTO.Result.Error;
            result.Message = "Lỗi: " + ex.Message;
        }
        return result;
    }

    public async Task<BaseResult> DeleteAsync(Guid id)
    {
        var result = new BaseResult();
        var holiday = await _repository.Query()
            .FirstOrDefaultAsync(h => h.Id == id && !h.IsDeleted);
        // An unknown id and an already-deleted holiday both give the same Fail result.
        if (holiday == null)
        {
            result.Result = Lada.Framework.DTO.Result.Fail;
            result.Message = "Không tìm thấy ngày lễ.";
            return result;
        }

        holiday.IsDeleted = true;
        holiday.UpdatedTime = DateTimeOffset.UtcNow;
        await _repository.UpdateAsync(holiday);

        result.Result = Lada.Framework.DTO.Result.Success;
        result.Message = "Xóa thành công.";
        return result;
    }

    public async Task<List<HolidayItem>> GetByYearAsync(int year)
    {
        // Unpaged list of every live holiday in the year, earliest date first.
        return await _repository.Query()
            .Where(h => h.Year == year && !h.IsDeleted)
            .OrderBy(h => h.Date)
            .Select(h => new HolidayItem
            {
                Id = h.Id,
                Name = h.Name,
                Date = h.Date,
                Year = h.Year
            })
            .ToListAsync();
    }
}
