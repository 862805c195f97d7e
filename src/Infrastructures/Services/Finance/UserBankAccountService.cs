/*
 * Manages users' bank accounts. It offers paged searches over all accounts or over one user's
 * accounts, lookups by id, create-or-update with at most one default account per user, and two
 * delete paths. Each query starts from the account repository's Query() with User and Bank loaded.
 * The searches also load Expenses before ToSmartTableResultAsync pages the query and maps each
 * entity to a list item. CreateOrUpdate validates the model and confirms the referenced bank and
 * user exist before writing. The write methods report outcomes through BaseResult and turn any
 * exception into an invalid result that carries its message.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Microsoft.EntityFrameworkCore;
using Soldevel.BackEnd.Infrastructures.Services.Identity;

namespace Soldevel.BackEnd.Infrastructures.Services.Finance;

public class UserBankAccountService : IUserBankAccountService
{
    private readonly IRepository<UserBankAccount> _userBankAccountRepository;
    private readonly IRepository<Bank> _bankRepository;
    /// <summary>
    /// This user repository is used only to confirm that the model's UserId refers to an existing
    /// user.
    /// </summary>
    private readonly IUserRepository<global::Lada.Framework.Data.Domains.Identity.User> _userRepository;
    private readonly IPermissionService _permissionService;

    public UserBankAccountService(
        IRepository<UserBankAccount> userBankAccountRepository,
        IRepository<Bank> bankRepository,
        IUserRepository<global::Lada.Framework.Data.Domains.Identity.User> userRepository,
        IPermissionService permissionService)
    {
        _userBankAccountRepository = userBankAccountRepository;
        _bankRepository = bankRepository;
        _userRepository = userRepository;
        _permissionService = permissionService;
    }

    /// <summary>
    /// Deleted-marked accounts are left out by the repository's Query().
    /// </summary>
    public async Task<SmartTableResult<UserBankAccountItem>> Search(SmartTableParam param)
    {
        // Tạo truy vấn ban đầu với Include
        IQueryable<UserBankAccount> query = _userBankAccountRepository.Query()
            .Include(x => x.User)
            .Include(x => x.Bank)
            .Include(x => x.Expenses);

        // Áp dụng logic lọc nhiều tiêu chí
        if (param.Search.PredicateObject is not null)
        {
            // Lọc theo Keyword (tìm kiếm chung)
            if (param.Search.PredicateObject.Keyword != null)
            {
                // The keyword is trimmed and lowercased once. The holder name, bank brand, bank
                // code and user name are lowercased before comparing, so a keyword of "  Abc "
                // becomes "abc" and matches a bank code stored as "ABC". The account number is
                // compared without lowercasing.
                string keyword = param.Search.PredicateObject.Keyword;
                keyword = keyword.Trim().ToLower();
                query = query.Where(x =>
                    x.AccountNumber.Contains(keyword) ||
                    x.AccountHolderName.ToLower().Contains(keyword) ||
                    (x.Bank != null && x.Bank.BrandName.ToLower().Contains(keyword)) ||
                    (x.Bank != null && x.Bank.BankCode.ToLower().Contains(keyword)) ||
                    (x.User != null && x.User.UserName != null && x.User.UserName.ToLower().Contains(keyword))
                );
            }

            // Lọc theo UserId
            if (param.Search.PredicateObject.UserId != null && param.Search.PredicateObject.UserId > 0)
            {
                // Only a positive UserId narrows the results; zero or a negative value keeps every
                // user's accounts in the query.
                int userId = param.Search.PredicateObject.UserId;
                query = query.Where(x => x.UserId == userId);
            }

            // Lọc theo IsDefault
            if (param.Search.PredicateObject.IsDefault != null)
            {
                // When IsDefault is supplied, only accounts whose flag equals it remain, so false
                // returns just the non-default accounts.
                bool isDefault = param.Search.PredicateObject.IsDefault;
                query = query.Where(x => x.IsDefault == isDefault);
            }
        }

        // Sắp xếp mặc định theo CreatedTime giảm dần
        param.Sort = new Sort
        {
            Predicate = nameof(UserBankAccount.CreatedTime),
            Reverse = true,
        };

        // Chuyển đổi kết quả và map thủ công sang DTO
        var result = await query.ToSmartTableResultAsync(param, userBankAccount => userBankAccount.ToItem());
        // The Sort assigned above replaces whatever sort the caller sent, so pages are ordered
        // newest first by CreatedTime. Paging and mapping to UserBankAccountItem happen inside
        // ToSmartTableResultAsync.
        return result;
    }

    public async Task<UserBankAccountModel> GetById(int id)
    {
        var entity = await _userBankAccountRepository.Query()
            .Include(x => x.User)
            .Include(x => x.Bank)
            .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);
        
        // A missing or deleted account yields a new, empty model rather than null, so callers can
        // detect a miss only from the model's default values.
        if (entity is null)
            return new UserBankAccountModel();

        return entity.ToModel();
    }

    /// <summary>
    /// Validation stops at the first failure in this order: account number, holder name, bank id,
    /// bank existence, user id, user existence. Each failure returns ObjectIsInvalid with its own
    /// message and writes nothing.
    /// </summary>
    public async Task<BaseResult> CreateOrUpdate(UserBankAccountModel model)
    {
        var result = new BaseResult();
        try
        {
            // Validation
            if (string.IsNullOrEmpty(model.AccountNumber))
            {
                result.Result = Result.ObjectIsInvalid;
                result.Message = "Số tài khoản không được để trống";
                return result;
            }

            if (string.IsNullOrEmpty(model.AccountHolderName))
            {
                result.Result = Result.ObjectIsInvalid;
                result.Message = "Tên chủ tài khoản không được để trống";
                return result;
            }

            if (model.BankId <= 0)
            {
                result.Result = Result.ObjectIsInvalid;
                result.Message = "Ngân hàng không được để trống";
                return result;
            }

            // Kiểm tra Bank tồn tại
            var bank = await _bankRepository.GetByIdAsync(model.BankId);
            if (bank is null)
            {
                result.Result = Result.ObjectIsInvalid;
                result.Message = "Ngân hàng không tồn tại";
                return result;
            }

            // Kiểm tra User tồn tại
            if (model.UserId <= 0)
            {
                result.Result = Result.ObjectIsInvalid;
                result.Message = "UserId không hợp lệ";
                return result;
            }
            
            var user = await _userRepository.GetByIdAsync(model.UserId);
            if (user is null)
            {
                result.Result = Result.ObjectIsInvalid;
                result.Message = "Người dùng không tồn tại";
                return result;
            }

            UserBankAccount entity;
            
            // A positive Id updates an existing row; zero or a negative Id creates a new one.
            if (model.Id > 0)
            {
                // Update
                entity = await _userBankAccountRepository.GetByIdAsync(model.Id);
                if (entity is null)
                {
                    result.Result = Result.ObjectIsInvalid;
                    result.Message = "Tài khoản ngân hàng không tồn tại";
                    return result;
                }

                // On update only these fields and the updated audit stamps are copied. UserId and
                // IsDefault are not assigned here, so a false IsDefault in the model leaves the
                // stored flag as it was.
                entity.AccountNumber = model.AccountNumber;
                entity.AccountHolderName = model.AccountHolderName;
                entity.BankId = model.BankId;
                entity.Note = model.Note ?? string.Empty;
                // UserId không cho phép thay đổi khi update
                
                entity.UpdatedTime = DateTimeOffset.Now;
                entity.UpdatedBy = model.UpdatedBy;
                entity.UpdatedByUserName = model.UpdatedByUserName;

                await _userBankAccountRepository.UpdateAsync(entity);
            }
            else
            {
                // Create
                entity = model.ToEntity();
                // A new account gets only the created audit stamps here; its updated stamps are
                // set only if the default-switch step below runs.
                entity.CreatedTime = DateTimeOffset.Now;
                entity.CreatedBy = model.CreatedBy;
                entity.CreatedByUserName = model.CreatedByUserName;

                await _userBankAccountRepository.InsertAsync(entity);
            }

            // Nếu đặt làm thẻ mặc định, bỏ default của các thẻ khác
            if (model.IsDefault)
            {
                // This runs after the save so the current account can be excluded by its Id. Every
                // other non-deleted account of the same user is demoted. Example: a user has
                // accounts 3 (default) and 5 and saves account 7 as default; 3 and 5 get IsDefault
                // false, then 7 is set true.
                var otherAccounts = await _userBankAccountRepository.Query()
                    .Where(x => x.UserId == model.UserId && x.Id != entity.Id && !x.IsDeleted)
                    .ToListAsync();
                
                foreach (var acc in otherAccounts)
                {
                    acc.IsDefault = false;
                    acc.UpdatedTime = DateTimeOffset.Now;
                    acc.UpdatedBy = model.UpdatedBy;
                    acc.UpdatedByUserName = model.UpdatedByUserName;
                    await _userBankAccountRepository.UpdateAsync(acc);
                }

                // Đặt thẻ hiện tại làm default
                entity.IsDefault = true;
                entity.UpdatedTime = DateTimeOffset.Now;
                entity.UpdatedBy = model.UpdatedBy;
                entity.UpdatedByUserName = model.UpdatedByUserName;
                // The current account is saved a second time so its default flag and updated
                // stamps persist, including right after an insert.
                await _userBankAccountRepository.UpdateAsync(entity);
            }

            result.Result = Result.OK;
            // The create or update wording is chosen from the incoming model.Id, not from the
            // saved entity.
            result.Message = model.Id > 0 ? "Cập nhật tài khoản ngân hàng thành công" : "Tạo mới tài khoản ngân hàng thành công";
        }
        catch (Exception ex)
        {
            // Exceptions from validation lookups and repository writes alike end up here as
            // ObjectIsInvalid, with the exception message after the prefix, instead of
            // propagating.
            result.Result = Result.ObjectIsInvalid;
            result.Message = "Lỗi: " + ex.Message;
        }

        return result;
    }

    /// <summary>
    /// The row is kept and flagged IsDeleted. Unlike DeleteByIdAndUserId, this path checks neither
    /// the owning user nor linked expenses.
    /// </summary>
    public async Task<BaseResult> Delete(UserBankAccountModel model)
    {
        var result = new BaseResult();
        try
        {
            if (model.Id <= 0)
            {
                result.Result = Result.ObjectIsInvalid;
                result.Message = "ID không hợp lệ";
                return result;
            }

            var entity = await _userBankAccountRepository.GetByIdAsync(model.Id);
            if (entity is null)
            {
                result.Result = Result.ObjectIsInvalid;
                result.Message = "Tài khoản ngân hàng không tồn tại";
                return result;
            }

            entity.IsDeleted = true;
            entity.UpdatedTime = DateTimeOffset.Now;
            entity.UpdatedBy = model.UpdatedBy;
            entity.UpdatedByUserName = model.UpdatedByUserName;
            await _userBankAccountRepository.UpdateAsync(entity);

            result.Result = Result.OK;
            result.Message = "Xóa tài khoản ngân hàng thành công";
        }
        catch (Exception ex)
        {
            result.Result = Result.ObjectIsInvalid;
            result.Message = "Lỗi: " + ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Marked-deleted accounts are excluded; default accounts come first, then newest.
    /// </summary>
    public async Task<List<UserBankAccountItem>> GetByUserId(int userId)
    {
        // OrderByDescending on the bool puts default accounts (true) ahead of the rest, and newer
        // CreatedTime comes first within each group. Mapping to items happens in memory after
        // ToListAsync.
        var accounts = await _userBankAccountRepository.Query()
            .Include(x => x.User)
            .Include(x => x.Bank)
            .Where(x => x.UserId == userId && !x.IsDeleted)
            .OrderByDescending(x => x.IsDefault)
            .ThenByDescending(x => x.CreatedTime)
            .ToListAsync();

        return accounts.Select(x => x.ToItem()).ToList();
    }
    
    /// <summary>
    /// The flow matches Search, but the user filter comes from the argument, and the request's
    /// predicate cannot widen it. Deleted accounts are excluded explicitly, and the keyword does
    /// not look at the user name.
    /// </summary>
    public async Task<SmartTableResult<UserBankAccountItem>> SearchByUserId(SmartTableParam param, int userId)
    {
        // Tạo truy vấn ban đầu với Include và filter theo UserId
        var query = _userBankAccountRepository.Query()
            .Include(x => x.User)
            .Include(x => x.Bank)
            .Include(x => x.Expenses)
            .Where(x => x.UserId == userId && !x.IsDeleted);

        // Áp dụng logic lọc nhiều tiêu chí (không filter UserId trong PredicateObject vì đã filter ở trên)
        if (param.Search.PredicateObject is not null)
        {
            // Lọc theo Keyword (tìm kiếm chung)
            if (param.Search.PredicateObject.Keyword != null)
            {
                string keyword = param.Search.PredicateObject.Keyword;
                keyword = keyword.Trim().ToLower();
                query = query.Where(x =>
                    x.AccountNumber.Contains(keyword) ||
                    x.AccountHolderName.ToLower().Contains(keyword) ||
                    (x.Bank != null && x.Bank.BrandName.ToLower().Contains(keyword)) ||
                    (x.Bank != null && x.Bank.BankCode.ToLower().Contains(keyword))
                );
            }

            // Lọc theo IsDefault
            if (param.Search.PredicateObject.IsDefault != null)
            {
                bool isDefault = param.Search.PredicateObject.IsDefault;
                query = query.Where(x => x.IsDefault == isDefault);
            }
        }

        // Sắp xếp mặc định theo CreatedTime giảm dần
        param.Sort = new Sort
        {
            Predicate = nameof(UserBankAccount.CreatedTime),
            Reverse = true,
        };

        // Chuyển đổi kết quả và map thủ công sang DTO
        var result = await query.ToSmartTableResultAsync(param, entity => entity.ToItem());
        return result;
    }
    
    /// <summary>
    /// Both id and userId must match, so another user's account comes back as null just like a
    /// missing one. This query has no IsDeleted condition.
    /// </summary>
    public async Task<UserBankAccountModel?> GetByIdAndUserId(int id, int userId)
    {
        var entity = await _userBankAccountRepository.Query()
            .Include(x => x.User)
            .Include(x => x.Bank)
            .FirstOrDefaultAsync(x => x.Id == id && x.UserId == userId);
        
        return entity?.ToModel();
    }

    public async Task<BaseResult> DeleteByIdAndUserId(int id, int userId, int updatedBy, string updatedByUserName)
    {
        var result = new BaseResult();
        try
        {
            // Kiểm tra account có tồn tại và thuộc về user không
            var entity = await _userBankAccountRepository.Query()
                .FirstOrDefaultAsync(x => x.Id == id && x.UserId == userId);
            
            // One message covers both a missing account and an account belonging to another user,
            // so the caller cannot tell which case occurred.
            if (entity is null)
            {
                result.Result = Result.ObjectIsInvalid;
                result.Message = "Không tìm thấy tài khoản ngân hàng hoặc bạn không có quyền xóa";
                return result;
            }
            
            // Kiểm tra có chi phí liên kết không
            bool hasExpense = await _userBankAccountRepository.Query()
                .Where(x => x.Id == id)
                .SelectMany(x => x.Expenses)
                .AnyAsync(x => !x.IsDeleted);
            
            // Only non-deleted expenses reached through this account's Expenses count; a single
            // one blocks the delete.
            if (hasExpense)
            {
                result.Result = Result.ObjectIsInvalid;
                result.Message = "Không thể xóa tài khoản đã có chi phí liên kết";
                return result;
            }

            // The audit fields are set before DeleteAsync, using UTC time. This path hands the
            // entity to the repository's delete instead of setting IsDeleted itself.
            entity.UpdatedBy = updatedBy;
            entity.UpdatedByUserName = updatedByUserName;
            entity.UpdatedTime = DateTimeOffset.UtcNow;

            await _userBankAccountRepository.DeleteAsync(entity);
            result.Result = Result.OK;
            result.Message = "Xóa tài khoản ngân hàng thành công";
        }
        catch (Exception ex)
        {
            result.Result = Result.ObjectIsInvalid;
            result.Message = "Lỗi: " + ex.Message;
        }

        return result;
    }
}
