/*
 * Declares customer bank account operations: per-customer listing, the default account, lookup,
 * create-or-update, delete, marking a default, and searching or suggesting accounts. Delete and
 * SetDefault take the CurrentUser; the other methods do not.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;

using Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;

using Soldevel.BackEnd.Infrastructures.DTO.Results.Crm;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Lada.Framework.DTO;
namespace Soldevel.BackEnd.Infrastructures.Services.Crm
{
    public interface ICustomerBankAccountService
    {
        Task<List<CustomerBankAccountItem>> GetByCustomerId(int customerId);
        Task<CustomerBankAccountItem> GetDefaultByCustomerId(int customerId);
        Task<CustomerBankAccountModel> GetById(int id);
        Task<CustomerBankAccountResult> CreateOrUpdate(CustomerBankAccountModel model);
        Task<BaseResult> Delete(int id, CurrentUser currentUser);
        Task<BaseResult> SetDefault(int id, CurrentUser currentUser);
        /// <summary>
        /// This plain-list overload of Search has keyword, customerId and bankCode all optional,
        /// each defaulting to null.
        /// </summary>
        Task<List<CustomerBankAccountItem>> Search(string? keyword = null, int? customerId = null, string? bankCode = null);
        Task<SmartTableResult<CustomerBankAccountItem>> Search(SmartTableParam param);
        Task<List<CustomerBankAccountItem>> Suggest(int customerId, string? keyword = null);
    }
}
