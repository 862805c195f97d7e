/*
 * Manages order-failure-reason records through a generic repository: filtered and paged search,
 * create-or-update, fetch by id, delete, and listing active reasons by type. Every read and write
 * path treats a record whose IsDeleted flag is set as if it did not exist. The write methods catch
 * exceptions and report the outcome in a BaseResult's Result and Message instead of throwing.
 * Audit fields are filled from the model's UpdatedBy and UpdatedByUserName.
 */
using Lada.Framework.Data.Domains.OrderBusiness;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.OrderBusiness;
using Soldevel.BackEnd.Infrastructures.DTO.Models.OrderBusiness;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;

namespace Soldevel.BackEnd.Infrastructures.Services.OrderBusiness
{
    public class OrderFailReasonService :IOrderFailReasonService
    {
        #region Contructor
        private readonly IRepository<OrderFailReason> _repository;
        public OrderFailReasonService(IRepository<OrderFailReason> repository)
        {
            _repository = repository;
        }
        #endregion

        /// <summary>
        /// Starts from non-deleted rows and adds one Where clause per filter that is present. The
        /// sort is then forced to SortOrder ascending, which discards any sort the caller sent,
        /// before the framework pages the rows and maps them with ToItem.
        /// </summary>
        public async Task<SmartTableResult<OrderFailReasonItem>> Search(SmartTableParam param)
        {
            var query = _repository.Query().Where(x => !x.IsDeleted);

            // Áp dụng các điều kiện tìm kiếm
            if (param.Search.PredicateObject is { })
            {
                // Members are resolved at runtime, so Keyword, Type and IsActive must be readable
                // on whatever object the caller supplies.
                dynamic search = param.Search.PredicateObject;

                if (search.Keyword != null)
                {
                    // The keyword is copied into a typed local so the query lambda captures a
                    // plain string rather than a dynamic value.
                    string keyword = search.Keyword;
                    // Both sides are lowercased, so the match is a case-insensitive substring
                    // test: a search for "  Late " matches the name "Customer late".
                    keyword = keyword.Trim().ToLower();
                    query = query.Where(x => x.Name.ToLower().Contains(keyword) ||
                        (x.Description != null && x.Description.ToLower().Contains(keyword)));
                }

                if (search.Type != null)
                {
                    // Type arrives as a number and is cast to the enum without a range check, so
                    // an undefined value is not rejected.
                    int type = search.Type;
                    OrderFailReasonType reasonType = (OrderFailReasonType)type;
                    query = query.Where(x => x.Type == reasonType);
                }

                if (search.IsActive != null)
                {
                  // When this filter is absent, active and inactive reasons are both returned.
                  bool isActive = search.IsActive;
                    query = query.Where(x => x.IsActive == isActive);
                }
            }

            // Gán một Sort mặc định để nó được Lada.Framework tự động sắp xếp
            param.Sort = new Sort { Predicate = nameof(OrderFailReason.SortOrder), Reverse = false };

            // Gọi ToSmartTableResultAsync với param đã được gán Sort
            var result = await query.ToSmartTableResultAsync(param, x => x.ToItem());

            return result;
        }

        /// <summary>
        /// An Id above zero selects update and any other value creates a new record. An update
        /// overwrites every editable field with the model's values.
        /// </summary>
        public async Task<BaseResult> CreateOrUpdate(OrderFailReasonModel model)
        {
            BaseResult result = new();
            try
            {
                if (model.Id > 0)
                {
                    // Update
                    OrderFailReason? data = await _repository.GetByIdAsync(model.Id);
                    // A missing or deleted record returns IsNotFound and changes nothing.
                    if (data == null || data.IsDeleted)
                    {
                        result.Result = Result.IsNotFound;
                        result.Message = "Không tìm thấy bản ghi";
                        return result;
                    }

                    data.Name = model.Name;
                    data.Description = model.Description;
                    data.Type = (OrderFailReasonType)model.Type;
                    data.IsMediaRequired = model.IsMediaRequired;
                    data.MediaTitle = model.MediaTitle;
                    data.SortOrder = model.SortOrder;
                    data.IsActive = model.IsActive;
                    data.UpdatedBy = model.UpdatedBy;
                    data.UpdatedByUserName = model.UpdatedByUserName;
                    data.UpdatedTime = DateTimeOffset.Now;
                    await _repository.UpdateAsync(data);
                }
                else
                {
                    // Create
                    OrderFailReason data = model.ToEntity();
                    data.Type = (OrderFailReasonType)model.Type;
                    // The creator fields are taken from the model's updater fields.
                    data.CreatedBy = model.UpdatedBy;
                    data.CreatedByUserName = model.UpdatedByUserName;
                    data.CreatedTime = DateTimeOffset.Now;
                    data.IsDeleted = false;
                    await _repository.InsertAsync(data);
                }
                result.Message = "Thành công";

            }
            catch (Exception ex)
            {
                // Any repository exception ends up here, and its message is appended to the
                // returned text.
                result.Result = Result.Error;
                result.Message = "Đã xảy ra lỗi: " + ex.Message;
            }
            return result;
        }

        public async Task<OrderFailReasonModel?> GetById(int id)
        {
            OrderFailReason? data = await _repository.GetByIdAsync(id);
            // Missing and deleted records both yield null, so callers cannot tell the two cases
            // apart.
            if (data == null || data.IsDeleted)
            {
                return null;
            }
            return data.ToModel();
        }

        public async Task<BaseResult> Delete(OrderFailReasonModel model)
        {
            BaseResult result = new();
            try
            {
                OrderFailReason? data = await _repository.GetByIdAsync(model.Id);
                if (data == null || data.IsDeleted)
                {
                    result.Result = Result.IsNotFound;
                    result.Message = "Không tìm thấy bản ghi";
                    return result;
                }

                // Updater fields are stamped on the entity before it is passed to DeleteAsync.
                data.UpdatedBy = model.UpdatedBy;
                data.UpdatedByUserName = model.UpdatedByUserName;
                data.UpdatedTime = DateTimeOffset.Now;
                await _repository.DeleteAsync(data);
                result.Message = "Xóa thành công";
            }
            catch(Exception ex)
            {
                result.Result = Result.Error;
                result.Message = "Đã xảy ra lỗi: " + ex.Message;
            }
            return result;
        }


        /// <summary>
        /// Returns only active, non-deleted reasons. A type of zero or less returns every type. A
        /// positive type also includes Other reasons, so type 1 yields the type-1 reasons plus the
        /// Other reasons.
        /// </summary>
        public async Task<List<OrderFailReasonItem>> GetByType(int type)
        {
            var query = _repository.Query().Where(x => !x.IsDeleted && x.IsActive);

            if (type > 0)
            {
                OrderFailReasonType reasonType = (OrderFailReasonType)type;
                query = query.Where(x => x.Type == reasonType || x.Type == OrderFailReasonType.Other);
            }

            // The query runs here synchronously and is ordered by SortOrder before being mapped to
            // items.
            var data = query.OrderBy(x => x.SortOrder).ToList();

            return data.Select(x => x.ToItem()).ToList();
        }

    }
}
