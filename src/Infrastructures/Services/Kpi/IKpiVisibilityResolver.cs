/*
 * Answers KPI visibility questions for a user id: read and view-all flags, visible user and agency
 * ids, an optional direct manager, and founder status.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Kpi
{
    public interface IKpiVisibilityResolver
    {
        Task<bool> CanReadKpiAsync(int userId);

        Task<bool> CanViewAllAsync(int userId);

        Task<List<int>> GetVisibleUserIdsAsync(int userId);

        Task<List<int>> GetVisibleAgencyIdsAsync(int userId);

        Task<int?> GetDirectManagerIdAsync(int userId);

        Task<bool> IsFounderAsync(int userId);
    }
}
