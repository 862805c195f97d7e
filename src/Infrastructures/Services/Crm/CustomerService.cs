/*
 * Manages customer records for the back-office CRM: paged searching with role-based visibility,
 * quick suggestions, create and edit, soft delete, lock and unlock, login accounts, manager and
 * co-manager assignment, and Excel export. Every method reads and writes through the injected
 * repositories and returns a result object with a status and message, so most failures come back
 * to the caller rather than being thrown. Visibility works like this: users with the "Founder"
 * role see every customer, and everyone else sees customers managed by themselves or their
 * subordinates, plus customers where they hold an active co-manager row. Changing a customer's
 * manager also moves the customer's chat conversations to the new manager through the chat
 * alignment service. Customers flagged as the default customer are always excluded from searches,
 * suggestions and exports.
 */
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Identity;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Users;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Crm;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Users;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat;
using Microsoft.EntityFrameworkCore;
using Lada.Framework.Infrastructures.Services;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System.Drawing;

namespace Soldevel.BackEnd.Infrastructures.Services.Crm
{
    public class CustomerService : ICustomerService
    {
        /// <summary>
        /// Main customer store; every lookup below goes through its Query(), so any filtering that
        /// Query() applies also applies here.
        /// </summary>
        private readonly IRepository<Customer> _customerRepository;
        private readonly IRepository<Lada.Framework.Data.Domains.Categories.Location> _locationRepository;
        /// <summary>
        /// Used for batch lookups of manager display names and to lock, unlock or delete the login
        /// account linked to a customer.
        /// </summary>
        private readonly IUserRepository<Lada.Framework.Data.Domains.Identity.User> _userRepository;
        /// <summary>
        /// Supplies roles, the subordinate tree, staff suggestions, account creation and password
        /// reset; the visibility rules depend on it.
        /// </summary>
        private readonly IUserService _userService;
        private readonly IExcelFileService _excelFileService;
        /// <summary>
        /// Holds co-manager rows, which are soft-deleted through IsDeleted and reactivated rather
        /// than duplicated.
        /// </summary>
        private readonly IRepository<CustomerCoManager> _coManagerRepository;
        /// <summary>
        /// Called after a manager change to move the customer's chat conversations; its failures
        /// are logged and never roll back the assignment.
        /// </summary>
        private readonly IChatCustomerAlignmentService _chatAlignmentService;
        private readonly Microsoft.Extensions.Logging.ILogger<CustomerService> _logger;

        public CustomerService(IRepository<Customer> customerRepository, IRepository<Lada.Framework.Data.Domains.Categories.Location> locationRepository, IUserRepository<Lada.Framework.Data.Domains.Identity.User> userRepository, IUserService userService, IExcelFileService excelFileService, IRepository<CustomerCoManager> coManagerRepository, IChatCustomerAlignmentService chatAlignmentService, Microsoft.Extensions.Logging.ILogger<CustomerService> logger)
        {
            _customerRepository = customerRepository;
            _locationRepository = locationRepository;
            _userRepository = userRepository;
            _userService = userService;
            _excelFileService = excelFileService;
            _coManagerRepository = coManagerRepository;
            _chatAlignmentService = chatAlignmentService;
            _logger = logger;
        }

        /// <summary>
        /// Unscoped search that applies no role or user filter. Each predicate field is optional
        /// and narrows the query with AND. The sort is forced, and manager usernames are filled in
        /// after paging.
        /// </summary>
        public async Task<SmartTableResult<CustomerItem>> Search(SmartTableParam param)
        {
            IQueryable<Customer> query = _customerRepository.Query()
                .Where(c => !c.IsDefaultCustomer);

            if (param.Search.PredicateObject != null)
            {
                // The predicate object is dynamic, so a missing member or an incompatible value
                // type fails at runtime when read or converted.
                dynamic? search = param.Search.PredicateObject;

                if (search.Keyword != null)
                {
                    string keyword = search.Keyword;
                    // Both the keyword and the column are lowercased, so matching ignores case,
                    // e.g. " NGUYEN " becomes "nguyen" and matches "Nguyen Van A".
                    keyword = keyword.Trim().ToLower();
                    if (!string.IsNullOrEmpty(keyword))
                    {
                        query = query.Where(x =>
                            x.FullName.ToLower().Contains(keyword) ||
                            x.PhoneNumber.ToLower().Contains(keyword));
                    }
                }

                // Both bounds are required. If only one is supplied, no date filter is applied at
                // all.
                if (search.CreatedStart != null && search.CreatedEnd != null)
                {
                    DateTimeOffset start = search.CreatedStart;
                    DateTimeOffset end = search.CreatedEnd;
                    // The bounds are converted to local time and widened to whole days, so a range
                    // with the same start and end day covers that entire local day.
                    var startParam = DateTimeHelper.StartOfDay(start.ToLocalTime());
                    var endParam = DateTimeHelper.EndOfDay(end.ToLocalTime());

                    query = query.Where(x =>
                        x.CreatedTime >= startParam &&
                        x.CreatedTime <= endParam);
                }

                if (search.Status != null)
                {
                    CustomerStatus status = search.Status;
                    query = query.Where(x => x.Status == status);
                }

                if (search.Manager != null)
                {
                    int manager = search.Manager;
                    // A value of 1 keeps customers that have a manager. Any other number, such as
                    // 0 or 2, keeps customers with ManagerId 0.
                    if (manager == 1)
                    {
                        query = query.Where(x => x.ManagerId > 0);
                    }
                    else
                    {
                        query = query.Where(x => x.ManagerId == 0);
                    }
                }

                if (search.Account != null)
                {
                    int account = search.Account;
                    // Same two-way switch for the linked login account: 1 keeps UserId > 0, and
                    // anything else keeps UserId == 0.
                    if (account == 1)
                    {
                        query = query.Where(x => x.UserId > 0);
                    }
                    else
                    {
                        query = query.Where(x => x.UserId == 0);
                    }
                }

                // This stacks with the Manager filter above. For example, Manager=0 together with
                // ManagerId=5 can match nothing.
                if (search.ManagerId != null)
                {
                    int managerId = search.ManagerId;
                    query = query.Where(x => x.ManagerId == managerId);
                }
            }

            // Overwrites any client-supplied sort, so results are always newest Id first.
            param.Sort = new Sort() { Predicate = "Id", Reverse = true};

            SmartTableResult<CustomerItem> result = await query.ToSmartTableResultAsync(param, x => x.ToItem());

            if (result.Items.Any())
            {
                // Lấy tên người phụ trách
                var managerIds = result.Items.Where(i => i.ManagerId > 0).Select(m => m.ManagerId).Distinct().ToList();
                if (managerIds.Any())
                {
                    var users = _userRepository.Query().Where(u => managerIds.Contains(u.Id)).ToList();
                    foreach (var item in result.Items)
                    {
                        if (item.ManagerId > 0)
                        {
                            var user = users.FirstOrDefault(m => m.Id == item.ManagerId);
                            // Rows whose manager Id matches no user keep ManagerUsername unset.
                            if (user != null && user.Id > 0)
                            {
                                item.ManagerUsername = user.UserName;
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Tìm kiếm khách hàng được thực hiện bởi nhân viên (userId).
        /// Không phải Founder → chỉ tìm khách của NV cấp dưới + chính mình, hoặc khách mình đồng phụ trách.
        /// Founder → tìm tất cả.
        /// </summary>
        public async Task<SmartTableResult<CustomerItem>> Search(SmartTableParam param, int userId)
        {
            var result = new SmartTableResult<CustomerItem>();
            // A non-positive userId returns an empty result without touching the database.
            if (userId <= 0) return result;

            IQueryable<Customer> query = _customerRepository.Query()
                .Where(c => !c.IsDefaultCustomer);

            // Lọc theo user thực hiện: owner (ManagerId) hoặc người đồng phụ trách (CoManager) đều xem được
            var roles = await _userService.GetRolesAsync(userId);
            // The role check is an exact, case-sensitive match on "Founder". Any other role set
            // falls into the scoped branch.
            if (!roles.Any(r => r == "Founder"))
            {
                var scopeUserIds = await GetVisibleManagerIdsAsync(userId);
                // A customer is visible if its manager is the caller or one of the caller's
                // subordinates, or if the caller personally holds a non-deleted co-manager row.
                // Subordinates' co-manager rows do not count. The optional filters below can only
                // narrow this set further.
                query = query.Where(o =>
                    scopeUserIds.Contains(o.ManagerId) ||
                    o.CoManagers.Any(cm => cm.UserId == userId && !cm.IsDeleted));
            }

            if (param.Search.PredicateObject != null)
            {
                dynamic? search = param.Search.PredicateObject;

                if (search.Keyword != null)
                {
                    string keyword = search.Keyword;
                    keyword = keyword.Trim().ToLower();
                    if (!string.IsNullOrEmpty(keyword))
                    {
                        query = query.Where(x =>
                            x.FullName.ToLower().Contains(keyword) ||
                            x.PhoneNumber.ToLower().Contains(keyword));
                    }
                }

                if (search.CreatedStart != null && search.CreatedEnd != null)
                {
                    DateTimeOffset start = search.CreatedStart;
                    DateTimeOffset end = search.CreatedEnd;
                    var startParam = DateTimeHelper.StartOfDay(start.ToLocalTime());
                    var endParam = DateTimeHelper.EndOfDay(end.ToLocalTime());

                    query = query.Where(x =>
                        x.CreatedTime >= startParam &&
                        x.CreatedTime <= endParam);
                }

                if (search.Status != null)
                {
                    CustomerStatus status = search.Status;
                    query = query.Where(x => x.Status == status);
                }

                if (search.Manager != null)
                {
                    int manager = search.Manager;
                    if (manager == 1)
                    {
                        query = query.Where(x => x.ManagerId > 0);
                    }
                    else
                    {
                        query = query.Where(x => x.ManagerId == 0);
                    }
                }

                if (search.Account != null)
                {
                    int account = search.Account;
                    if (account == 1)
                    {
                        query = query.Where(x => x.UserId > 0);
                    }
                    else
                    {
                        query = query.Where(x => x.UserId == 0);
                    }
                }

                // Cannot widen visibility: a ManagerId outside scopeUserIds still has the scope
                // filter applied, so only customers the caller co-manages can match.
                if (search.ManagerId != null)
                {
                    int managerId = search.ManagerId;
                    query = query.Where(x => x.ManagerId == managerId);
                }
            }

            // Forced newest-first order, the same as the unscoped search. ExportExcel relies on
            // this ordering for its first page.
            param.Sort = new Sort() { Predicate = "Id", Reverse = true };
            result = await query.ToSmartTableResultAsync(param, x => x.ToItem());

            if (result.Items.Any())
            {
                // Lấy tên người phụ trách
                var managerIds = result.Items.Where(i => i.ManagerId > 0).Select(m => m.ManagerId).Distinct().ToList();
                if (managerIds.Any())
                {
                    var users = _userRepository.Query().Where(u => managerIds.Contains(u.Id)).ToList();
                    foreach (var item in result.Items)
                    {
                        if (item.ManagerId > 0)
                        {
                            var user = users.FirstOrDefault(m => m.Id == item.ManagerId);
                            if (user != null && user.Id > 0)
                            {
                                item.ManagerUsername = user.UserName;
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Danh sách Id nhân viên mà userId được phép thấy:
        /// chính userId + mọi cấp dưới trong cây tổ chức.
        /// </summary>
        private async Task<List<int>> GetVisibleManagerIdsAsync(int userId)
        {
            // The service's list is changed in place. The caller is appended when absent, so the
            // list is never empty and a user without subordinates still sees their own customers.
            var result = await _userService.GetSubordinateIdsAsync(userId);
            if (!result.Contains(userId)) result.Add(userId);
            return result;
        }

        /// <summary>
        /// Gợi ý nhân viên được gán quản lý khách hàng — áp dụng quyền hiển thị của khách (giống Search):
        /// Founder → tất cả nhân viên; còn lại → cấp dưới trong cây tổ chức + chính mình (có lọc keyword).
        /// </summary>
        public async Task<List<UserOptionItem>> SugManagers(string keyword, int userId)
        {
            // Mirrors Search: Founders get every staff member, and others are limited to the Ids
            // from GetVisibleManagerIdsAsync, with the keyword filter applied by SugUser in both
            // cases.
            if (userId <= 0) return new List<UserOptionItem>();

            var roles = await _userService.GetRolesAsync(userId);
            if (roles.Any(r => r == "Founder"))
            {
                return await _userService.SugUser(keyword, UserType.Staff);
            }

            var scopeUserIds = await GetVisibleManagerIdsAsync(userId);
            return await _userService.SugUser(keyword, UserType.Staff, "", null, null, userIds: scopeUserIds);
        }
        /// <summary>
        /// Returns at most 25 customers matching a keyword, newest first. A blank keyword or a
        /// non-positive userId returns an empty list.
        /// </summary>
        public async Task<List<CustomerSugItem>> Suggest(string keyword, int userId)
        {
            var result = new List<CustomerSugItem>();
            if (userId <= 0) return result;

            // Null or blank input becomes "", which then triggers the early return.
            keyword = !string.IsNullOrEmpty(keyword) ? keyword.Trim().ToLower() : "";
            if (string.IsNullOrEmpty(keyword)) return result;

            int limit = 25;
            var query = _customerRepository.Query().Where(c => !c.IsDefaultCustomer);

            var roles = await _userService.GetRolesAsync(userId);
            bool isFounder = roles.Any(r => r == "Founder");
            bool isPhoneSearch = TryGetFullPhoneNumber(keyword, out string phoneNumber);

            // Non-Founders are restricted only when the keyword is not a full phone number. Here
            // the restriction is the caller's own managed or co-managed customers, which is
            // narrower than Search because subordinates are not included. A full phone number
            // searches every non-default customer.
            if (!isFounder && !isPhoneSearch)
            {
                query = query.Where(c => c.ManagerId == userId || c.CoManagers.Any(cm => cm.UserId == userId && !cm.IsDeleted));
            }

            if (isPhoneSearch)
            {
                // Matches on the digits-only form, so "090-123-4567" is searched as "0901234567".
                query = query.Where(c => c.PhoneNumber.Contains(phoneNumber));
            }
            else
            {
                // The lowercased keyword is compared with the columns as stored, without
                // lowercasing them. Whether case is ignored therefore depends on the database
                // collation.
                query = query.Where(c => c.PhoneNumber.Contains(keyword) ||
                                         (!string.IsNullOrEmpty(c.UserName) && c.UserName.Contains(keyword)) ||
                                         (!string.IsNullOrEmpty(c.FullName) && c.FullName.Contains(keyword)));
            }

            result = query.OrderByDescending(c => c.CreatedTime).Take(limit).Select(c => c.ToSugItem()).ToList();

            return result;
        }

        /// <summary>
        /// Treats the keyword as a full phone number only if it contains nothing but digits, spaces
        /// and . - + ( ) and has at least 10 digits. Example: "(090) 123-4567" gives "0901234567",
        /// 10 digits, so true. "0901234" gives 7 digits, so false. "abc 0901234567" contains
        /// letters, so false.
        /// </summary>
        private static bool TryGetFullPhoneNumber(string keyword, out string phoneNumber)
        {
            phoneNumber = new string(keyword.Where(char.IsDigit).ToArray());
            bool isOnlyDigits = keyword.All(c => char.IsDigit(c) || c == ' ' || c == '.' || c == '-' || c == '+' || c == '(' || c == ')');
            return isOnlyDigits && phoneNumber.Length >= 10;
        }

        public async Task<CustomerResult> CreateOrUpdate(CustomerModel model)
        {
            Customer customer = model.ToEntity();
            // Stamps the editor's Id and name on the entity before the branch, so both create and
            // update carry them.
            customer = customer.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);

            if (customer.Id > 0)
            {
                return await Update(customer);
            }

            // On create, the user saving the record becomes its manager, so the new customer falls
            // inside that user's visibility scope.
            customer.ManagerId = model.UpdatedBy;
            return await Create(customer);
        }

        /// <summary>
        /// Changes one customer field picked by PropType. The Value string is trimmed before it is
        /// applied. A PropType not handled below changes nothing and still returns Success.
        /// </summary>
        public async Task<BaseResult> UpdateCustomerProp(CustomerPropModel model)
        {
            BaseResult result = new BaseResult() { Result = Result.Success };
            bool needUpdate = false;

            if(model.Id <= 0)
            {
                result.Result = Result.Fail;
                result.Message = "Thông tin khách hàng không hợp lệ!";
                return result;
            }

            var customer = await _customerRepository.Query().FirstOrDefaultAsync(c => c.Id == model.Id);
            if (customer == null || customer.Id <= 0)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy khách hàng yêu cầu!";
                return result;
            }

            switch(model.PropType)
            {
                case PropType.Name:
                    customer.FullName = model.Value.Trim();
                    needUpdate = true;
                    break;

                case PropType.PhoneNumber:
                    customer.PhoneNumber = model.Value.Trim();
                    needUpdate = true;
                    break;

                case PropType.Address:
                    customer.Address = model.Value.Trim();
                    needUpdate = true;
                    break;
                case PropType.Email:
                    customer.Email = model.Value.Trim();
                    needUpdate = true;
                    break;

                case PropType.Manager:
                    // int.Parse sits outside the try block, so a non-numeric value throws to the
                    // caller instead of returning a Fail result. The Id is stored without checking
                    // that such a user exists.
                    var managerId = int.Parse(model.Value.Trim());
                    customer.ManagerId = managerId;
                    needUpdate = true;
                    break;

                case PropType.Status:
                    CustomerStatus status = CustomerStatus.Active;
                    // Parsing ignores case, so "inactive" works. A value that cannot be parsed
                    // leaves needUpdate false, and the method still reports Success.
                    if (Enum.TryParse<CustomerStatus>(model.Value.Trim(), true, out status))
                    {
                        customer.Status = status;
                        needUpdate = true;
                    }
                    break;
            }

            if (needUpdate)
            {
                try
                {
                    await _customerRepository.UpdateAsync(customer);
                }
                catch(Exception ex)
                {
                    result.Result = Result.Error;
                    // The message carries ex.ToString(), which includes the stack trace, not only
                    // the exception message.
                    result.Message = ex.ToString();
                }
            }

            return result;
        }
        
        /// <summary>
        /// Reads one field as a string in the same format UpdateCustomerProp parses: the manager as
        /// a decimal Id and the status as its enum name. If the customer is missing, an empty model
        /// with Id 0 is returned.
        /// </summary>
        public async Task<CustomerPropModel> GetCustomerProp(int customerId, PropType propType)
        {
            CustomerPropModel result = new CustomerPropModel();
            if(customerId <= 0)
            {
                return result;
            }

            var customer = await _customerRepository.Query().FirstOrDefaultAsync(c => c.Id == customerId);
            if(customer == null || customer.Id <= 0)
            {
                return result;
            }

            result.Id = customer.Id;
            result.PropType = propType;
            switch (propType)
            {
                case PropType.Name:
                    result.Value = customer.FullName;
                    break;

                case PropType.PhoneNumber:
                    result.Value = customer.PhoneNumber;
                    break;

                case PropType.Address:
                    result.Value = customer.Address;
                    break;

                case PropType.Email:
                    result.Value = customer.Email;
                    break;

                case PropType.Manager:
                    result.Value = customer.ManagerId.ToString();
                    break;

                case PropType.Status:
                    result.Value = customer.Status.ToString();
                    break;
            }


            return result;
        }

        /// <summary>
        /// Inserts a new customer after uniqueness checks on phone number and, when present, email.
        /// Any exception becomes an Error result with Id 0.
        /// </summary>
        private async Task<CustomerResult> Create(Customer customer)
        {
            CustomerResult result = new CustomerResult();

            try
            {
                // Check if phone number has already been used by another customer
                var phoneCus = await _customerRepository.Query().FirstOrDefaultAsync(c => c.PhoneNumber == customer.PhoneNumber);
                // A blank email skips the email uniqueness check, so many customers may have no
                // email.
                var emailCus = string.IsNullOrWhiteSpace(customer.Email)
                    ? null
                    : await _customerRepository.Query().FirstOrDefaultAsync(c => c.Email == customer.Email);

                // The phone clash is checked first, so when both values clash the phone message is
                // the one returned.
                if (phoneCus != null && phoneCus.Id > 0)
                {
                    result.Result = Result.Fail;
                    result.Message = "Số điện thoại đã tồn tại";
                    result.Id = 0;

                    return result;
                }

                if (emailCus != null && emailCus.Id > 0)
                {
                    result.Result = Result.Fail;
                    result.Message = "Email đã tồn tại";
                    result.Id = 0;

                    return result;
                }

                await _customerRepository.InsertAsync(customer);
                // The returned Id is read from the entity after InsertAsync, so it depends on the
                // insert setting the generated key.
                result.Id = customer.Id;
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.ToString();
                result.Id = 0;
            }

            return result;
        }

        

        /// <summary>
        /// Copies only the editable fields onto the tracked row. Status, UserId, UserName and the
        /// default-customer flag are kept from the database. No phone or email uniqueness check
        /// runs here, unlike in Create.
        /// </summary>
        private async Task<CustomerResult> Update(Customer customer)
        {
            CustomerResult result = new CustomerResult() { Result = Result.Success};

            var customerForUpdate = await _customerRepository.Query()
                .FirstOrDefaultAsync(c => c.Id == customer.Id);
            if (customerForUpdate == null || customer.Id <= 0)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy khách hàng yêu cầu!";
                return result;
            }

            try
            {
                customerForUpdate.FullName = customer.FullName;
                customerForUpdate.PhoneNumber = customer.PhoneNumber;
                customerForUpdate.Address = customer.Address;
                customerForUpdate.Email = customer.Email;
                customerForUpdate.ZaloContact = customer.ZaloContact;
                customerForUpdate.FacebookContact = customer.FacebookContact;
                customerForUpdate.ManagerId = customer.ManagerId;
                customerForUpdate.UseCustomPriceList = customer.UseCustomPriceList;

                // Called without arguments here, unlike the stamp in CreateOrUpdate.
                customerForUpdate = customerForUpdate.UpdateCommonInt();
                await _customerRepository.UpdateAsync(customerForUpdate);

                result.Id = customerForUpdate.Id;
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.ToString();
            }

            return result;
        }

        /// <summary>
        /// Returns an empty model when the Id is non-positive or unknown. The manager details are
        /// loaded only when a manager is assigned.
        /// </summary>
        public async Task<CustomerModel> GetById(int id)
        {
            CustomerModel result = new CustomerModel();
            if(id <= 0)
            {
                return result;
            }

            var customer = await _customerRepository.Query().FirstOrDefaultAsync(c => c.Id == id);
            if(customer == null || customer.Id <= 0)
            {
                return result;
            }

            result = customer.ToModel();

            if(customer.ManagerId > 0)
            {
                result.Manager = await _userService.GetByIdAsync(customer.ManagerId);
            }

            return result;
        }

        /// <summary>
        /// Soft delete: the row is flagged IsDeleted and stamped with the acting user, and nothing
        /// is physically removed. The linked login account is left untouched.
        /// </summary>
        public async Task<BaseResult> Delete(int id, Lada.Framework.Infrastructures.CurrentUser currentUser)
        {
            BaseResult result = new BaseResult() { Result = Result.Success };

            var customerForUpdate = await _customerRepository.Query()
                .FirstOrDefaultAsync(c => c.Id == id);
            if (customerForUpdate == null)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy bản ghi yêu cầu";
                return result;
            }

            try
            {
                customerForUpdate.IsDeleted = true;
                // The stamp records who made the change using the current user's Id and name.
                customerForUpdate = customerForUpdate.UpdateCommonInt(currentUser.UserId, currentUser.UserName);

                await _customerRepository.UpdateAsync(customerForUpdate);
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Marks the customer Inactive and, if a login is linked, locks that login for 20 years.
        /// These are two separate saves, so if the user update throws, the customer stays Inactive
        /// and the result is Error.
        /// </summary>
        public async Task<BaseResult> Lock(int id, Lada.Framework.Infrastructures.CurrentUser currentUser)
        {
            BaseResult result = new BaseResult() { Result = Result.Success };

            var customerForUpdate = await _customerRepository.Query()
                .FirstOrDefaultAsync(c => c.Id == id);
            if (customerForUpdate == null)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy bản ghi yêu cầu";
                return result;
            }

            try
            {
                customerForUpdate.Status = CustomerStatus.Inactive;
                customerForUpdate = customerForUpdate.UpdateCommonInt(currentUser.UserId, currentUser.UserName);

                await _customerRepository.UpdateAsync(customerForUpdate);

                if (customerForUpdate.UserId > 0)
                {
                    var user = await _userRepository.Query().FirstOrDefaultAsync(u => u.Id == customerForUpdate.UserId);
                    if (user != null && user.Id > 0)
                    {
                        user.LockoutEnabled = true;
                        // The lockout end is taken from the helper's current time, not from the
                        // database clock.
                        user.LockoutEnd = DateTimeHelper.CurrentTime().AddYears(20);
                        await _userRepository.UpdateAsync(user);
                    }
                }
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Reverses Lock: status goes back to Active, and the linked login keeps lockout enabled
        /// but with an end 20 minutes in the past, so the lockout has already expired.
        /// </summary>
        public async Task<BaseResult> UnLock(int id, Lada.Framework.Infrastructures.CurrentUser currentUser)
        {
            BaseResult result = new BaseResult() { Result = Result.Success };

            var customerForUpdate = await _customerRepository.Query()
                .FirstOrDefaultAsync(c => c.Id == id);
            if (customerForUpdate == null)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy bản ghi yêu cầu";
                return result;
            }

            try
            {
                customerForUpdate.Status = CustomerStatus.Active;
                customerForUpdate = customerForUpdate.UpdateCommonInt(currentUser.UserId, currentUser.UserName);

                await _customerRepository.UpdateAsync(customerForUpdate);

                if (customerForUpdate.UserId > 0)
                {
                    var user = await _userRepository.Query().FirstOrDefaultAsync(u => u.Id == customerForUpdate.UserId);
                    if (user != null && user.Id > 0)
                    {
                        user.LockoutEnabled = true;
                        user.LockoutEnd = DateTimeHelper.CurrentTime().AddMinutes(-20);
                        await _userRepository.UpdateAsync(user);
                    }
                }
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Resets the password of the customer's linked login through the user service. It fails
        /// early when the customer is missing or has no linked account.
        /// </summary>
        public async Task<UserResult> SetPassword(CustomerSetPasswordModel model, Lada.Framework.Infrastructures.CurrentUser currentUser)
        {
            UserResult result = new UserResult();

            var customer = await _customerRepository.Query().FirstOrDefaultAsync(c => c.Id == model.CustomerId);
            if (customer == null)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy khách hàng";
                return result;
            }

            if (customer.UserId <= 0)
            {
                result.Result = Result.Fail;
                result.Message = "Khách hàng chưa có tài khoản đăng nhập";
                return result;
            }

            result = await _userService.ResetPasswordByAdmin(customer.UserId.GetValueOrDefault(), model.Password, currentUser);
            // The account Id from the user service is cleared, so the returned result never
            // carries the login's Id.
            result.UserId = 0;
            return result;
        }

        /// <summary>
        /// Creates a login for an active customer that has none, then links it. Checks run in this
        /// order: the customer exists, has no account, is Active, and has an email.
        /// </summary>
        public async Task<RegisterResult> RegisterAccount(RegisterCustomerAccountModel model, Lada.Framework.Infrastructures.CurrentUser currentUser)
        {
            RegisterResult result = new RegisterResult();

            var customer = await _customerRepository.Query().FirstOrDefaultAsync(c => c.Id == model.CustomerId);
            if (customer == null)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy khách hàng";
                return result;
            }

            if (customer.UserId > 0)
            {
                result.Result = Result.Fail;
                result.Message = "Khách hàng đã có tài khoản đăng nhập";
                return result;
            }

            if (customer.Status != CustomerStatus.Active)
            {
                result.Result = Result.Fail;
                result.Message = "Khách hàng đang dừng hoạt động, không tạo được tài khoản";
                return result;
            }

            // Tài khoản đăng nhập lấy thông tin (họ tên / sđt / địa chỉ / email) từ khách hàng,
            // chỉ thu username + password. Khách hàng phải có email.
            if (string.IsNullOrWhiteSpace(customer.Email))
            {
                result.Result = Result.Fail;
                result.Message = "Khách hàng chưa có email — cập nhật email cho khách hàng trước khi tạo tài khoản";
                return result;
            }

            // Bước 1: tạo tài khoản.
            var accountResult = await _userService.CreateCustomerAccount(new CreateCustomerAccountModel
            {
                UserName = model.UserName,
                Password = model.Password,
                FullName = customer.FullName,
                Email = customer.Email,
                PhoneNumber = customer.PhoneNumber,
                Address = customer.Address ?? ""
            }, currentUser);

            // A non-success result or a missing UserId passes the service's result, message and
            // error list straight back, and the customer is not changed.
            if (accountResult.Result != Result.Success || accountResult.UserId <= 0)
            {
                result.Result = accountResult.Result;
                result.Message = accountResult.Message;
                result.ErrorList = accountResult.ErrorList;
                return result;
            }

            // Bước 2: gắn tài khoản vào khách hàng; nếu lỗi thì hủy tài khoản.
            try
            {
                customer.UserId = accountResult.UserId;
                // The stored username is the trimmed request value, while the untrimmed one was
                // sent to account creation.
                customer.UserName = model.UserName?.Trim() ?? "";
                customer = customer.UpdateCommonInt(currentUser.UserId, currentUser.UserName);
                await _customerRepository.UpdateAsync(customer);
            }
            catch (Exception ex)
            {
                // Compensating step: when the customer cannot be linked, the new login is deleted
                // so no orphan account remains. If the deletion itself throws, that exception
                // escapes this method.
                var user = await _userRepository.Query().FirstOrDefaultAsync(u => u.Id == accountResult.UserId);
                if (user != null) await _userRepository.DeleteAsync(user);

                result.Result = Result.Error;
                result.Message = "Tạo được tài khoản nhưng không gắn được vào khách hàng, đã hủy tài khoản: " + ex.Message;
                return result;
            }

            result.Result = Result.Success;
            result.Message = "Tạo tài khoản thành công";
            return result;
        }

        /// <summary>
        /// Returns the manager Id plus username and full name when that user exists. Otherwise it
        /// returns an empty or partly filled model.
        /// </summary>
        public async Task<AssignManagerModel> GetManagerById(int id)
        {
            AssignManagerModel result = new AssignManagerModel();
            if (id <= 0) return result;

            var customer = await _customerRepository.Query().FirstOrDefaultAsync(c => c.Id == id);
            if (customer == null || customer.Id <= 0) return result;

            result.ManagerId = customer.ManagerId;

            if (result.ManagerId > 0)
            {
                var user = await _userRepository.Query().FirstOrDefaultAsync(u => u.Id == customer.ManagerId);
                if (user != null && user.Id > 0)
                {
                    result.ManagerUserName = user.UserName;
                    result.ManagerFullName = user.FullName;
                }
            }

            return result;
        }

        /// <summary>
        /// Saves the new manager and, only if it differs from the previous one, asks the chat
        /// service to move the customer's conversations. cutChatReadAccess is passed through to
        /// decide whether the previous manager loses read access.
        /// </summary>
        public async Task<BaseResult> AssignManager(AssignManagerModel model, bool cutChatReadAccess = false)
        {
            BaseResult result = new BaseResult();

            var customer = await _customerRepository.Query().FirstOrDefaultAsync(c => c.Id == model.Id);
            if (customer == null)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy bản ghi yêu cầu";
                return result;
            }

            // The previous manager is captured before the change, so the comparison below reflects
            // the value that was in the database.
            int nguoiCu = customer.ManagerId;

            try
            {
                customer.ManagerId = model.ManagerId;
                customer = customer.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);

                await _customerRepository.UpdateAsync(customer);
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.Message;
                // A failed save returns before any chat sync, so conversations never move without
                // the assignment.
                return result;
            }

            // Đồng bộ hội thoại chat của khách hàng sang nhân viên phụ trách mới,
            // sau khi đã đổi người quản lý khách.
            if (nguoiCu != model.ManagerId)
            {
                try
                {
                    await _chatAlignmentService.MoveConversationsToManagerAsync(
                        model.Id, model.ManagerId, cutChatReadAccess,
                        model.UpdatedBy, model.UpdatedByUserName);
                }
                catch (Exception ex)
                {
                    // A chat sync failure is only logged. The result stays as built, and the
                    // reassignment is not undone.
                    _logger.LogError(ex,
                        "Đổi người phụ trách khách {CustomerId} xong nhưng không kéo được hội thoại chat sang nhân viên {ManagerId}",
                        model.Id, model.ManagerId);
                }
            }

            return result;
        }

        /// <summary>
        /// Reassigns many customers one by one. Each customer is saved and its chat synced
        /// separately, and the previous manager always keeps chat read access.
        /// </summary>
        public async Task<BaseResult> BulkAssignManager(BulkAssignManagerModel model)
        {
            BaseResult result = new BaseResult();

            if (model.CustomerIds == null || model.CustomerIds.Count == 0)
            {
                result.Result = Result.Fail;
                result.Message = "Danh sách khách hàng trống";
                return result;
            }

            try
            {
                // Ids with no matching row are skipped without error. They only show up as the
                // difference between the counts in the final message.
                var customers = _customerRepository.Query()
                    .Where(c => model.CustomerIds.Contains(c.Id))
                    .ToList();

                foreach (var customer in customers)
                {
                    int nguoiCu = customer.ManagerId;
                    customer.ManagerId = model.ManagerId;
                    // Stamps the updater fields directly instead of calling UpdateCommonInt, so
                    // any other fields that call sets are not touched.
                    customer.UpdatedBy = model.UpdatedBy;
                    customer.UpdatedByUserName = model.UpdatedByUserName;

                    // Saves one customer at a time. If one save throws, the loop stops, earlier
                    // customers stay reassigned, and the result becomes Error.
                    await _customerRepository.UpdateAsync(customer);

                    // Đồng bộ hội thoại chat (không cắt quyền đọc của người cũ)
                    if (nguoiCu != model.ManagerId)
                    {
                        try
                        {
                            await _chatAlignmentService.MoveConversationsToManagerAsync(
                                customer.Id, model.ManagerId, cutReadAccess: false,
                                model.UpdatedBy, model.UpdatedByUserName);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex,
                                "Gán hàng loạt: đổi người phụ trách khách {CustomerId} xong nhưng không kéo được hội thoại chat sang nhân viên {ManagerId}",
                                customer.Id, model.ManagerId);
                        }
                    }
                }

                // Example: CustomerIds [5, 7, 9] where 9 does not exist gives "2/3". A duplicated
                // Id counts twice in the denominator but matches one row.
                result.Message = $"Đã gán thành công {customers.Count}/{model.CustomerIds.Count} khách hàng";
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Sets the status and reports success as a bool. A missing customer or any exception while
        /// saving gives false with no message.
        /// </summary>
        public async Task<bool> UpdateCustomerStatus(int id, CustomerStatus status)
        {
            var customer = await _customerRepository.Query().FirstOrDefaultAsync(c => c.Id == id);
            if (customer == null) return false;

            try
            {
                customer.Status = status;
                customer = customer.UpdateCommonInt();
                await _customerRepository.UpdateAsync(customer);
                return true;
            }
            catch
            {
                return false;
            }
        }

        // ==================== Export ====================

        public async Task<Lada.Framework.DTO.BaseResult> ExportExcel(Lada.Framework.DTO.SmartTable.SmartTableParam param, int userId)
        {
            var result = new Lada.Framework.DTO.BaseResult();

            try
            {
                // Replaces the caller's paging with the first page of 5000, so at most the 5000
                // newest matching customers are exported.
                param.Pagination = new Lada.Framework.DTO.SmartTable.Pagination { PageIndex = 1, PageSize = 5000 };
                var searchResult = await this.Search(param, userId);
                var items = searchResult.Items?.ToList() ?? new List<CustomerItem>();

                if (items.Count == 0)
                {
                    result.Result = Lada.Framework.DTO.Result.Fail;
                    result.Message = "Không có dữ liệu để xuất.";
                    return result;
                }

                using var package = new OfficeOpenXml.ExcelPackage();
                var sheet = package.Workbook.Worksheets.Add("Danh sách khách hàng");

                string[] headers = { "STT", "Họ và tên", "Số điện thoại", "Email", "Địa chỉ", "Tài khoản", "Người quản lý", "Trạng thái", "Ngày tạo" };
                for (int i = 0; i < headers.Length; i++)
                {
                    // EPPlus cells are 1-based, so the headers fill row 1 from column 1.
                    sheet.Cells[1, i + 1].Value = headers[i];
                }

                int row = 2;
                foreach (var item in items)
                {
                    // The sequence number is the row minus the header, so the first data row (row
                    // 2) is numbered 1.
                    sheet.Cells[row, 1].Value = row - 1;
                    sheet.Cells[row, 2].Value = item.FullName;
                    sheet.Cells[row, 3].Value = item.PhoneNumber;
                    sheet.Cells[row, 4].Value = item.Email;
                    sheet.Cells[row, 5].Value = item.Address;
                    // Customers without a linked login show a placeholder instead of a username,
                    // and the next column does the same for customers without a manager.
                    sheet.Cells[row, 6].Value = item.UserId > 0 ? item.UserName : "Chưa có";
                    sheet.Cells[row, 7].Value = item.ManagerId > 0 ? item.ManagerUsername : "Chưa gán";
                    sheet.Cells[row, 8].Value = item.StatusName;
                    // The creation time is written as a raw value, with no cell number format set
                    // for it.
                    sheet.Cells[row, 9].Value = item.CreatedTime;
                    row++;
                }

                // Styling covers only the header row, across every header column.
                var headerRange = sheet.Cells[1, 1, 1, headers.Length];
                headerRange.Style.Font.Bold = true;
                headerRange.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                headerRange.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(237, 27, 47));
                headerRange.Style.Font.Color.SetColor(Color.White);
                headerRange.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                headerRange.Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;

                if (items.Count > 0)
                {
                    // The border range spans the header plus one row per item. For example, 3
                    // items give rows 1 to 4 by 9 columns.
                    var borderRange = sheet.Cells[1, 1, items.Count + 1, headers.Length];
                    borderRange.Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                    borderRange.Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                    borderRange.Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                    borderRange.Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                }

                // Column widths are fitted after all values are written, so they match the longest
                // content.
                sheet.Cells.AutoFitColumns();

                // Persistence and URL generation are left to the Excel file service. The two
                // string arguments are passed through as given.
                var fileResult = await _excelFileService.SaveExcelFileAsync(package, "DanhSachKhachHang", "customers");
                if (fileResult.Result == Lada.Framework.DTO.Result.Success)
                {
                    result.Result = Lada.Framework.DTO.Result.Success;
                    result.Message = fileResult.FileUrl;
                }
                else
                {
                    result.Result = fileResult.Result;
                    result.Message = fileResult.Message;
                }
            }
            catch (Exception ex)
            {
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = "Lỗi khi xuất Excel: " + ex.Message;
            }

            return result;
        }

        // ==================== Đồng quản lý ====================

        public async Task<List<CustomerCoManagerItem>> GetCoManagers(int customerId)
        {
            if (customerId <= 0) return new List<CustomerCoManagerItem>();

            var coManagers = await _coManagerRepository.Query()
                .Where(cm => cm.CustomerId == customerId && !cm.IsDeleted)
                .OrderBy(cm => cm.CreatedTime)
                .ToListAsync();

            var userIds = coManagers.Select(cm => cm.UserId).Distinct().ToList();
            // An empty co-manager list skips the user query entirely.
            var users = userIds.Any()
                ? await _userRepository.Query().Where(u => userIds.Contains(u.Id)).ToListAsync()
                : new List<Lada.Framework.Data.Domains.Identity.User>();

            return coManagers.Select(cm =>
            {
                var u = users.FirstOrDefault(u => u.Id == cm.UserId);
                return new CustomerCoManagerItem
                {
                    Id = cm.Id,
                    CustomerId = cm.CustomerId,
                    UserId = cm.UserId,
                    UserName = cm.UserName,
                    FullName = u?.FullName ?? cm.UserName,
                    CreatedTime = cm.CreatedTime?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? ""
                };
            }).ToList();
        }

        /// <summary>
        /// Grants a staff member co-manager access to a customer. Adding the same person again is
        /// idempotent, and a soft-deleted row is reactivated instead of a duplicate being inserted.
        /// </summary>
        public async Task<BaseResult> AddCoManager(int customerId, int userId, string userName)
        {
            var result = new BaseResult { Result = Result.Success };

            // Người phụ trách chính đã có quyền — không cần thêm
            var customer = await _customerRepository.Query().FirstOrDefaultAsync(c => c.Id == customerId);
            if (customer == null)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy khách hàng";
                return result;
            }
            // The customer's own manager gets no co-manager row and a Success result, because
            // ManagerId already grants visibility.
            if (customer.ManagerId == userId) return result;  // P.TH vẫn xem được do quyền owner

            // Đã có bản ghi (kể cả đã soft-delete)?
            var existing = await _coManagerRepository.Query()
                .FirstOrDefaultAsync(cm => cm.CustomerId == customerId && cm.UserId == userId);
            // An existing active row is left as it is, and the method still returns Success.
            if (existing != null)
            {
                if (existing.IsDeleted)
                {
                    existing.IsDeleted = false;
                    existing.UpdatedTime = System.DateTimeOffset.Now;
                    // The reactivation is outside the try block, so a failure here throws to the
                    // caller instead of returning Error.
                    await _coManagerRepository.UpdateAsync(existing);
                }
                return result;
            }

            try
            {
                // Both the creator and the updater are stamped as the co-manager themselves, using
                // the supplied userId and userName.
                var coManager = new CustomerCoManager
                {
                    CustomerId = customerId,
                    UserId = userId,
                    UserName = userName,
                    CreatedTime = System.DateTimeOffset.Now,
                    UpdatedTime = System.DateTimeOffset.Now,
                    CreatedBy = userId,
                    UpdatedBy = userId,
                    CreatedByUserName = userName,
                    UpdatedByUserName = userName
                };
                await _coManagerRepository.InsertAsync(coManager);
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Soft-deletes a co-manager row, which immediately removes that person's co-manager
        /// visibility in Search and Suggest.
        /// </summary>
        public async Task<BaseResult> RemoveCoManager(int coManagerId, int requestUserId)
        {
            var result = new BaseResult { Result = Result.Success };

            // Only active rows are found, so removing the same row twice returns Fail the second
            // time.
            var coManager = await _coManagerRepository.Query()
                .FirstOrDefaultAsync(cm => cm.Id == coManagerId && !cm.IsDeleted);
            if (coManager == null)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy bản ghi đồng quản lý";
                return result;
            }

            try
            {
                coManager.IsDeleted = true;
                coManager.UpdatedBy = requestUserId;
                // Only the updater Id and time are stamped here, and the updater username keeps
                // its previous value.
                coManager.UpdatedTime = System.DateTimeOffset.Now;
                await _coManagerRepository.UpdateAsync(coManager);
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.Message;
            }

            return result;
        }
    }
}
