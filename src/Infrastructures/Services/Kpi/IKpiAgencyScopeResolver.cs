/*
 * Maps one agency id to an asynchronously resolved read-only list of agency ids.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Kpi
{
    public interface IKpiAgencyScopeResolver
    {
        Task<IReadOnlyList<int>> ResolveScopeAsync(int agencyId);
    }
}
