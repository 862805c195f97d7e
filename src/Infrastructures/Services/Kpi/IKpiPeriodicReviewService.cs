/*
 * Declares periodic review handling for the current user, with separate list and detail types,
 * create-or-update, and delete.
 */
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Kpi;
using Lada.Framework.Infrastructures;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi
{
    public interface IKpiPeriodicReviewService
    {
        Task<SmartTableResult<KpiPeriodicReviewItem>> Search(SmartTableParam param, CurrentUser currentUser);

        Task<KpiPeriodicReviewDetail> GetById(int id, CurrentUser currentUser);

        Task<BaseResult> CreateOrUpdate(KpiPeriodicReviewModel model, CurrentUser currentUser);

        /// <summary>
        /// Finalizing takes its own model rather than the general save model, so it always goes
        /// through this call.
        /// </summary>
        Task<BaseResult> Finalize(KpiPeriodicReviewFinalizeModel model, CurrentUser currentUser);

        Task<BaseResult> Delete(int id, CurrentUser currentUser);
    }
}
