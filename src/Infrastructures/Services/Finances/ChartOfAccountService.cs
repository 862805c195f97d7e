/*
 * Manages chart-of-accounts records through a generic repository, keeping deleted rows in storage
 * and hiding them with an IsDeleted flag. Search, GetById, CreateOrUpdate and Delete all ignore
 * rows whose flag is set, so a soft-deleted account acts as absent everywhere. CreateOrUpdate
 * checks account codes against live rows before it writes. SeedData fills an empty chart with a
 * built-in list from GetDefaultAccounts, and AutoMapper converts between entity, input model and
 * list item.
 */
using AutoMapper;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    public class ChartOfAccountService : IChartOfAccountService
    {
        /// <summary>
        /// Every read and write goes through this repository, and soft deletion is done by updating
        /// the flag rather than removing the row.
        /// </summary>
        private readonly IRepository<ChartOfAccount> _repository;
        /// <summary>
        /// Used to map entities to ChartOfAccountItem for output, and to map the input model to a
        /// new entity on create.
        /// </summary>
        private readonly IMapper _mapper;

        public ChartOfAccountService(IRepository<ChartOfAccount> repository, IMapper mapper)
        {
            _repository = repository;
            _mapper = mapper;
        }

        /// <summary>
        /// Builds a query over live accounts, narrows it with the optional filters, sorts it by
        /// code and hands it to the smart-table extension for paging and item mapping.
        /// </summary>
        public async Task<object> Search(SmartTableParam param)
        {
            var query = _repository.Query().Where(x => !x.IsDeleted);

            // With no search object, or a null predicate, every live account is returned
            // unfiltered.
            if (param.Search?.PredicateObject != null)
            {
                // The predicate is read as dynamic, so a missing property or a value that cannot
                // be cast fails at run time, not at compile time.
                dynamic search = param.Search.PredicateObject;
                if (search.Keyword != null)
                {
                    string keyword = ((string)search.Keyword).ToLower();
                    // Both sides are lower-cased, so the match ignores case; for example, keyword
                    // "tiền" matches the name "Tiền mặt".
                    query = query.Where(x => x.Code.ToLower().Contains(keyword) || x.Name.ToLower().Contains(keyword));
                }
                if (search.Category != null)
                {
                    int cat = (int)search.Category;
                    // The enum is compared by its integer value, because the filter arrives as a
                    // number.
                    query = query.Where(x => (int)x.Category == cat);
                }
                if (search.Level != null)
                {
                    int level = (int)search.Level;
                    query = query.Where(x => x.Level == level);
                }
            }

            // Codes are strings, so with ordinary string order "111" comes before "1111", which
            // comes before "112", and child codes sort right after their parent.
            query = query.OrderBy(x => x.Code);
            return await query.ToSmartTableResultAsync(param, x => _mapper.Map<ChartOfAccountItem>(x));
        }

        public async Task<ChartOfAccountItem> GetById(int id)
        {
            var item = await _repository.GetByIdAsync(id);
            // Returns null both for a missing id and for a soft-deleted account, so callers cannot
            // tell the two apart.
            return item != null && !item.IsDeleted ? _mapper.Map<ChartOfAccountItem>(item) : null;
        }

        /// <summary>
        /// An Id above zero means update; zero or a negative Id means create. Both paths return a
        /// BaseResult carrying an error message instead of throwing on a missing account or a
        /// duplicate code.
        /// </summary>
        public async Task<BaseResult> CreateOrUpdate(ChartOfAccountModel model)
        {
            var result = new BaseResult();

            if (model.Id > 0)
            {
                var item = await _repository.GetByIdAsync(model.Id);
                // A soft-deleted account cannot be edited through this path and is reported as not
                // found.
                if (item == null || item.IsDeleted)
                {
                    result.Result = Result.Exception;
                    result.Message = "Không tìm thấy tài khoản";
                    return result;
                }

                // Excludes the account's own Id, so saving an account without changing its code
                // does not count as a clash.
                bool codeTaken = await _repository.Query().AnyAsync(x => !x.IsDeleted && x.Code == model.Code && x.Id != item.Id);
                if (codeTaken)
                {
                    result.Result = Result.Exception;
                    result.Message = $"Mã TK '{model.Code}' đã tồn tại";
                    return result;
                }

                // Fields are copied one by one rather than mapped, so any entity field not listed
                // here, such as the creation audit fields, keeps its stored value.
                item.Code = model.Code;
                item.Name = model.Name;
                item.Level = model.Level;
                item.ParentCode = model.ParentCode;
                // The model's numeric values are cast to the enums; a value with no named member
                // is stored unchanged, because an enum cast does not validate.
                item.Type = (AccountType)model.Type;
                item.Category = (AccountCategory)model.Category;
                item.IsActive = model.IsActive;
                item.Description = model.Description;
                item.UpdatedBy = model.UpdatedBy;
                item.UpdatedByUserName = model.UpdatedByUserName;
                await _repository.UpdateAsync(item);
            }
            else
            {
                // Codes must be unique only among live accounts. The code of a soft-deleted
                // account can be used again by a new one. Updates run the same check, skipping the
                // account itself.
                bool exists = await _repository.Query().AnyAsync(x => !x.IsDeleted && x.Code == model.Code);
                // The same error message as the update path, so callers see one message for a
                // duplicate code in either case.
                if (exists)
                {
                    result.Result = Result.Exception;
                    result.Message = $"Mã TK '{model.Code}' đã tồn tại";
                    return result;
                }

                // After mapping, Type and Category are set again from the model by explicit cast,
                // so the stored enums do not depend on the mapping setup for these two fields.
                var item = _mapper.Map<ChartOfAccount>(model);
                item.Type = (AccountType)model.Type;
                item.Category = (AccountCategory)model.Category;
                // The creator is taken from the model's UpdatedBy fields, because the model
                // carries the acting user only under those names.
                item.CreatedBy = model.UpdatedBy;
                item.CreatedByUserName = model.UpdatedByUserName;
                await _repository.InsertAsync(item);
            }

            result.Result = Result.Success;
            result.Message = "Lưu thành công";
            return result;
        }

        /// <summary>
        /// Soft-deletes by setting the flag and saving. A second delete of the same id gets the
        /// not-found result, because the flag is checked first.
        /// </summary>
        public async Task<BaseResult> Delete(int id)
        {
            var result = new BaseResult();
            var item = await _repository.GetByIdAsync(id);
            if (item == null || item.IsDeleted)
            {
                result.Result = Result.Exception;
                result.Message = "Không tìm thấy tài khoản";
                return result;
            }

            // The row stays in storage, so its code becomes free for a new account under the
            // live-only uniqueness rule.
            item.IsDeleted = true;
            await _repository.UpdateAsync(item);

            result.Result = Result.Success;
            result.Message = "Xóa thành công";
            return result;
        }

        /// <summary>
        /// Inserts the default chart only when no live account exists. Rows that are only
        /// soft-deleted do not block seeding.
        /// </summary>
        public async Task<BaseResult> SeedData()
        {
            var result = new BaseResult();

            int count = await _repository.Query().CountAsync(x => !x.IsDeleted);
            // Any live account, even one created by hand, stops the seed, so it cannot add
            // duplicates to a chart already in use.
            if (count > 0)
            {
                result.Result = Result.Exception;
                result.Message = "Đã có dữ liệu, không cần seed lại";
                return result;
            }

            // GetDefaultAccounts builds a new list on each call, so the audit fields set below
            // never carry over between runs.
            var accounts = GetDefaultAccounts();
            foreach (var acc in accounts)
            {
                // Seeded rows are stamped with user id 0 and the name "System" for both creator
                // and updater.
                acc.CreatedBy = 0;
                acc.CreatedByUserName = "System";
                acc.UpdatedBy = 0;
                acc.UpdatedByUserName = "System";
                // DateTimeOffset.Now is read separately for each field and each account, so the
                // timestamps can differ by a few ticks.
                acc.CreatedTime = DateTimeOffset.Now;
                acc.UpdatedTime = DateTimeOffset.Now;
            }

            // All accounts go to the repository in one InsertManyAsync call.
            await _repository.InsertManyAsync(accounts);

            result.Result = Result.Success;
            // The message reports the list's count, which is 33 for the list below.
            result.Message = $"Đã tạo {accounts.Count} tài khoản kế toán TT133";
            return result;
        }

        /// <summary>
        /// Returns the fixed default chart. Each child points to its parent through ParentCode and
        /// carries a higher Level; for example, "6271" has parent "627" and Level 2. Category
        /// groups the rows under the section headings below, and Type is set for each row on its
        /// own.
        /// </summary>
        private List<ChartOfAccount> GetDefaultAccounts()
        {
            return new List<ChartOfAccount>
            {
                // Loại 1: Tài sản
                new() { Code = "111", Name = "Tiền mặt", Level = 1, Type = AccountType.Asset, Category = AccountCategory.Asset, IsActive = true },
                new() { Code = "1111", Name = "Tiền Việt Nam", Level = 2, ParentCode = "111", Type = AccountType.Asset, Category = AccountCategory.Asset, IsActive = true },
                new() { Code = "112", Name = "Tiền gửi ngân hàng", Level = 1, Type = AccountType.Asset, Category = AccountCategory.Asset, IsActive = true },
                new() { Code = "1121", Name = "Tiền Việt Nam", Level = 2, ParentCode = "112", Type = AccountType.Asset, Category = AccountCategory.Asset, IsActive = true },
                new() { Code = "131", Name = "Phải thu khách hàng", Level = 1, Type = AccountType.Asset, Category = AccountCategory.Asset, IsActive = true },
                new() { Code = "152", Name = "Nguyên liệu, vật liệu", Level = 1, Type = AccountType.Asset, Category = AccountCategory.Asset, IsActive = true },
                new() { Code = "153", Name = "Công cụ, dụng cụ", Level = 1, Type = AccountType.Asset, Category = AccountCategory.Asset, IsActive = true },
                new() { Code = "211", Name = "TSCĐ hữu hình", Level = 1, Type = AccountType.Asset, Category = AccountCategory.Asset, IsActive = true },
                new() { Code = "214", Name = "Hao mòn TSCĐ", Level = 1, Type = AccountType.Liability, Category = AccountCategory.Asset, IsActive = true },

                // Loại 3: Nợ phải trả
                new() { Code = "331", Name = "Phải trả người bán", Level = 1, Type = AccountType.Liability, Category = AccountCategory.Liability, IsActive = true },
                new() { Code = "333", Name = "Thuế và các khoản phải nộp NN", Level = 1, Type = AccountType.Liability, Category = AccountCategory.Liability, IsActive = true },
                new() { Code = "33311", Name = "Thuế GTGT đầu ra", Level = 3, ParentCode = "333", Type = AccountType.Liability, Category = AccountCategory.Liability, IsActive = true },
                new() { Code = "33312", Name = "Thuế GTGT đầu vào được khấu trừ", Level = 3, ParentCode = "333", Type = AccountType.Asset, Category = AccountCategory.Liability, IsActive = true },
                new() { Code = "334", Name = "Phải trả người lao động", Level = 1, Type = AccountType.Liability, Category = AccountCategory.Liability, IsActive = true },
                new() { Code = "341", Name = "Vay và nợ thuê tài chính", Level = 1, Type = AccountType.Liability, Category = AccountCategory.Liability, IsActive = true },

                // Loại 4: Vốn chủ sở hữu
                new() { Code = "411", Name = "Vốn đầu tư của chủ sở hữu", Level = 1, Type = AccountType.Liability, Category = AccountCategory.Equity, IsActive = true },
                new() { Code = "421", Name = "Lợi nhuận sau thuế chưa phân phối", Level = 1, Type = AccountType.Liability, Category = AccountCategory.Equity, IsActive = true },

                // Loại 5: Doanh thu
                new() { Code = "511", Name = "Doanh thu bán hàng và CCDV", Level = 1, Type = AccountType.Liability, Category = AccountCategory.Revenue, IsActive = true },
                new() { Code = "5111", Name = "Doanh thu cước vận chuyển", Level = 2, ParentCode = "511", Type = AccountType.Liability, Category = AccountCategory.Revenue, IsActive = true },
                new() { Code = "5112", Name = "Doanh thu phí COD", Level = 2, ParentCode = "511", Type = AccountType.Liability, Category = AccountCategory.Revenue, IsActive = true },
                new() { Code = "515", Name = "Doanh thu hoạt động tài chính", Level = 1, Type = AccountType.Liability, Category = AccountCategory.Revenue, IsActive = true },

                // Loại 6: Chi phí
                new() { Code = "621", Name = "Chi phí nguyên vật liệu trực tiếp", Level = 1, Type = AccountType.Asset, Category = AccountCategory.Expense, IsActive = true },
                new() { Code = "622", Name = "Chi phí nhân công trực tiếp", Level = 1, Type = AccountType.Asset, Category = AccountCategory.Expense, IsActive = true },
                new() { Code = "627", Name = "Chi phí sản xuất chung", Level = 1, Type = AccountType.Asset, Category = AccountCategory.Expense, IsActive = true },
                new() { Code = "6271", Name = "Chi phí xăng dầu", Level = 2, ParentCode = "627", Type = AccountType.Asset, Category = AccountCategory.Expense, IsActive = true },
                new() { Code = "6272", Name = "Chi phí sửa chữa, bảo dưỡng xe", Level = 2, ParentCode = "627", Type = AccountType.Asset, Category = AccountCategory.Expense, IsActive = true },
                new() { Code = "6273", Name = "Chi phí bảo hiểm xe", Level = 2, ParentCode = "627", Type = AccountType.Asset, Category = AccountCategory.Expense, IsActive = true },
                new() { Code = "6274", Name = "Chi phí khấu hao xe", Level = 2, ParentCode = "627", Type = AccountType.Asset, Category = AccountCategory.Expense, IsActive = true },
                new() { Code = "6278", Name = "Chi phí sản xuất chung khác", Level = 2, ParentCode = "627", Type = AccountType.Asset, Category = AccountCategory.Expense, IsActive = true },
                new() { Code = "6421", Name = "Chi phí bán hàng", Level = 1, Type = AccountType.Asset, Category = AccountCategory.Expense, IsActive = true },
                new() { Code = "6422", Name = "Chi phí quản lý doanh nghiệp", Level = 1, Type = AccountType.Asset, Category = AccountCategory.Expense, IsActive = true },
                new() { Code = "635", Name = "Chi phí tài chính (lãi vay)", Level = 1, Type = AccountType.Asset, Category = AccountCategory.Expense, IsActive = true },
                new() { Code = "811", Name = "Chi phí khác", Level = 1, Type = AccountType.Asset, Category = AccountCategory.Expense, IsActive = true },
            };
        }
    }
}
