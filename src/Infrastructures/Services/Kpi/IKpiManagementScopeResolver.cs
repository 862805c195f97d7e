/*
 * Checks a user against a given subject and supplies the out-of-scope message for each subject
 * kind. Also lists manageable subjects by keyword, capped at take.
 */
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi
{
    public interface IKpiManagementScopeResolver
    {
        Task<string> CheckAsync(KpiSubjectKind subjectKind, int subjectId, int currentUserId);

        string OutOfScopeMessage(KpiSubjectKind subjectKind);

        Task<List<KpiSubjectOptionItem>> GetManageableSubjectsAsync(
            KpiSubjectKind subjectKind,
            int currentUserId,
            string keyword,
            int take);
    }
}
