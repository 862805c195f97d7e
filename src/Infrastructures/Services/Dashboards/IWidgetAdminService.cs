/*
 * Declares administration of widget definitions: SmartTable search, lookup, create-or-update,
 * delete and status change, plus the permission options to choose from. Each write takes the
 * acting user's id and name.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Dashboards;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Dashboards
{
    public interface IWidgetAdminService
    {
        Task<SmartTableResult<WidgetAdminItem>> Search(SmartTableParam param);
        Task<WidgetAdminModel> GetById(int id);
        Task<BaseResult> CreateOrUpdate(WidgetAdminModel model, int userId, string userName);
        Task<BaseResult> Delete(int id, int userId, string userName);
        Task<BaseResult> ChangeStatus(int id, int userId, string userName);
        Task<List<PermissionOptionItem>> GetPermissionOptions();
    }
}
