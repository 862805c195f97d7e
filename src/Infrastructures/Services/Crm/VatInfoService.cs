/*
 * Manages VAT invoicing records that belong to CRM customers: a filtered, paged search, lookup by
 * id or by a customer's default record, create or update, delete, and switching which record is
 * the default. CreateOrUpdateAsync checks that the customer exists, then hands off to Update or
 * Create depending on whether the model carries an Id. Each path that turns a record into the
 * default first clears IsDefault on that customer's other default records. Errors are caught and
 * reported through result codes and messages rather than thrown, and the lookups return an empty
 * model instead of null.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Crm;

using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures;
using Microsoft.EntityFrameworkCore;
using CrmCustomer = Lada.Framework.Data.Domains.Crm.Customer;
using CrmVatInfo = Lada.Framework.Data.Domains.Crm.VatInfo;


namespace Soldevel.BackEnd.Infrastructures.Services.Crm
{

    /// <summary>
    /// Service xử lý business logic cho thông tin xuất hóa đơn VAT
    /// </summary>

    public class VatInfoService : IVatInfoService
    {
        /// <summary>
        /// Every read and write of VAT records goes through this repository.
        /// </summary>
        private readonly IRepository<CrmVatInfo> _customerVatInfoRepository;
        /// <summary>
        /// Used only by CreateOrUpdateAsync to confirm that the customer exists before saving.
        /// </summary>
        private readonly IRepository<CrmCustomer> _customerRepository;
        public VatInfoService(
            IRepository<CrmVatInfo> customerVatInfoRepository,
            IRepository<CrmCustomer> customerRepository)
        {
            _customerVatInfoRepository = customerVatInfoRepository;
            _customerRepository = customerRepository;
        }

        /// <summary>
        /// Filters from the predicate object are combined with AND. Customer is included so that
        /// ToItem can read the related customer.
        /// </summary>
        public async Task<SmartTableResult<VatInfoItem>> Search(SmartTableParam param)
        {
            IQueryable<CrmVatInfo> q = _customerVatInfoRepository.Query().Include(x => x.Customer);

            // Apply search filters
            if (param.Search.PredicateObject != null)
            {
                // The filter's properties are resolved at runtime, and the casts below convert
                // them to concrete types.
                dynamic filter = param.Search.PredicateObject;

                // Search by customer ID
                if (filter.CustomerId != null)
                {
                    // An id of 0 or below adds no customer filter.
                    int customerId = (int)filter.CustomerId;
                    if (customerId > 0)
                    {
                        q = q.Where(x => x.CustomerId == customerId);
                    }
                }

                // Search by keyword (company name, tax code, contact name)
                if (filter.Keyword != null)
                {
                    string keyword = (string)filter.Keyword;
                    // The keyword is lowercased and matched as a substring against lowercased
                    // columns, so the match ignores case. For example, " ABC " becomes "abc" and
                    // matches a company name containing "Abc".
                    keyword = keyword.Trim().ToLower();

                    q = q.Where(x =>
                        x.CompanyName.ToLower().Contains(keyword) ||
                        x.Address.ToLower().Contains(keyword) ||
                        x.InvoiceEmail.ToLower().Contains(keyword) ||
                        x.TaxCode.ToLower().Contains(keyword) ||
                        x.ContactName.ToLower().Contains(keyword) ||
                        x.ContactPhone.ToLower().Contains(keyword));
                }

                // Search by date range
                if (filter.CreatedStart != null && filter.CreatedEnd != null)
                {
                    // The date filter applies only when both bounds are given; a single bound is
                    // ignored.
                    DateTimeOffset createdStart = filter.CreatedStart;
                    DateTimeOffset createdEnd = filter.CreatedEnd;

                    DateTimeOffset startParam = DateTimeHelper.StartOfDay(createdStart);
                    DateTimeOffset endParam = DateTimeHelper.EndOfDay(createdEnd);

                    // Both ends of the range are inclusive.
                    q = q.Where(x => x.CreatedTime >= startParam && x.CreatedTime <= endParam);
                }
            }

            // Any sort the caller sent is replaced, so results always come newest Id first.
            param.Sort = new Sort()
            {
                Predicate = nameof(CrmVatInfo.Id),
                Reverse = true
            };

            // Paging comes from param, and each entity is projected with ToItem.
            var results = await q.ToSmartTableResultAsync(param, x => x.ToItem());

            return results;
        }

        /// <summary>
        /// Never returns null. An id of 0 or below, a missing record and an exception all yield an
        /// empty model, so the return value does not tell these cases apart.
        /// </summary>
        public async Task<VatInfoModel> GetByIdAsync(int id)
        {
            var result = new VatInfoModel();

            if (id <= 0)
            {
                return result;
            }


            try
            {
                var item = await _customerVatInfoRepository.Query()
                   .Include(x => x.Customer)
                   .Where(x => x.Id == id)
                   .FirstOrDefaultAsync();

                if (item == null)
                {
                    return result;
                }

                result = item.ToModel();
            }
            catch (Exception ex)
            {

                result = new VatInfoModel();
            }

            return result;
        }


        /// <summary>
        /// If several records for the customer are flagged default, FirstOrDefaultAsync picks one
        /// with no ordering applied. A missing default or an error yields an empty model.
        /// </summary>
        public async Task<VatInfoModel> GetDefaultByCustomerIdAsync(int customerId)
        {


            var result = new VatInfoModel();

            try
            {
                var item = await _customerVatInfoRepository.Query()
                       .Include(x => x.Customer)

                       .Where(x => x.CustomerId == customerId && x.IsDefault)
                       .FirstOrDefaultAsync();

                if (item == null)
                {
                    return result;
                }

                result = item.ToModel();
            }
            catch (Exception ex)
            {
                result = new VatInfoModel();
            }

            return result;
        }


        /// <summary>
        /// Exceptions thrown by Update's lookup, which runs outside Update's own try, are caught
        /// here and reported as NotEnoughInfo with the exception message.
        /// </summary>
        public async Task<VatInfoResult> CreateOrUpdateAsync(VatInfoModel model)
        {
            var result = new VatInfoResult();

            try
            {

                // Verify customer exists
                var customer = await _customerRepository.GetByIdAsync(model.CustomerId);
                if (customer == null)
                {
                    // NotEnoughInfo is used here both for a missing customer and for exceptions.
                    result.Result = Result.NotEnoughInfo;
                    result.Message = "Không tìm thấy khách hàng";
                    return result;
                }

                // A positive Id means edit an existing record; anything else creates a new one.
                if (model.Id > 0)
                {
                    return await this.Update(model);
                }

                return await this.Create(model);

            }
            catch (Exception ex)
            {
                result.Result = Result.NotEnoughInfo;
                result.Message = "Lỗi khi xử lý: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Loads the record without its customer, optionally demotes the customer's other defaults,
        /// then copies the model's fields onto the entity. Failures inside the try return
        /// Result.Exception with the full exception text.
        /// </summary>
        private async Task<VatInfoResult> Update(VatInfoModel model)
        {
            var result = new VatInfoResult();

            var entity = await _customerVatInfoRepository.Query()
              .Where(x => x.Id == model.Id)
              .FirstOrDefaultAsync();

            var now = DateTimeHelper.CurrentTime();

            if (entity == null || model.Id <= 0)
            {
                result.Result = Result.NotEnoughInfo;
                result.Message = "Không tìm thấy thông tin xuất hóa đơn VAT yêu cầu!";
                return result;
            }

            try
            {
                // Demotion runs only when the record is being promoted. If it was already default,
                // or stays non-default, the other records are left alone.
                if (model.IsDefault && !entity.IsDefault)
                {
                    // The customer comes from the stored entity, not the model. The record itself
                    // is excluded, since it is saved below with the model's values.
                    var lst = await _customerVatInfoRepository.Query()
                        .Where(x => x.CustomerId == entity.CustomerId
                                    && x.IsDefault && x.Id != model.Id
                        ).ToListAsync();

                    foreach (var item in lst)
                    {
                        item.IsDefault = false;
                        item.UpdatedTime = now;
                        item.UpdatedBy = model.UpdatedBy;
                        item.UpdatedByUserName = model.UpdatedByUserName;
                        await _customerVatInfoRepository.UpdateAsync(item);
                    }
                }

                // Update entity properties
                entity.CompanyName = model.CompanyName.Trim();
                // Each text field is trimmed before saving. A null field throws here and is
                // reported as Result.Exception by the catch below.
                entity.TaxCode = model.TaxCode.Trim();
                entity.InvoiceEmail = model.InvoiceEmail.Trim();
                entity.Address = model.Address.Trim();
                entity.ContactName = model.ContactName.Trim();
                entity.ContactPhone = model.ContactPhone.Trim();
                entity.Note = model.Note.Trim();
                entity.IsDefault = model.IsDefault;
                entity.UpdatedBy = model.UpdatedBy;
                entity.UpdatedByUserName = model.UpdatedByUserName;
                await _customerVatInfoRepository.UpdateAsync(entity);

                // The returned Id is the stored record's id, which equals model.Id.
                result.Id = entity.Id;
                result.Result = Result.Success;
                result.Message = "Cập nhật thông tin xuất hóa đơn VAT thành công";
            }
            catch (Exception ex)
            {
                // ex.ToString() puts the whole exception, including the stack trace, into the
                // message.
                result.Result = Result.Exception;
                result.Message = ex.ToString();
            }

            return result;
        }

        /// <summary>
        /// Inserts a new record built by ToEntity. When the new record is to be the default, every
        /// existing default of the customer is demoted first.
        /// </summary>
        private async Task<VatInfoResult> Create(VatInfoModel model)
        {
            var result = new VatInfoResult();

            var now = DateTimeHelper.CurrentTime();

            try
            {
                if (model.IsDefault)
                {
                    // No Id exclusion is needed because the new row does not exist yet.
                    var lst = await _customerVatInfoRepository.Query()
                        .Where(x => x.CustomerId == model.CustomerId
                                    && x.IsDefault
                        ).ToListAsync();

                    foreach (var item in lst)
                    {
                        item.IsDefault = false;
                        item.UpdatedTime = now;
                        item.UpdatedBy = model.UpdatedBy;
                        item.UpdatedByUserName = model.UpdatedByUserName;
                        await _customerVatInfoRepository.UpdateAsync(item);
                    }
                }


                // Create new entity
                var entity = model.ToEntity();

                await _customerVatInfoRepository.InsertAsync(entity);

                // The Id is read from the entity after InsertAsync returns.
                result.Id = entity.Id;
                result.Result = Result.Success;
                result.Message = "Tạo mới thông tin xuất hóa đơn VAT thành công";
            }
            catch (Exception ex)
            {
                result.Result = Result.Exception;
                result.Message = ex.ToString();
                // On failure the Id is reset to 0, so callers can treat a non-zero Id as success.
                result.Id = 0;
            }

            return result;
        }



        /// <summary>
        /// A default record cannot be deleted. Another record has to be made default through
        /// SetAsDefaultAsync first, after which this one can be removed.
        /// </summary>
        public async Task<BaseResult> DeleteAsync(int id)
        {
            var result = new BaseResult();

            try
            {
                var entity = await _customerVatInfoRepository.GetByIdAsync(id);

                if (entity == null)
                {
                    result.Result = Result.NotEnoughInfo;
                    result.Message = "Không tìm thấy thông tin xuất hóa đơn VAT";
                    return result;
                }

                // Check if this is the default VAT info
                if (entity.IsDefault)
                {
                    result.Result = Result.NotEnoughInfo;
                    result.Message = "Không thể xóa thông tin xuất hóa đơn VAT mặc định";
                    return result;
                }

                await _customerVatInfoRepository.DeleteAsync(entity);
                result.Result = Result.Success;
                result.Message = "Xóa thông tin xuất hóa đơn VAT thành công";
            }
            catch (Exception ex)
            {
                // Exceptions are reported as NotEnoughInfo with only ex.Message, unlike Create and
                // Update, which use Result.Exception.
                result.Result = Result.NotEnoughInfo;
                result.Message = "Lỗi khi xóa: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Makes the given record the customer's default. The customer's other defaults are cleared
        /// first, and both changes are stamped with the current user and time.
        /// </summary>
        public async Task<BaseResult> SetAsDefaultAsync(int id, CurrentUser currentUser)
        {
            var result = new BaseResult();

            var now = DateTimeHelper.CurrentTime();

            try
            {
                var entity = await _customerVatInfoRepository.GetByIdAsync(id);

                if (entity == null)
                {
                    result.Result = Result.NotEnoughInfo;
                    result.Message = "Không tìm thấy thông tin xuất hóa đơn VAT";
                    return result;
                }

                // Runs even when the record is already default. The record itself is excluded, so
                // it is written once below with IsDefault set to true.
                var lst = await _customerVatInfoRepository.Query()
                    .Where(x => x.CustomerId == entity.CustomerId
                                && x.IsDefault && x.Id != id
                    ).ToListAsync();

                foreach (var item in lst)
                {
                    item.IsDefault = false;
                    item.UpdatedTime = now;
                    // The audit fields come from currentUser here, whereas Create and Update take
                    // them from the model.
                    item.UpdatedBy = currentUser.UserId;
                    item.UpdatedByUserName = currentUser.UserName;
                    await _customerVatInfoRepository.UpdateAsync(item);
                }

                // Set default to the selected one
                entity.IsDefault = true;
                // The same timestamp is used for the demoted records and the new default, so all
                // changes from one call share one time.
                entity.UpdatedTime = now;
                entity.UpdatedBy = currentUser.UserId;
                entity.UpdatedByUserName = currentUser.UserName;
                await _customerVatInfoRepository.UpdateAsync(entity);

                result.Result = Result.Success;
                result.Message = "Đặt làm mặc định thành công";
            }
            catch (Exception ex)
            {
                // As in DeleteAsync, a failure is reported as NotEnoughInfo with the exception
                // message.
                result.Result = Result.NotEnoughInfo;
                result.Message = "Lỗi khi đặt làm mặc định: " + ex.Message;
            }

            return result;
        }
    }
}
