/*
 * Declares VAT info operations: SmartTable search, nullable lookups by id and of a customer's
 * default, create-or-update, delete and marking a default. All except Search are asynchronous with
 * Async-suffixed names, and only SetAsDefaultAsync takes the CurrentUser.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;

using Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;

using Soldevel.BackEnd.Infrastructures.DTO.Results.Crm;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Lada.Framework.DTO;
namespace Soldevel.BackEnd.Infrastructures.Services.Crm
{
    public interface IVatInfoService
    {
        Task<SmartTableResult<VatInfoItem>> Search(SmartTableParam param);
        Task<VatInfoModel?> GetByIdAsync(int id);
        Task<VatInfoModel?> GetDefaultByCustomerIdAsync(int customerId);
        Task<VatInfoResult> CreateOrUpdateAsync(VatInfoModel model);
        Task<BaseResult> DeleteAsync(int id);
        Task<BaseResult> SetAsDefaultAsync(int id, CurrentUser currentUser);
    }
}
