/*
 * Manages the bank accounts linked to customers: it reads them singly or as lists, creates,
 * updates and deletes them, picks a default, and searches them in three ways. Writes go through
 * CreateOrUpdate, which sends the entity to the private Create or Update based on its Id; Delete
 * and SetDefault work from an Id alone. The only state shared between methods is the two
 * repositories injected in the constructor, and each method builds its own query from them.
 * Create, Update and SetDefault clear IsDefault on a customer's other default accounts before
 * saving one as default. The write methods report not-found, duplicate and caught exceptions as a
 * result carrying Result.Error and a message, rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Crm;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Crm
{
    /// <summary>
    /// Works over two repositories: one for the bank account rows and one for customers, which is
    /// used only to check that a customer exists when an account is created.
    /// </summary>
    public class CustomerBankAccountService : ICustomerBankAccountService
    {
        /// <summary>
        /// Source of every account query and of every insert, update and delete in this class.
        /// </summary>
        private readonly IRepository<CustomerBankAccount> _customerBankAccountRepository;
        /// <summary>
        /// Used only by Create, to refuse accounts whose CustomerId matches no customer.
        /// </summary>
        private readonly IRepository<Customer> _customerRepository;

        public CustomerBankAccountService(
            IRepository<CustomerBankAccount> customerBankAccountRepository,
            IRepository<Customer> customerRepository)
        {
            _customerBankAccountRepository = customerBankAccountRepository;
            _customerRepository = customerRepository;
        }

        /// <summary>
        /// Lấy danh sách tài khoản ngân hàng của khách hàng
        /// </summary>
        /// <param name="customerId"></param>
        /// <returns></returns>
        public async Task<List<CustomerBankAccountItem>> GetByCustomerId(int customerId)
        {
            // Loads the related Customer in the same query. Default accounts come first, then the
            // newest by CreatedTime. A customer with no accounts yields an empty list, not null.
            var bankAccounts = await _customerBankAccountRepository
                .Query()
                .Include(x => x.Customer)
                .Where(x => x.CustomerId == customerId)
                .OrderByDescending(x => x.IsDefault)
                .ThenByDescending(x => x.CreatedTime)
                .Select(x => x.ToItem())
                .ToListAsync();

            return bankAccounts;
        }

        /// <summary>
        /// Lấy tài khoản ngân hàng mặc định của khách hàng
        /// </summary>
        /// <param name="customerId"></param>
        /// <returns></returns>
        public async Task<CustomerBankAccountItem> GetDefaultByCustomerId(int customerId)
        {
            // The query has no ordering, so if more than one row for the customer has IsDefault
            // set, which one comes back is not fixed. When none is default, the method returns
            // null.
            var defaultAccount = await _customerBankAccountRepository
                .Query()
                .Include(x => x.Customer)
                .FirstOrDefaultAsync(x => x.CustomerId == customerId && x.IsDefault);

            return defaultAccount?.ToItem();
        }

        public async Task<CustomerBankAccountModel> GetById(int id)
        {
            var bankAccount = await _customerBankAccountRepository
                .Query()
                .Include(x => x.Customer)
                .FirstOrDefaultAsync(x => x.Id == id);
            // A missing Id gives a new, empty model instead of null, so callers cannot detect a
            // miss by testing for null.
            return bankAccount?.ToModel() ?? new CustomerBankAccountModel();
        }

        public async Task<CustomerBankAccountResult> CreateOrUpdate(CustomerBankAccountModel model)
        {
            // Converts the incoming model to an entity and stamps it with the updater's id and
            // name before routing. The stamped values are what Update later copies onto the stored
            // row.
            var entity = model.ToEntity();
            entity = entity.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUsername);
            // Routing depends only on the Id. For example, Id 12 goes to Update, while Id 0 or any
            // negative Id goes to Create.
            if (entity.Id > 0)
            {
                return await Update(entity);
            }
            else
            {
                return await Create(entity);
            }
        }

        /// <summary>
        /// Tạo mới tài khoản ngân hàng
        /// </summary>
        /// <param name="bankAccount"></param>
        /// <returns></returns>
        private async Task<CustomerBankAccountResult> Create(CustomerBankAccount bankAccount)
        {
            // Starts out as Ok and is switched to Error by whichever check or exception fails
            // first.
            var result = new CustomerBankAccountResult { Result = Result.Ok };

            // Kiểm tra khách hàng tồn tại
            var customer = await _customerRepository
                .Query()
                .FirstOrDefaultAsync(x => x.Id == bankAccount.CustomerId);
            // A missing customer stops the create before any duplicate check or write takes place.
            if (customer == null)
            {
                result.Result = Result.Error;
                result.Message = "Không tìm thấy khách hàng!";
                return result;
            }

            // Kiểm tra số tài khoản đã tồn tại
            var existAccount = await _customerBankAccountRepository.Query()
                .FirstOrDefaultAsync(x => x.CustomerId == bankAccount.CustomerId &&
                                         x.AccountNumber == bankAccount.AccountNumber &&
                                         x.BankCode == bankAccount.BankCode);
            // A duplicate means the same customer, account number and bank code together. The same
            // number at another bank, or for another customer, passes this check.
            if (existAccount != null)
            {
                result.Result = Result.Error;
                result.Message = "Số tài khoản này đã tồn tại cho khách hàng!";
                return result;
            }

            try
            {
                // Nếu là tài khoản đầu tiên hoặc được đánh dấu là default, cập nhật các tài khoản khác
                var existingAccounts = await _customerBankAccountRepository.Query()
                    .CountAsync(x => x.CustomerId == bankAccount.CustomerId);

                // Example: with 0 existing accounts, the new one becomes default even if IsDefault
                // was false. With 3 accounts and IsDefault true, the current default is cleared
                // and the new one takes its place. With 3 accounts and IsDefault false, it is
                // inserted as non-default and the others are left alone.
                if (existingAccounts == 0 || bankAccount.IsDefault)
                {
                    var otherAccounts = await _customerBankAccountRepository.Query()
                        .Where(x => x.CustomerId == bankAccount.CustomerId && x.IsDefault)
                        .ToListAsync();

                    foreach (var account in otherAccounts)
                    {
                        account.IsDefault = false;
                        await _customerBankAccountRepository.UpdateAsync(account);
                    }

                    // Forces the flag on for the first-account case, where the caller may have
                    // left it false.
                    bankAccount.IsDefault = true;
                }

                // Any default account cleared above was saved before this insert, so a failed
                // insert can leave the customer with no default.
                await _customerBankAccountRepository.InsertAsync(bankAccount);
                result.Message = "Tạo tài khoản ngân hàng thành công!";
                // Data is built from the entity as it stands after the insert, not from the
                // incoming model.
                result.Data = bankAccount.ToItem();
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                // The exception text is added to the message so the caller can see the cause.
                result.Message = "Lỗi khi tạo tài khoản ngân hàng: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Cập nhật tài khoản ngân hàng
        /// </summary>
        /// <param name="bankAccount"></param>
        /// <returns></returns>
        private async Task<CustomerBankAccountResult> Update(CustomerBankAccount bankAccount)
        {
            var result = new CustomerBankAccountResult { Result = Result.Ok };

            // Loads the stored row so that changes are made to it rather than to the detached
            // entity built from the model.
            var bankAccountForUpdate = await _customerBankAccountRepository.Query()
                .FirstOrDefaultAsync(x => x.Id == bankAccount.Id);

            if (bankAccountForUpdate == null)
            {
                result.Result = Result.Error;
                result.Message = "Không tìm thấy tài khoản ngân hàng yêu cầu!";
                return result;
            }

            // Kiểm tra số tài khoản đã tồn tại ở tài khoản khác
            var existAccount = await _customerBankAccountRepository.Query()
                .FirstOrDefaultAsync(x => x.CustomerId == bankAccount.CustomerId &&
                                         x.AccountNumber == bankAccount.AccountNumber &&
                                         x.BankCode == bankAccount.BankCode &&
                                         x.Id != bankAccount.Id);
            if (existAccount != null)
            {
                result.Result = Result.Error;
                result.Message = "Số tài khoản này đã tồn tại cho khách hàng!";
                return result;
            }

            try
            {
                // Cập nhật thông tin
                bankAccountForUpdate.AccountNumber = bankAccount.AccountNumber;
                // Holder name, bank and branch details and note are overwritten as given,
                // including with null or empty values.
                bankAccountForUpdate.AccountHolderName = bankAccount.AccountHolderName;
                bankAccountForUpdate.BankCode = bankAccount.BankCode;
                bankAccountForUpdate.BankName = bankAccount.BankName;
                bankAccountForUpdate.BranchName = bankAccount.BranchName;
                bankAccountForUpdate.BranchAddress = bankAccount.BranchAddress;
                bankAccountForUpdate.Note = bankAccount.Note;
                // The audit fields come from the stamping done in CreateOrUpdate.
                bankAccountForUpdate.UpdatedBy = bankAccount.UpdatedBy;
                bankAccountForUpdate.UpdatedByUserName = bankAccount.UpdatedByUserName;
                bankAccountForUpdate.UpdatedTime = bankAccount.UpdatedTime;

                // Xử lý thay đổi trạng thái default
                if (bankAccount.IsDefault && !bankAccountForUpdate.IsDefault)
                {
                    // Nếu đang đặt làm default, bỏ default của các tài khoản khác
                    var otherAccounts = await _customerBankAccountRepository.Query()
                        .Where(x => x.CustomerId == bankAccount.CustomerId &&
                                   x.Id != bankAccount.Id &&
                                   x.IsDefault)
                        .ToListAsync();

                    // Each cleared account is saved with its own UpdateAsync call before the
                    // edited row is saved.
                    foreach (var account in otherAccounts)
                    {
                        account.IsDefault = false;
                        await _customerBankAccountRepository.UpdateAsync(account);
                    }
                }

                // Set after the loop so the incoming flag, whether true or false, is what gets
                // stored.
                bankAccountForUpdate.IsDefault = bankAccount.IsDefault;
                await _customerBankAccountRepository.UpdateAsync(bankAccountForUpdate);

                result.Message = "Cập nhật tài khoản ngân hàng thành công!";
                result.Data = bankAccountForUpdate.ToItem();
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = "Lỗi khi cập nhật tài khoản ngân hàng: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Xóa tài khoản ngân hàng
        /// </summary>
        /// <param name="id"></param>
        /// <param name="currentUser"></param>
        /// <returns></returns>
        public async Task<BaseResult> Delete(int id, CurrentUser currentUser)
        {
            // Starts as Ok. The account must exist before the delete is attempted.
            var result = new BaseResult { Result = Result.Ok };

            var bankAccount = await _customerBankAccountRepository.Query()
                .FirstOrDefaultAsync(x => x.Id == id);

            if (bankAccount == null)
            {
                result.Result = Result.Error;
                result.Message = "Không tìm thấy tài khoản ngân hàng yêu cầu!";
                return result;
            }

            try
            {
                // Removes only this row. No other account is promoted to default here.
                await _customerBankAccountRepository.DeleteAsync(bankAccount);
                result.Message = "Xóa tài khoản ngân hàng thành công!";
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = "Lỗi khi xóa tài khoản ngân hàng: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Đặt tài khoản ngân hàng làm mặc định
        /// </summary>
        /// <param name="id"></param>
        /// <param name="currentUser"></param>
        /// <returns></returns>
        public async Task<BaseResult> SetDefault(int id, CurrentUser currentUser)
        {
            // Works from the Id alone. The account must exist, and the customer whose accounts are
            // cleared is read from the loaded row.
            var result = new BaseResult { Result = Result.Ok };

            var bankAccount = await _customerBankAccountRepository.Query()
                .FirstOrDefaultAsync(x => x.Id == id);

            if (bankAccount == null)
            {
                result.Result = Result.Error;
                result.Message = "Không tìm thấy tài khoản ngân hàng yêu cầu!";
                return result;
            }

            try
            {
                // Bỏ default của các tài khoản khác
                var otherAccounts = await _customerBankAccountRepository.Query()
                    .Where(x => x.CustomerId == bankAccount.CustomerId &&
                               x.Id != id &&
                               x.IsDefault)
                    .ToListAsync();

                foreach (var account in otherAccounts)
                {
                    account.IsDefault = false;
                    // Each account that loses its default flag is stamped with the current user's
                    // id and name, the same as the account being promoted.
                    account.UpdateCommonInt(currentUser.UserId, currentUser.UserName);
                    await _customerBankAccountRepository.UpdateAsync(account);
                }

                // Đặt tài khoản này làm default
                bankAccount.IsDefault = true;
                // Stamped and saved after the others are cleared, so a failure partway through can
                // leave the customer with no default.
                bankAccount.UpdateCommonInt(currentUser.UserId, currentUser.UserName);
                await _customerBankAccountRepository.UpdateAsync(bankAccount);

                result.Message = "Đặt tài khoản mặc định thành công!";
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = "Lỗi khi đặt tài khoản mặc định: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Tìm kiếm tài khoản ngân hàng theo keyword, customerId, bankCode
        /// </summary>
        /// <param name="keyword"></param>
        /// <param name="customerId"></param>
        /// <param name="bankCode"></param>
        /// <returns></returns>
        public async Task<List<CustomerBankAccountItem>> Search(
            string keyword = null,
            int? customerId = null,
            string bankCode = null)
        {
            // Each filter below narrows the query further, so all filters given must match at
            // once.
            IQueryable<CustomerBankAccount> query = _customerBankAccountRepository.Query()
                .Include(x => x.Customer);

            // Filter theo customerId nếu có
            if (customerId.HasValue && customerId.Value > 0)
            {
                query = query.Where(x => x.CustomerId == customerId.Value);
            }

            // Filter theo bankCode nếu có
            if (!string.IsNullOrWhiteSpace(bankCode))
            {
                // A substring match on BankCode. Unlike the keyword, it is not lowercased.
                query = query.Where(x => x.BankCode.Contains(bankCode));
            }

            // Filter theo keyword
            if (!string.IsNullOrWhiteSpace(keyword))
            {
                // Example: "  VCB " becomes "vcb", which is then matched as a substring of each
                // lowercased column, so the match ignores case.
                keyword = keyword.Trim().ToLower();
                // An account matches if any of these fields, or its customer's full name, contains
                // the keyword.
                query = query.Where(x =>
                    x.AccountNumber.ToLower().Contains(keyword) ||
                    x.AccountHolderName.ToLower().Contains(keyword) ||
                    x.BankName.ToLower().Contains(keyword) ||
                    x.BranchName.ToLower().Contains(keyword) ||
                    (x.Customer != null && x.Customer.FullName.ToLower().Contains(keyword)));
            }

            // Sorted with the default account first, then newest, and limited to 50 rows.
            return await query
                .OrderByDescending(x => x.IsDefault)
                .ThenByDescending(x => x.CreatedTime)
                .Take(50)
                .Select(x => x.ToItem())
                .ToListAsync();
        }

        /// <summary>
        /// Tìm kiếm tài khoản ngân hàng
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public async Task<SmartTableResult<CustomerBankAccountItem>> Search(SmartTableParam param)
        {
            // The paged search for table views. Its filters come from the table's search predicate
            // object.
            IQueryable<CustomerBankAccount> query = _customerBankAccountRepository.Query()
                .Include(x => x.Customer);

            // Keyword filter
            if (param.Search.PredicateObject != null)
            {
                if (param.Search.PredicateObject.Keyword != null)
                {
                    string keyword = param.Search.PredicateObject.Keyword;
                    // Trimmed before the empty check, so a keyword of only spaces adds no filter.
                    keyword = keyword.Trim().ToLower();
                    if (!string.IsNullOrEmpty(keyword))
                    {
                        query = query.Where(x =>
                            x.AccountNumber.ToLower().Contains(keyword) ||
                            x.AccountHolderName.ToLower().Contains(keyword) ||
                            x.BankName.ToLower().Contains(keyword) ||
                            x.BranchName.ToLower().Contains(keyword) ||
                            (x.Customer != null && x.Customer.FullName.ToLower().Contains(keyword)));
                    }
                }

                // Filter theo CustomerId nếu có
                if (param.Search.PredicateObject.CustomerId != null)
                {
                    // Zero or negative ids are ignored after the cast, as in the other Search.
                    int customerId = (int)param.Search.PredicateObject.CustomerId;
                    if (customerId > 0)
                    {
                        query = query.Where(x => x.CustomerId == customerId);
                    }
                }

                // Filter theo BankCode nếu có
                if (param.Search.PredicateObject.BankCode != null)
                {
                    string bankCode = param.Search.PredicateObject.BankCode;
                    if (!string.IsNullOrWhiteSpace(bankCode))
                    {
                        query = query.Where(x => x.BankCode.Contains(bankCode));
                    }
                }

                // From date
                if (param.Search.PredicateObject.CreatedStart != null && param.Search.PredicateObject.CreatedEnd != null)
                {
                    DateTimeOffset createdStart = param.Search.PredicateObject.CreatedStart;
                    DateTimeOffset createdEnd = param.Search.PredicateObject.CreatedEnd;
                    DateTimeOffset startParam = DateTimeHelper.StartOfDay(createdStart);
                    DateTimeOffset endParam = DateTimeHelper.EndOfDay(createdEnd);
                    // Both bounds are inclusive. They run from the DateTimeHelper.StartOfDay value
                    // of the start date to the EndOfDay value of the end date.
                    query = query.Where(x => x.CreatedTime >= startParam && x.CreatedTime <= endParam);
                }
            }

            // Replaces whatever sort the caller sent, so results are always ordered by
            // CreatedTime, newest first.
            param.Sort = new Sort { Predicate = "CreatedTime", Reverse = true };
            // Paging and counting are handed to ToSmartTableResultAsync, and each row is mapped
            // with ToItem.
            var result = await query.ToSmartTableResultAsync(param, x => x.ToItem());
            return result;
        }

        /// <summary>
        /// Tìm kiếm gợi ý tài khoản ngân hàng theo CustomerId
        /// </summary>
        /// <param name="customerId"></param>
        /// <param name="keyword"></param>
        /// <returns></returns>
        public async Task<List<CustomerBankAccountItem>> Suggest(int customerId, string keyword = null)
        {
            // The customer filter is always applied, even when customerId is 0.
            var query = _customerBankAccountRepository.Query()
                .Include(x => x.Customer)
                .Where(x => x.CustomerId == customerId);

            // Filter theo keyword nếu có
            if (!string.IsNullOrWhiteSpace(keyword))
            {
                keyword = keyword.Trim().ToLower();
                // The customer's name is not searched here, since every row already belongs to the
                // one customer.
                query = query.Where(x =>
                    x.AccountNumber.ToLower().Contains(keyword) ||
                    x.AccountHolderName.ToLower().Contains(keyword) ||
                    x.BankName.ToLower().Contains(keyword) ||
                    x.BranchName.ToLower().Contains(keyword));
            }

            // Default account first, then newest, with at most 10 suggestions.
            return await query
                .OrderByDescending(x => x.IsDefault)
                .ThenByDescending(x => x.CreatedTime)
                .Take(10)
                .Select(x => x.ToItem())
                .ToListAsync();
        }
    }
}
