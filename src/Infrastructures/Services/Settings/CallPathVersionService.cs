/*
 * Manages call path version records through one repository: loads one by id, creates or updates
 * with a duplicate Version/Build check, deletes only when no non-deleted call path uses it, and
 * lists or pages them. CreateOrUpdateAsync picks the private UpdateAsync or CreateAsync from the
 * entity's Id. The create, update and delete paths report outcomes as BaseResult values with a
 * Result and message, while the read methods return models or items.
 */
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Settings;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Settings;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Settings;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Settings;

public class CallPathVersionService : ICallPathVersionService
{
    private readonly IRepository<CallPathVersion> _repository;
    public CallPathVersionService(IRepository<CallPathVersion> repository)
    {
        _repository = repository;
    }
    /// <summary>
    /// Returns a new, empty model rather than null both for a non-positive id and when no row
    /// matches.
    /// </summary>
    public async Task<CallPathVersionModel> GetByIdAsync(int id)
    {
        var result = new CallPathVersionModel();
        if (id <= 0)
        {
            return result;
        }
        var entity= await _repository.Query().FirstOrDefaultAsync(c =>c.Id == id);
        if(entity == null || entity.Id <=0)
        {
            return result;
        }
        return entity.ToModel();

    }

    public async Task<BaseResult> CreateOrUpdateAsync(CallPathVersionModel model)
    {
        try
        {
            ArgumentNullException.ThrowIfNull(model);
            var entity= model.ToEntity();
            // The own-Id exclusion lets an update keep its Version and Build unchanged, while a
            // new entity with Id 0 is compared against every row. Example: saving Version "1.2",
            // Build "5" while another row holds that pair returns a Warning and writes nothing.
            var item =await _repository.Query().FirstOrDefaultAsync(x =>x.Version == entity.Version && x.Build == entity.Build && x.Id != entity.Id);
            if (item != null)
            {
                return new BaseResult() { Result=Result.Warning, Message = $"Phiên bản {entity.Version} - Build {entity.Build} đã tồn tại" };
            }
            // A positive Id means update; zero or negative inserts a new row.
            if (entity.Id > 0)
            {
                var result = await UpdateAsync(entity);
                return result;
            }
            var rs = await CreateAsync(entity);
            return rs;
        }
        catch(Exception ex) 
        {
            // Exceptions here, including the null-model check, mapping or the duplicate query,
            // become a Warning carrying only the exception message.
            return new BaseResult() {Result= Result.Warning, Message = ex.Message };
        }
        
    }
    /// <summary>
    /// Repository exceptions are caught here and reported as a Warning, so they never reach the
    /// outer catch in CreateOrUpdateAsync.
    /// </summary>
    private async Task<BaseResult> UpdateAsync(CallPathVersion entity)
    {
        try
        {
            ArgumentNullException.ThrowIfNull(entity);
            await _repository.UpdateAsync(entity);
            return new BaseResult() { Result= Result.Success };
        }
        catch(Exception ex) 
        {
            return new BaseResult() { Result= Result.Warning, Message = ex.Message };
        }
    }
    private async Task<BaseResult> CreateAsync(CallPathVersion entity)
    {
        try
        {
            ArgumentNullException.ThrowIfNull(entity);
            await _repository.InsertAsync(entity);
            return new BaseResult() { Result= Result.Success };
        }
        catch(Exception ex) 
        {
            return new BaseResult() { Result= Result.Warning, Message = ex.Message };
        }
    }

    public async Task<BaseResult> DeleteAsync(int id)
    {
        var result = new BaseResult();
        
        // Rejects a non-positive id before any query runs.
        if (id <= 0)
        {
            result.Result = Result.Warning;
            result.Message = "Yêu cầu xóa không hợp lệ";
            return result;
        }
        
        // Kiểm tra xem phiên bản có đang được sử dụng trong CallPath không
        var entity = await _repository.Query()
            .Include(x => x.CallPaths)
            .FirstOrDefaultAsync(c => c.Id == id);
            
        if (entity == null || entity.Id <= 0)
        {
            result.Result = Result.Warning;
            result.Message = "Không tìm thấy phiên bản yêu cầu";
            return result;
        }
        
        // Kiểm tra xem có CallPath nào đang sử dụng phiên bản này không
        if (entity.CallPaths != null && entity.CallPaths.Any(x => !x.IsDeleted))
        {
            result.Result = Result.Warning;
            // The count shown uses the same not-deleted filter as the check above, so it matches
            // the number that blocked the delete.
            result.Message = $"Không thể xóa phiên bản đang có {entity.CallPaths.Count(x => !x.IsDeleted)} đường dẫn sử dụng";
            return result;
        }
        
        try
        {
            entity = entity.UpdateCommonInt();
            var rs = await _repository.DeleteAsync(entity);
            // A non-positive return from the repository is treated as nothing deleted and reported
            // as Error.
            if (rs <= 0)
            {
                result.Result = Result.Error;
                result.Message = "Hệ thống không thể thực hiện yêu cầu lúc này, vui lòng thử lại sau!";
                return result;
            }
        }
        catch (Exception ex)
        {
            result.Result = Result.Error;
            // Unlike the create and update paths, the message here is the full exception text from
            // ToString, including the stack trace.
            result.Message = ex.ToString();
        }
        // On success the result goes back as constructed, with no Result or Message set in this
        // method.
        return result;
    }

    public async Task<SmartTableResult<CallPathVersionItem>> SearchAsync(SmartTableParam param)
    {
        var query = _repository.Query()
            .Include(x => x.CallPaths)
            .AsQueryable();

        // The keyword filter applies only when PredicateObject is a JObject with a Keyword
        // property; any other shape leaves the query unfiltered.
        if (param.Search?.PredicateObject != null)
        {
            if (param.Search.PredicateObject is JObject obj)
            {
                if (obj["Keyword"] != null)
                {
                    // The keyword is trimmed and lowercased, and each column is lowercased before
                    // Contains, so matching ignores case. Example: "  V1.2 " matches Version
                    // "v1.2.0". A whitespace-only keyword applies no filter.
                    string keyword = obj["Keyword"]?.ToString()?.Trim()?.ToLower() ?? string.Empty;
                    if (!string.IsNullOrEmpty(keyword))
                    {
                        query = query.Where(x =>
                            (x.Version != null && x.Version.ToLower().Contains(keyword)) ||
                            (x.Build != null && x.Build.ToLower().Contains(keyword)) ||
                            (x.Domain != null && x.Domain.ToLower().Contains(keyword)) ||
                            (x.Description != null && x.Description.ToLower().Contains(keyword)));
                    }
                }
            }
        }

        // With no sort from the caller, results come newest Id first.
        if (param.Sort == null || string.IsNullOrEmpty(param.Sort.Predicate))
            param.Sort = new Sort() { Predicate = "Id", Reverse = true };
        // Paging, sorting and mapping to items are handed to ToSmartTableResultAsync with the
        // param and sort set above.
        var result = await query.ToSmartTableResultAsync(param, x => x.ToItem());
        return result;
    }

    public async Task<List<CallPathVersionItem>> GetAllAsync()
    {
        var query = _repository.Query()
            .Include(x => x.CallPaths)
            .AsQueryable();
            
        // Returns every row, unfiltered and unpaged, each mapped with ToItem.
        var result = await query.Select(x => x.ToItem()).ToListAsync();
        return result;
    }
}
