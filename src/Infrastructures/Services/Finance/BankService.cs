/*
 * Serves reads, writes and lookups for banks through a single repository. It converts between the
 * Bank entity and the DTO types with the ToItem, ToModel, ToEntity and ToOptionItem extension
 * methods. Delete is soft: it only sets IsDeleted, and GetAll, GetById, Update, Delete and SugBank
 * then treat such rows as missing. Write methods never throw. They return a BankResult holding a
 * Result code and a Vietnamese message, with exception text embedded when an exception is caught.
 */
using AutoMapper;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;

namespace Soldevel.BackEnd.Infrastructures.Services.Finance
{
    public class BankService : IBankService
    {
        private readonly IRepository<Bank> _bankRepository;

        public BankService(IRepository<Bank> bankRepository)
        {
            _bankRepository = bankRepository;
        }

        public async Task<SmartTableResult<BankItem>> Search(SmartTableParam param)
        {
            var query = _bankRepository.Query();

            // Apply search filters
            if (param.Search?.PredicateObject != null)
            {
                // dynamic makes the Keyword lookup resolve at run time against whatever object the
                // client supplied.
                dynamic search = param.Search.PredicateObject;
                if (search.Keyword != null)
                {
                    string keyword = search.Keyword;
                    // Trimming and lowercasing turns "  Vcb " into "vcb"; a keyword of only spaces
                    // becomes empty and skips the filter below.
                    keyword = keyword.Trim().ToLower();
                    if (!string.IsNullOrEmpty(keyword))
                    {
                        // Both sides are lowercased, so the match is a case-insensitive substring
                        // test on either BrandName or FullName.
                        query = query.Where(b => b.BrandName.ToLower().Contains(keyword) ||
                                                b.FullName.ToLower().Contains(keyword));
                    }
                }
            }

            // This replaces any sort the caller sent, so the table is always ordered by Id
            // ascending whatever column the client asked for.
            param.Sort = new Sort { Predicate = "Id", Reverse = false };

            // Paging is taken from param, and each Bank on the returned page is converted with
            // ToItem.
            var result = await query.ToSmartTableResultAsync(param, (Bank bank) => bank.ToItem());
            return result;
        }

        public async Task<List<BankItem>> GetAll()
        {
            // Soft-deleted rows are excluded, and the rest are sorted by BrandName and loaded
            // synchronously with ToList.
            var banks = _bankRepository.Query()
                .Where(b => !b.IsDeleted)
                .OrderBy(b => b.BrandName)
                .ToList();

            return banks.Select(bank => bank.ToItem()).ToList();
        }

        public async Task<BankModel> GetById(int id)
        {
            var bank = await _bankRepository.GetByIdAsync(id);
            // Missing and soft-deleted banks both yield null, so callers must check for null
            // instead of an error result.
            if (bank == null || bank.IsDeleted) return null;
            
            return bank.ToModel();
        }

        public async Task<BankResult> CreateOrUpdate(BankModel model)
        {
            if (model == null)
            {
                return new BankResult { Result = Result.Invalid, Message = "Dữ liệu không hợp lệ" };
            }

            // An Id above zero is taken to mean an update; an Id of 0 or below creates a new bank.
            return model.Id > 0 ? await Update(model) : await Create(model);
        }

        public async Task<BankResult> Create(BankModel model)
        {
            var result = new BankResult();
            try
            {
                var bank = model.ToEntity();
                // Both timestamps are set to the same moment on creation.
                bank.CreatedTime = DateTimeOffset.Now;
                bank.UpdatedTime = DateTimeOffset.Now;
                await _bankRepository.InsertAsync(bank);
                
                result.Result = Result.Success;
                result.Message = "Tạo ngân hàng thành công";
                // The key is read after InsertAsync returns, so it carries whatever Id the insert
                // left on the entity.
                result.Key = bank.Id;
            }
            catch (Exception ex)
            {
                result.Result = Result.ThrowException;
                result.Message = "Lỗi hệ thống: " + ex.Message;
            }

            return result;
        }

        public async Task<BankResult> Update(BankModel model)
        {
            var result = new BankResult();
            try
            {
                var existingBank = await _bankRepository.GetByIdAsync(model.Id);
                // A soft-deleted bank counts as not found, so Update cannot bring it back.
                if (existingBank == null || existingBank.IsDeleted)
                {
                    result.Result = Result.Invalid;
                    result.Message = "Không tìm thấy ngân hàng";
                    return result;
                }

                // Only these four fields are copied onto the loaded entity; IsDeleted and the
                // creation audit fields keep their stored values.
                var updatedBank = model.ToEntity();
                existingBank.BrandName = updatedBank.BrandName;
                existingBank.FullName = updatedBank.FullName;
                existingBank.BankCode = updatedBank.BankCode;
                existingBank.DisplayOrder = updatedBank.DisplayOrder;
                existingBank.UpdatedTime = DateTimeOffset.Now;

                await _bankRepository.UpdateAsync(existingBank);
                
                result.Result = Result.Success;
                result.Message = "Cập nhật ngân hàng thành công";
                result.Key = existingBank.Id;
            }
            catch (Exception ex)
            {
                result.Result = Result.ThrowException;
                result.Message = "Lỗi hệ thống: " + ex.Message;
            }

            return result;
        }

        public async Task<BankResult> Delete(int id)
        {
            var result = new BankResult();
            try
            {
                var bank = await _bankRepository.GetByIdAsync(id);
                if (bank == null || bank.IsDeleted)
                {
                    result.Result = Result.Invalid;
                    result.Message = "Không tìm thấy ngân hàng";
                    return result;
                }

                // The row stays in the table, so BankSeedService still counts it when deciding
                // whether to seed.
                bank.IsDeleted = true;
                bank.UpdatedTime = DateTimeOffset.Now;

                await _bankRepository.UpdateAsync(bank);
                
                result.Result = Result.Success;
                // Key is left unset on a successful delete.
                result.Message = "Xóa ngân hàng thành công";
            }
            catch (Exception ex)
            {
                result.Result = Result.ThrowException;
                result.Message = "Lỗi hệ thống: " + ex.Message;
            }

            return result;
        }

        public async Task<List<BankOptionItem>> SugBank(string keyword = "", int limit = 20)
        {
            var query = _bankRepository.Query().Where(b => !b.IsDeleted);

            // Unlike Search, the keyword is not trimmed here, so surrounding spaces take part in
            // the match.
            if (!string.IsNullOrEmpty(keyword))
            {
                var searchValue = keyword.ToLower();
                query = query.Where(b => b.BrandName.ToLower().Contains(searchValue) || 
                                        b.FullName.ToLower().Contains(searchValue));
            }

            // Take runs after OrderBy, so the result is the first limit banks alphabetically by
            // BrandName (20 by default).
            var banks = query
                .OrderBy(b => b.BrandName)
                .Take(limit)
                .ToList();

            return banks.Select(bank => bank.ToOptionItem()).ToList();
        }
    }
}
