/*
 * Declares KPI assignment management in which every call receives the current user.
 * Create-or-update and copy share one save-result type, while delete and assign return a plain
 * base result.
 */
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Kpi;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Kpi;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi
{
    public interface IKpiAssignmentService
    {
        Task<SmartTableResult<KpiAssignmentItem>> Search(SmartTableParam param, CurrentUser currentUser);

        Task<KpiAssignmentModel> GetById(int id, CurrentUser currentUser);

        Task<KpiAssignmentSaveResult> CreateOrUpdate(KpiAssignmentModel model, CurrentUser currentUser);

        Task<BaseResult> Delete(int id, CurrentUser currentUser);

        Task<BaseResult> Assign(KpiAssignmentAssignModel model, CurrentUser currentUser);

        /// <summary>
        /// Returns the same save-result type as CreateOrUpdate, so a copy can be handled like a
        /// normal save.
        /// </summary>
        Task<KpiAssignmentSaveResult> CopyFromPreviousPeriod(KpiAssignmentCopyModel model, CurrentUser currentUser);
    }
}
