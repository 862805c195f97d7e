/*
 * Manages promotion codes through a generic repository: paged search, create or update, delete,
 * bulk generation of random codes, and status changes. The program repository is used only to
 * confirm that the referenced promotion program exists. Write operations report their outcome in a
 * BaseResult with Result.Fail and a Vietnamese message. CreateOrUpdate and GenerateCodes catch
 * exceptions into that message. Delete and ChangeStatus let repository exceptions reach the
 * caller. Code uniqueness is checked by reading existing codes before each write, not by any
 * constraint shown here.
 */
using System.Security.Cryptography;
using AutoMapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Promotions;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Promotions;
using Lada.Framework.Data.Domains.Promotions;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Promotions;

public class PromotionCodeService : IPromotionCodeService
{
    private readonly IRepository<PromotionCode> _repository;
    private readonly IRepository<PromotionProgram> _programRepository;
    private readonly IMapper _mapper;

    public PromotionCodeService(
        IRepository<PromotionCode> repository,
        IRepository<PromotionProgram> programRepository,
        IMapper mapper)
    {
        _repository = repository;
        _programRepository = programRepository;
        _mapper = mapper;
    }

    #region Search

    /// <summary>
    /// Filters build up on one query before paging. The optional program id comes first, then the
    /// optional "search" and "status" keys of the predicate object. The results are sorted newest
    /// first and mapped to PromotionCodeItem page by page.
    /// </summary>
    public async Task<SmartTableResult<PromotionCodeItem>> Search(SmartTableParam param, int? promotionProgramId = null)
    {
        var query = _repository.Query()
            .Include(c => c.PromotionProgram)
            .AsQueryable();

        if (promotionProgramId.HasValue)
            query = query.Where(c => c.PromotionProgramId == promotionProgramId.Value);

        if (param.Search?.PredicateObject is not null)
        {
            // The predicate object is cast to a Newtonsoft JObject, so any other type throws an
            // InvalidCastException here.
            if (((Newtonsoft.Json.Linq.JObject)param.Search.PredicateObject).TryGetValue("search", out var searchToken) && searchToken is not null)
            {
                var searchValue = searchToken.ToString().ToLower();
                if (!string.IsNullOrEmpty(searchValue))
                {
                    // Both sides are lowercased, so "abc" matches the stored code "XABC1".
                    query = query.Where(c => c.Code.ToLower().Contains(searchValue));
                }
            }

            if (((Newtonsoft.Json.Linq.JObject)param.Search.PredicateObject).TryGetValue("status", out var statusToken) && statusToken is not null)
            {
                // Enum.TryParse accepts either a member name or a number. A status value that
                // fails to parse adds no filter instead of raising an error.
                if (Enum.TryParse<PromotionCodeStatus>(statusToken.ToString(), out var status))
                {
                    query = query.Where(c => c.Status == status);
                }
            }
        }

        query = query.OrderByDescending(c => c.CreatedTime);

        var result = await query.ToSmartTableResultAsync(param, c => _mapper.Map<PromotionCodeItem>(c));
        return result;
    }

    #endregion

    #region CRUD

    /// <summary>
    /// A model Id greater than zero means update and anything else means insert. The program must
    /// exist in both cases. The update path never copies PromotionProgramId, so an existing code
    /// stays linked to its original program.
    /// </summary>
    public async Task<BaseResult> CreateOrUpdate(PromotionCodeModel model)
    {
        var result = new BaseResult();
        try
        {
            var program = await _programRepository.GetByIdAsync(model.PromotionProgramId);
            if (program is null)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy chương trình khuyến mãi";
                return result;
            }

            if (model.Id > 0)
            {
                var entity = await _repository.GetByIdAsync(model.Id);
                if (entity is null)
                {
                    result.Result = Result.Fail;
                    result.Message = "Không tìm thấy mã khuyến mãi";
                    return result;
                }

                // The code's own row is excluded from the check, so saving a record with an
                // unchanged code is not reported as a duplicate.
                var duplicateCode = await _repository.Query()
                    .AnyAsync(c => c.Code == model.Code && c.Id != model.Id);
                if (duplicateCode)
                {
                    result.Result = Result.Fail;
                    result.Message = "Mã khuyến mãi đã tồn tại";
                    return result;
                }

                entity.Code = model.Code;
                entity.AssignedCustomerId = model.AssignedCustomerId;
                entity.UsageLimit = model.UsageLimit;
                entity.StartAt = model.StartAt;
                entity.EndAt = model.EndAt;
                entity.Status = model.Status;
                // The Created fields are left as they were; only the Updated fields change.
                entity.UpdatedBy = model.UpdatedBy;
                entity.UpdatedByUserName = model.UpdatedByUserName;
                entity.UpdatedTime = DateTimeOffset.Now;

                await _repository.UpdateAsync(entity);
                result.Message = "Cập nhật mã khuyến mãi thành công";
            }
            else
            {
                var duplicateCode = await _repository.Query()
                    .AnyAsync(c => c.Code == model.Code);
                if (duplicateCode)
                {
                    result.Result = Result.Fail;
                    result.Message = "Mã khuyến mãi đã tồn tại";
                    return result;
                }

                var entity = _mapper.Map<PromotionCode>(model);
                // A new record takes its creator from the model's UpdatedBy fields, because the
                // model has no separate creator fields.
                entity.CreatedBy = model.UpdatedBy;
                entity.CreatedByUserName = model.UpdatedByUserName;
                entity.CreatedTime = DateTimeOffset.Now;
                entity.UpdatedTime = DateTimeOffset.Now;

                await _repository.InsertAsync(entity);
                result.Message = "Tạo mã khuyến mãi thành công";
            }
        }
        catch (Exception ex)
        {
            result.Result = Result.Fail;
            result.Message = "Lỗi: " + ex.Message;
        }
        return result;
    }

    public async Task<PromotionCodeModel?> GetById(int id)
    {
        var entity = await _repository.GetByIdAsync(id);
        if (entity is null) return null;
        return _mapper.Map<PromotionCodeModel>(entity);
    }

    /// <summary>
    /// A code can be deleted only while its UsageCount is zero. Once it has been redeemed, the
    /// record is kept.
    /// </summary>
    public async Task<BaseResult> Delete(int id)
    {
        var result = new BaseResult();
        var entity = await _repository.GetByIdAsync(id);
        if (entity is null)
        {
            result.Result = Result.Fail;
            result.Message = "Không tìm thấy mã khuyến mãi";
            return result;
        }

        if (entity.UsageCount > 0)
        {
            result.Result = Result.Fail;
            result.Message = "Không thể xóa mã đã được sử dụng";
            return result;
        }

        await _repository.DeleteAsync(entity);
        result.Message = "Xóa mã khuyến mãi thành công";
        return result;
    }

    #endregion

    #region Bulk Generate

    /// <summary>
    /// Creates Quantity new Active codes that share the model's dates and per-code usage limit.
    /// They are built in memory and inserted in one batch.
    /// </summary>
    public async Task<BaseResult> GenerateCodes(GenerateCodesModel model)
    {
        var result = new BaseResult();
        try
        {
            var program = await _programRepository.GetByIdAsync(model.PromotionProgramId);
            if (program is null)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy chương trình khuyến mãi";
                return result;
            }

            // The range is 1 to 10,000 inclusive, so a Quantity of 0 or 10,001 fails before any
            // database read.
            if (model.Quantity <= 0 || model.Quantity > 10000)
            {
                result.Result = Result.Fail;
                result.Message = "Số lượng mã phải từ 1 đến 10.000";
                return result;
            }

            var generatedCodes = new List<PromotionCode>();
            // Every existing code is loaded into a hash set, so each uniqueness check during
            // generation happens in memory.
            var existingCodes = await _repository.Query()
                .Select(c => c.Code)
                .ToListAsync();
            var existingCodeSet = new HashSet<string>(existingCodes);

            for (int i = 0; i < model.Quantity; i++)
            {
                string code;
                do
                {
                    // Each character is drawn uniformly from 36 symbols with the cryptographic
                    // generator. With a CodeLength of 8 that gives 36^8 = 2,821,109,907,456
                    // possible random parts before the prefix is added.
                    var chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
                    var randomPart = new string(Enumerable.Range(0, model.CodeLength)
                        .Select(_ => chars[RandomNumberGenerator.GetInt32(chars.Length)]).ToArray());
                    code = string.IsNullOrEmpty(model.Prefix)
                        ? randomPart
                        : model.Prefix + randomPart;
                } while (existingCodeSet.Contains(code));

                // The new code joins the set right away, so later codes in the same batch cannot
                // repeat it.
                existingCodeSet.Add(code);

                generatedCodes.Add(new PromotionCode
                {
                    PromotionProgramId = model.PromotionProgramId,
                    Code = code,
                    UsageLimit = model.UsageLimitPerCode,
                    StartAt = model.StartAt,
                    EndAt = model.EndAt,
                    Status = PromotionCodeStatus.Active,
                    CreatedBy = model.UpdatedBy,
                    CreatedByUserName = model.UpdatedByUserName,
                    CreatedTime = DateTimeOffset.Now,
                    UpdatedTime = DateTimeOffset.Now
                });
            }

            await _repository.InsertAsync(generatedCodes);
            // The message reports the requested Quantity. It can only be reached after every code
            // has been generated and inserted.
            result.Message = $"Đã tạo {model.Quantity} mã khuyến mãi thành công";
        }
        catch (Exception ex)
        {
            result.Result = Result.Fail;
            result.Message = "Lỗi: " + ex.Message;
        }
        return result;
    }

    #endregion

    #region Status Management

    /// <summary>
    /// The given status is assigned directly and only UpdatedTime is stamped. The updater fields
    /// keep their previous values.
    /// </summary>
    public async Task<BaseResult> ChangeStatus(int id, PromotionCodeStatus status)
    {
        var result = new BaseResult();
        var entity = await _repository.GetByIdAsync(id);
        if (entity is null)
        {
            result.Result = Result.Fail;
            result.Message = "Không tìm thấy mã khuyến mãi";
            return result;
        }

        entity.Status = status;
        entity.UpdatedTime = DateTimeOffset.Now;
        await _repository.UpdateAsync(entity);
        result.Message = $"Đã chuyển trạng thái mã thành {status}";
        return result;
    }

    #endregion
}
