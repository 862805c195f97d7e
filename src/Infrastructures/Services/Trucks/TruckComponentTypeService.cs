/*
 * Maintains the catalogue of truck component types: filtered paged search, listing, lookup by id,
 * create-or-update, and delete. Search starts from the type repository's query and adds one Where
 * clause for each recognised filter in a dynamic predicate object. Paging and projection are then
 * left to ToSmartTableResultAsync. CreateOrUpdate runs Validate, normalises the model in place,
 * checks code uniqueness, then updates or inserts depending on Id. Delete consults the component
 * repository so that a type still referenced by a component cannot be removed. Rule breaks come
 * back as WARNING results, and exceptions from the save calls come back as ERROR results.
 */
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    public class TruckComponentTypeService : ITruckComponentTypeService
    {
        private readonly IRepository<TruckComponentType> _componentTypeRepository;
        /// <summary>
        /// Used only by Delete, to find components that still reference a type.
        /// </summary>
        private readonly IRepository<TruckComponent> _componentRepository;

        public TruckComponentTypeService(
            IRepository<TruckComponentType> componentTypeRepository,
            IRepository<TruckComponent> componentRepository)
        {
            _componentTypeRepository = componentTypeRepository;
            _componentRepository = componentRepository;
        }

        public async Task<SmartTableResult<TruckComponentTypeItem>> Search(SmartTableParam param)
        {
            var query = _componentTypeRepository.Query();

            // A null param, Search or PredicateObject skips all filtering; otherwise each filter
            // below is optional and they combine with AND.
            if (param?.Search?.PredicateObject != null)
            {
                dynamic search = param.Search.PredicateObject;

                if (search.Keyword != null)
                {
                    // The value is stringified and trimmed, so " ab " filters for Name or Code
                    // containing "ab"; a blank keyword adds no filter.
                    string keyword = ((string)search.Keyword.ToString()).Trim();
                    if (!string.IsNullOrWhiteSpace(keyword))
                    {
                        query = query.Where(x => x.Name.Contains(keyword) || x.Code.Contains(keyword));
                    }
                }

                if (search.IsActive != null)
                {
                    // Reading through ToString lets both a boolean and a string such as "true" or
                    // "True" parse; a value that does not parse is ignored rather than rejected.
                    string activeStr = search.IsActive.ToString();
                    if (bool.TryParse(activeStr, out bool isActive))
                    {
                        query = query.Where(x => x.IsActive == isActive);
                    }
                }

                if (search.RequiresPosition != null)
                {
                    string posStr = search.RequiresPosition.ToString();
                    if (bool.TryParse(posStr, out bool requiresPosition))
                    {
                        query = query.Where(x => x.RequiresPosition == requiresPosition);
                    }
                }

                if (search.GroupType != null)
                {
                    string groupStr = search.GroupType.ToString();
                    // Only a positive number that is a defined TruckComponentGroup value filters;
                    // 0, negatives, non-numbers and undefined numbers leave the group unfiltered.
                    if (int.TryParse(groupStr, out int groupType) && groupType > 0 && Enum.IsDefined(typeof(Lada.Framework.Data.Enums.TruckComponentGroup), groupType))
                    {
                        var groupTypeEnum = (Lada.Framework.Data.Enums.TruckComponentGroup)groupType;
                        query = query.Where(x => x.GroupType == groupTypeEnum);
                    }
                }
            }

            // The param is passed on so the extension can apply its paging and sorting before each
            // entity is projected with ToItem.
            return await query.ToSmartTableResultAsync(param, x => x.ToItem());
        }

        /// <summary>
        /// By default inactive types are excluded; results are ordered by SortOrder, with Name
        /// breaking ties.
        /// </summary>
        public async Task<List<TruckComponentTypeItem>> GetAll(bool onlyActive = true)
        {
            var query = _componentTypeRepository.Query();
            if (onlyActive)
            {
                query = query.Where(x => x.IsActive);
            }

            var entities = await query
                .OrderBy(x => x.SortOrder)
                .ThenBy(x => x.Name)
                .ToListAsync();

            return entities.ToItem();
        }

        public async Task<TruckComponentTypeItem> GetById(int id)
        {
            var entity = await _componentTypeRepository.Query()
                .FirstOrDefaultAsync(x => x.Id == id);

            // A missing id yields null rather than an exception.
            return entity == null ? null : entity.ToItem();
        }

        public async Task<BaseResult> CreateOrUpdate(TruckComponentTypeModel param)
        {
            var result = new BaseResult
            {
                Result = Result.SUCCESS
            };

            // Validation comes first because it guarantees param, Code and Name are non-null, so
            // the Trim calls below cannot hit null.
            var validation = Validate(param);
            if (validation != null)
            {
                return validation;
            }

            // Normalisation changes the caller's model object itself; " ab-1 " becomes "AB-1", so
            // the uniqueness check and the stored value both use the upper-case form.
            param.Code = param.Code.Trim().ToUpperInvariant();
            param.Name = param.Name.Trim();
            // Blank optional text is stored as null instead of an empty or whitespace string.
            param.QuantityPerTruck = string.IsNullOrWhiteSpace(param.QuantityPerTruck) ? null : param.QuantityPerTruck.Trim();
            param.ReferenceCost = string.IsNullOrWhiteSpace(param.ReferenceCost) ? null : param.ReferenceCost.Trim();

            // Excluding the model's own Id lets an update keep its current code without clashing
            // with itself; this lookup runs outside the try, so its exceptions are not turned into
            // ERROR results.
            bool isCodeExisted = await _componentTypeRepository.Query()
                .AnyAsync(x => x.Code == param.Code && x.Id != param.Id);

            if (isCodeExisted)
            {
                result.Result = Result.WARNING;
                result.Message = $"Mã loại bộ phận '{param.Code}' đã tồn tại";
                return result;
            }

            try
            {
                // A positive Id means edit an existing row; 0 or a negative Id inserts a new one.
                if (param.Id > 0)
                {
                    var entity = await _componentTypeRepository.Query()
                        .FirstOrDefaultAsync(x => x.Id == param.Id);

                    if (entity == null)
                    {
                        result.Result = Result.WARNING;
                        result.Message = "Không tìm thấy loại bộ phận cần sửa";
                        return result;
                    }

                    // Every editable field is overwritten from the model, so any field the caller
                    // leaves unset replaces the stored value with the model's default.
                    entity.Code = param.Code;
                    entity.Name = param.Name;
                    entity.DefaultLifespanKm = param.DefaultLifespanKm;
                    entity.DefaultLifespanMonths = param.DefaultLifespanMonths;
                    entity.RequiresPosition = param.RequiresPosition;
                    entity.WarnBeforeKm = param.WarnBeforeKm;
                    entity.WarnBeforeDays = param.WarnBeforeDays;
                    entity.GroupType = param.GroupType;
                    entity.QuantityPerTruck = param.QuantityPerTruck;
                    entity.ReferenceCost = param.ReferenceCost;
                    entity.Note = param.Note;
                    entity.IsActive = param.IsActive;
                    entity.SortOrder = param.SortOrder;

                    // Called on both the update and the insert path, with the model's UpdatedBy
                    // and UpdatedByUserName, before the entity is saved.
                    entity.UpdateCommonInt(param.UpdatedBy, param.UpdatedByUserName);
                    await _componentTypeRepository.UpdateAsync(entity);

                    result.Message = "Cập nhật loại bộ phận thành công";
                }
                else
                {
                    // Built from the already-normalised model, so the trimmed, upper-cased values
                    // are what get inserted.
                    var entity = param.ToEntity();
                    entity.UpdateCommonInt(param.UpdatedBy, param.UpdatedByUserName);

                    await _componentTypeRepository.InsertAsync(entity);
                    result.Message = "Thêm loại bộ phận thành công";
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the save calls are reported as an ERROR result carrying the
                // exception message.
                result.Result = Result.ERROR;
                result.Message = ex.Message;
            }

            return result;
        }

        public async Task<BaseResult> Delete(int id, int userId, string userName)
        {
            var result = new BaseResult
            {
                Result = Result.SUCCESS
            };

            var entity = await _componentTypeRepository.Query()
                .FirstOrDefaultAsync(x => x.Id == id);

            if (entity == null)
            {
                result.Result = Result.WARNING;
                result.Message = "Không tìm thấy loại bộ phận cần xoá";
                return result;
            }

            // Any component row pointing at this type blocks the delete; the message tells the
            // user to deactivate the type instead.
            bool isUsed = await _componentRepository.Query()
                .AnyAsync(x => x.ComponentTypeId == id);

            if (isUsed)
            {
                result.Result = Result.WARNING;
                result.Message = "Loại bộ phận đang được gắn trên xe, không xoá được. Hãy chuyển sang trạng thái ngừng sử dụng.";
                return result;
            }

            try
            {
                // Called with the acting user before DeleteAsync, in the same order used for
                // saves.
                entity.UpdateCommonInt(userId, userName);
                await _componentTypeRepository.DeleteAsync(entity);
                result.Message = "Xoá loại bộ phận thành công";
            }
            catch (Exception ex)
            {
                // Exceptions from the delete are reported as an ERROR result with the exception
                // message, not rethrown.
                result.Result = Result.ERROR;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Returns the first failed rule as a WARNING result, or null when all pass; the null check
        /// must stay first because every later rule dereferences param.
        /// </summary>
        private static BaseResult Validate(TruckComponentTypeModel param)
        {
            if (param == null)
            {
                return new BaseResult
                {
                    Result = Result.WARNING,
                    Message = "Dữ liệu không hợp lệ"
                };
            }

            if (string.IsNullOrWhiteSpace(param.Code))
            {
                return new BaseResult
                {
                    Result = Result.WARNING,
                    Message = "Mã loại bộ phận không được để trống"
                };
            }

            if (string.IsNullOrWhiteSpace(param.Name))
            {
                return new BaseResult
                {
                    Result = Result.WARNING,
                    Message = "Tên loại bộ phận không được để trống"
                };
            }

            // Rejects numeric values outside TruckComponentGroup before the Unknown check; Unknown
            // itself is defined and so passes this test.
            if (!Enum.IsDefined(typeof(Lada.Framework.Data.Enums.TruckComponentGroup), param.GroupType))
            {
                return new BaseResult
                {
                    Result = Result.WARNING,
                    Message = "Nhóm phân loại không hợp lệ"
                };
            }

            // Unknown is a defined value but still refused, forcing the user to pick a real group.
            if (param.GroupType == Lada.Framework.Data.Enums.TruckComponentGroup.Unknown)
            {
                return new BaseResult
                {
                    Result = Result.WARNING,
                    Message = "Vui lòng chọn nhóm phân loại"
                };
            }

            // Length is measured after trimming, matching the value CreateOrUpdate will store; a
            // 130-character entry with padding that trims to 128 passes.
            if (param.QuantityPerTruck != null && param.QuantityPerTruck.Trim().Length > 128)
            {
                return new BaseResult
                {
                    Result = Result.WARNING,
                    Message = "Số lượng trên xe không được vượt quá 128 ký tự"
                };
            }

            if (param.ReferenceCost != null && param.ReferenceCost.Trim().Length > 256)
            {
                return new BaseResult
                {
                    Result = Result.WARNING,
                    Message = "Chi phí tham khảo không được vượt quá 256 ký tự"
                };
            }

            // Lifespans must be strictly positive when given, so 0 is refused here, whereas the
            // warning thresholds below accept 0.
            if (param.DefaultLifespanKm.HasValue && param.DefaultLifespanKm.Value <= 0)
            {
                return new BaseResult
                {
                    Result = Result.WARNING,
                    Message = "Tuổi thọ theo km phải là số lớn hơn 0, hoặc để trống"
                };
            }

            if (param.DefaultLifespanMonths.HasValue && param.DefaultLifespanMonths.Value <= 0)
            {
                return new BaseResult
                {
                    Result = Result.WARNING,
                    Message = "Tuổi thọ theo tháng phải là số lớn hơn 0, hoặc để trống"
                };
            }

            if (param.WarnBeforeKm.HasValue && param.WarnBeforeKm.Value < 0)
            {
                return new BaseResult
                {
                    Result = Result.WARNING,
                    Message = "Ngưỡng cảnh báo theo km không được âm"
                };
            }

            if (param.WarnBeforeDays.HasValue && param.WarnBeforeDays.Value < 0)
            {
                return new BaseResult
                {
                    Result = Result.WARNING,
                    Message = "Ngưỡng cảnh báo theo ngày không được âm"
                };
            }

            // Null is the signal CreateOrUpdate uses to continue with saving.
            return null;
        }
    }
}
