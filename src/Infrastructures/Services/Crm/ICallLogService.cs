/*
 * Declares call log operations: SmartTable search, nullable lookup by id, create, update, combined
 * create-or-update and delete. Create and CreateOrUpdate take a CallLogModel, while Update takes
 * the CallLog domain entity itself.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;

using Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;

using Soldevel.BackEnd.Infrastructures.DTO.Results.Crm;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.DTO;
namespace Soldevel.BackEnd.Infrastructures.Services.Crm
{
    public interface ICallLogService
    {
        Task<SmartTableResult<CallLogItem>> Search(SmartTableParam param);
        Task<CallLogModel?> GetById(int id);
        Task<CallLogResult> CreateOrUpdate(CallLogModel model);
        Task<CallLogResult> Create(CallLogModel model);
        Task<CallLogResult> Update(CallLog callLog);
        Task<BaseResult> Delete(int id);
    }
}
