/*
 * Declares bank master data operations: SmartTable search, full list, nullable lookup, create,
 * update, create-or-update and delete, with every write returning BankResult. It also declares
 * keyword suggestions.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;

using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;

using Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Data.Domains.Finance;
namespace Soldevel.BackEnd.Infrastructures.Services.Finance
{
    public interface IBankService
    {
        Task<SmartTableResult<BankItem>> Search(SmartTableParam param);
        Task<List<BankItem>> GetAll();
        Task<BankModel?> GetById(int id);
        Task<BankResult> CreateOrUpdate(BankModel model);
        Task<BankResult> Create(BankModel model);
        Task<BankResult> Update(BankModel model);
        Task<BankResult> Delete(int id);
        /// <summary>
        /// Both parameters are optional, and limit defaults to 20.
        /// </summary>
        Task<List<BankOptionItem>> SugBank(string keyword = "", int limit = 20);
    }
}
