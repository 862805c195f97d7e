/*
 * Manages premise scoring criteria and the scored options under each one. Reads go through the
 * criteria repository, leave out rows flagged IsDeleted in most queries, and map entities to table
 * items or editable models. CreateOrUpdateCriteria saves the criterion first. Only after the
 * repository reports a saved row does it call SyncOptions, passing the criterion's Id, so the
 * stored options match the list sent in the model. Outcomes are returned as BaseResult values
 * carrying a Result code and a message.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Premises;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Premises;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Premises;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Premises;

public class PremiseScoringService : IPremiseScoringService
{
    private readonly IRepository<PremiseScoringCriteria> _criteriaRepository;
    private readonly IRepository<PremiseScoringOption> _optionRepository;

    public PremiseScoringService(
        IRepository<PremiseScoringCriteria> criteriaRepository,
        IRepository<PremiseScoringOption> optionRepository)
    {
        _criteriaRepository = criteriaRepository;
        _optionRepository = optionRepository;
    }

    /// <summary>
    /// Returns one table page of non-deleted criteria, optionally filtered by a keyword on Name,
    /// and always ordered by DisplayOrder ascending.
    /// </summary>
    public async Task<SmartTableResult<PremiseScoringCriteriaItem>> SearchCriteria(SmartTableParam param)
    {
        var query = _criteriaRepository.Query()
            .Include(x => x.Options)
            .Where(x => !x.IsDeleted);

        if (param.Search?.PredicateObject != null)
        {
            // The predicate object is read through dynamic, so the Keyword member is resolved at
            // runtime on whatever object the client filter was deserialized into.
            dynamic search = param.Search.PredicateObject;
            if (search.Keyword != null)
            {
                // The keyword is trimmed first, so a keyword of only spaces adds no filter, and "
                // abc " searches for "abc".
                string keyword = ((string)search.Keyword).Trim();
                if (!string.IsNullOrWhiteSpace(keyword))
                {
                    query = query.Where(x => x.Name.Contains(keyword));
                }
            }
        }

        // Any sort sent by the caller is replaced here, so the table is always in DisplayOrder.
        param.Sort = new Sort
        {
            Predicate = "DisplayOrder",
            Reverse = false
        };

        // Paging and the ToItem projection both happen inside ToSmartTableResultAsync, using the
        // same param.
        var result = await query.ToSmartTableResultAsync(param, x => x.ToItem());
        return result;
    }

    /// <summary>
    /// Returns null when no criterion has this Id or when it is flagged deleted; the filtered
    /// Include loads only non-deleted options.
    /// </summary>
    public async Task<PremiseScoringCriteriaModel> GetCriteriaById(int id)
    {
        var criteria = await _criteriaRepository.Query()
            .Include(x => x.Options.Where(o => !o.IsDeleted))
            .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);

        if (criteria == null)
            return null;

        var model = criteria.ToModel();
        // The options are returned sorted by DisplayOrder, so stored orders 3, 1, 2 come back as
        // 1, 2, 3.
        model.Options = criteria.Options
            .OrderBy(o => o.DisplayOrder)
            .Select(o => o.ToModel())
            .ToList();

        return model;
    }

    /// <summary>
    /// A model Id greater than zero selects the update path; any other Id inserts a new criterion.
    /// </summary>
    public async Task<BaseResult> CreateOrUpdateCriteria(PremiseScoringCriteriaModel model)
    {
        var result = new BaseResult
        {
            Result = Result.Success
        };

        //Update
        if (model.Id > 0)
        {
            var entity = await _criteriaRepository.GetByIdAsync(model.Id);
            if (entity != null)
            {
                entity.Name = model.Name;
                entity.Description = model.Description;
                entity.CriteriaType = model.CriteriaType;
                entity.DisplayOrder = model.DisplayOrder;
                entity.IsActive = model.IsActive;

                // Stamps the audit fields from the model's UpdatedBy values, and the returned
                // entity is the one that gets saved.
                entity = entity.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);

                // Options are synced only when the update reports at least one affected row; when
                // it reports none, the result stays Success and the options are left unchanged.
                if (await _criteriaRepository.UpdateAsync(entity) > 0)
                {
                    result.Result = Result.Success;
                    await SyncOptions(entity.Id, model.Options, model.UpdatedBy, model.UpdatedByUserName);
                }
            }
            else
            {
                result.Result = Result.Invalid;
                result.Message = "Không tìm thấy tiêu chí";
            }
        }
        //Insert
        else
        {
            // SyncOptions receives entity.Id as it reads after InsertAsync has run.
            var entity = model.ToEntity();
            entity = entity.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);

            // Exceptions from the insert or from SyncOptions become an Error result carrying the
            // exception message; the update path has no such handler.
            try
            {
                if (await _criteriaRepository.InsertAsync(entity) > 0)
                {
                    result.Result = Result.Success;
                    await SyncOptions(entity.Id, model.Options, model.UpdatedBy, model.UpdatedByUserName);
                }
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.Message;
            }
        }

        return result;
    }

    /// <summary>
    /// Rejects a non-positive Id or an unknown Id with Invalid and the same not-found message;
    /// otherwise deletes through the repository.
    /// </summary>
    public async Task<BaseResult> DeleteCriteria(int id)
    {
        var result = new BaseResult
        {
            Result = Result.Success
        };

        if (id > 0)
        {
            var entity = await _criteriaRepository.GetByIdAsync(id);
            if (entity != null)
            {
                if (await _criteriaRepository.DeleteAsync(entity) > 0)
                {
                    result.Result = Result.Success;
                }
            }
            else
            {
                result.Result = Result.Invalid;
                result.Message = "Không tìm thấy tiêu chí";
            }
        }
        else
        {
            result.Result = Result.Invalid;
            result.Message = "Không tìm thấy tiêu chí";
        }

        return result;
    }

    /// <summary>
    /// Returns every active criterion with its non-deleted options, ordered by DisplayOrder, as one
    /// list without paging.
    /// </summary>
    public async Task<List<PremiseScoringCriteriaItem>> GetAllActiveCriteria()
    {
        var criterias = await _criteriaRepository.Query()
            .Include(x => x.Options.Where(o => !o.IsDeleted))
            .Where(x => x.IsActive)
            .OrderBy(x => x.DisplayOrder)
            .ToListAsync();

        return criterias.Select(x => x.ToItem()).ToList();
    }

    /// <summary>
    /// Đồng bộ hóa các lựa chọn (options) của tiêu chí:
    /// - Xóa các lựa chọn cũ không còn trong danh sách mới
    /// - Cập nhật các lựa chọn có Id
    /// - Thêm các lựa chọn mới (Id = 0)
    /// </summary>
    private async Task SyncOptions(int criteriaId, List<PremiseScoringOptionModel> options, int updatedBy, string updatedByUserName)
    {
        //Lấy danh sách options hiện tại trong DB
        var existingOptions = await _optionRepository.Query()
            .Where(x => x.CriteriaId == criteriaId && !x.IsDeleted)
            .ToListAsync();

        //Các Id được gửi lên từ client
        var updatedIds = options.Where(o => o.Id > 0).Select(o => o.Id).ToList();

        //Xóa những options cũ không còn trong danh sách gửi lên (soft delete)
        foreach (var e in existingOptions.Where(e => !updatedIds.Contains(e.Id)))
        {
            // Options are flagged rather than removed, so the queries above that filter on
            // IsDeleted stop returning them. For example, with stored options 1, 2 and 3 and a
            // request holding 2 plus one new option, 1 and 3 are flagged, 2 is updated and one row
            // is inserted.
            e.IsDeleted = true;
            e.UpdateCommonInt(updatedBy, updatedByUserName);
            await _optionRepository.UpdateAsync(e);
        }

        //Cập nhật và thêm mới
        foreach (var optionModel in options)
        {
            if (optionModel.Id > 0)
            {
                //Update
                var existing = existingOptions.FirstOrDefault(e => e.Id == optionModel.Id);
                // An Id that is sent but is not among this criterion's stored options is ignored:
                // it is neither updated nor inserted.
                if (existing != null)
                {
                    existing.Label = optionModel.Label;
                    existing.MinValue = optionModel.MinValue;
                    existing.MaxValue = optionModel.MaxValue;
                    existing.Score = optionModel.Score;
                    existing.DisplayOrder = optionModel.DisplayOrder;
                    existing.UpdateCommonInt(updatedBy, updatedByUserName);
                    await _optionRepository.UpdateAsync(existing);
                }
            }
            else
            {
                //Insert
                var newOption = new PremiseScoringOption
                {
                    CriteriaId = criteriaId,
                    Label = optionModel.Label,
                    MinValue = optionModel.MinValue,
                    MaxValue = optionModel.MaxValue,
                    Score = optionModel.Score,
                    DisplayOrder = optionModel.DisplayOrder
                };
                // New options get the same audit stamp as updated ones before they are inserted.
                newOption.UpdateCommonInt(updatedBy, updatedByUserName);
                await _optionRepository.InsertAsync(newOption);
            }
        }
    }
}
