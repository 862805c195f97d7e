/*
 * Declares complaint handling: search and detail lookup, then the StartProcessing, Respond and
 * Resolve steps, which each take a ComplaintProcessModel. It also declares search, approval and
 * rejection of manager change requests.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;

using Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.DTO;
namespace Soldevel.BackEnd.Infrastructures.Services.Crm
{
    public interface ICustomerComplaintManagementService
    {
        Task<SmartTableResult<CustomerComplaintItem>> Search(SmartTableParam param);
        Task<CustomerComplaintDetailItem> GetById(int id);
        Task<BaseResult> StartProcessing(ComplaintProcessModel model);
        Task<BaseResult> Respond(ComplaintProcessModel model);
        Task<BaseResult> Resolve(ComplaintProcessModel model);
        /// <summary>
        /// Change requests have their own SmartTable search, separate from the complaint search.
        /// </summary>
        Task<SmartTableResult<ManagerChangeRequestItem>> SearchChangeRequests(SmartTableParam param);
        Task<BaseResult> ApproveChangeRequest(ManagerChangeRequestProcessModel model);
        Task<BaseResult> RejectChangeRequest(ManagerChangeRequestProcessModel model);
    }
}
