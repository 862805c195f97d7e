/*
 * Declares bonus setting management in which every call receives the current user. Single-record
 * create-or-update and delete return a base result.
 */
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Kpi;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi
{
    public interface IKpiBonusSettingService
    {
        Task<SmartTableResult<KpiBonusSettingItem>> Search(SmartTableParam param, CurrentUser currentUser);

        Task<KpiBonusSettingItem> GetById(int id, CurrentUser currentUser);

        Task<BaseResult> CreateOrUpdate(KpiBonusSettingModel model, CurrentUser currentUser);

        Task<BaseResult> Delete(int id, CurrentUser currentUser);

        /// <summary>
        /// Takes one bulk model and returns a single base result rather than a result for each
        /// record.
        /// </summary>
        Task<BaseResult> BulkAssign(KpiBonusSettingBulkModel model, CurrentUser currentUser);
    }
}
