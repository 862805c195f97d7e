/*
 * Declares KPI metric maintenance. Search and fetch by id take no user, while create-or-update and
 * delete take the current user and return a base result.
 */
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Kpi;
using Lada.Framework.Infrastructures;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi
{
    public interface IKpiMetricService
    {
        Task<SmartTableResult<KpiMetricItem>> Search(SmartTableParam param);

        Task<KpiMetricModel> GetById(int id);

        Task<BaseResult> CreateOrUpdate(KpiMetricModel model, CurrentUser currentUser);

        Task<BaseResult> Delete(int id, CurrentUser currentUser);
    }
}
