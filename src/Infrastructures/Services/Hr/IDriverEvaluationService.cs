/*
 * Declares reading, editing, completing and deleting driver evaluations, which are keyed by Guid
 * and listed per user id.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr;

public interface IDriverEvaluationService
{
    Task<DriverEvaluationItem?> GetByIdAsync(Guid id);
    Task<List<DriverEvaluationItem>> GetByUserIdAsync(int userId);
    Task<BaseResult> CreateAsync(DriverEvaluationModel model, CurrentUser currentUser);
    Task<BaseResult> UpdateAsync(DriverEvaluationModel model, CurrentUser currentUser);
    /// <summary>
    /// Completing is a separate call from update and also receives the acting user.
    /// </summary>
    Task<BaseResult> CompleteEvaluationAsync(Guid id, CurrentUser currentUser);
    Task<BaseResult> DeleteAsync(Guid id);
}
