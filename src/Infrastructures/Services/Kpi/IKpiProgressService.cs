/*
 * Returns KPI progress for each subject matching a query, given the current user.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi;
using Lada.Framework.Infrastructures;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi
{
    public interface IKpiProgressService
    {
        Task<List<KpiProgressSubjectItem>> GetProgressAsync(KpiProgressQuery query, CurrentUser currentUser);
    }
}
