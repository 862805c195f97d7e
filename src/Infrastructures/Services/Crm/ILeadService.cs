/*
 * Declares lead operations: SmartTable search with an optional picUserId filter defaulting to
 * null, create, create-or-update, status updates through LeadStatusModel and a nullable
 * review-model lookup.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;

using Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;

using Soldevel.BackEnd.Infrastructures.DTO.Results.Crm;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.DTO;
namespace Soldevel.BackEnd.Infrastructures.Services.Crm
{
    public interface ILeadService
    {
        Task<SmartTableResult<LeadItem>> Search(SmartTableParam param, int? picUserId = null);
        Task<LeadResult> CreateOrUpdate(LeadModel model);
        Task<LeadResult> Create(LeadModel model);
        Task<BaseResult> UpdateLeadStatus(LeadStatusModel model);
        Task<LeadStatusModel?> GetReviewModelById(int id);
    }
}
