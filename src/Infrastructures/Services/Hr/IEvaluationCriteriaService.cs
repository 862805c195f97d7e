/*
 * Declares the contract for evaluation criteria and the groups that hold them: paged search,
 * lookup by id, listing all criteria or only those of one group, and create, update and delete for
 * both. Creates and updates take the acting CurrentUser alongside the model, while deletes take
 * only a Guid.
 */
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr;

public interface IEvaluationCriteriaService
{
    Task<SmartTableResult<EvaluationCriteriaItem>> SearchAsync(SmartTableParam param);

    /// <summary>
    /// The nullable result lets callers receive null instead of an item.
    /// </summary>
    Task<EvaluationCriteriaItem?> GetByIdAsync(Guid id);

    Task<List<EvaluationCriteriaGroupItem>> GetGroupsAsync();

    Task<BaseResult> CreateGroupAsync(EvaluationCriteriaGroupModel model, CurrentUser currentUser);

    Task<BaseResult> UpdateGroupAsync(EvaluationCriteriaGroupModel model, CurrentUser currentUser);

    Task<BaseResult> DeleteGroupAsync(Guid id);

    Task<List<EvaluationCriteriaItem>> GetAllCriteriaAsync();

    Task<List<EvaluationCriteriaItem>> GetCriteriaByGroupAsync(Guid groupId);

    Task<BaseResult> CreateCriteriaAsync(EvaluationCriteriaModel model, CurrentUser currentUser);

    Task<BaseResult> UpdateCriteriaAsync(EvaluationCriteriaModel model, CurrentUser currentUser);

    Task<BaseResult> DeleteCriteriaAsync(Guid id);
}
