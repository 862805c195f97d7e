/*
 * Declares management of premise scoring criteria: SmartTable search, load by id,
 * create-or-update, delete and a list of active criteria.
 */
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Premises;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Premises;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Premises
{
    public interface IPremiseScoringService
    {
        Task<SmartTableResult<PremiseScoringCriteriaItem>> SearchCriteria(SmartTableParam param);
        Task<PremiseScoringCriteriaModel> GetCriteriaById(int id);
        Task<BaseResult> CreateOrUpdateCriteria(PremiseScoringCriteriaModel model);
        Task<BaseResult> DeleteCriteria(int id);
        /// <summary>
        /// Returns a plain list with no paging, unlike SearchCriteria.
        /// </summary>
        Task<List<PremiseScoringCriteriaItem>> GetAllActiveCriteria();
    }
}
