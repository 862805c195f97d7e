/*
 * Closes KPI periods, either for a whole year and month, which returns a summary, or for one
 * subject. Also saves manual values and reports the reclose window for a period and subject. The
 * subject kind may be null, and every call takes the current user.
 */
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Kpi;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi
{
    public interface IKpiPeriodCloseService
    {
        Task<KpiPeriodCloseSummary> CloseAllAsync(int periodYear, int periodMonth, CurrentUser closedBy);

        Task<BaseResult> CloseSubjectAsync(KpiPeriodCloseModel model, CurrentUser currentUser);

        Task<BaseResult> SaveManualValueAsync(KpiManualValueModel model, CurrentUser currentUser);

        Task<KpiRecloseWindowItem> GetRecloseWindowAsync(
            int periodYear,
            int periodMonth,
            KpiSubjectKind? subjectKind,
            int subjectId,
            CurrentUser currentUser);
    }
}
