/*
 * Declares per-user dashboard operations: the widget library available to a user, loading and
 * saving the layout, adding and removing widgets, changing widget settings and fetching a widget's
 * data. Apart from GetWidgetLibrary, each method takes both the user id and the user name.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Dashboards;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.Services.Dashboards
{
    public interface IDashboardService
    {
        Task<List<WidgetLibraryItem>> GetWidgetLibrary(int userId);
        Task<DashboardLayoutItem> GetLayout(int userId, string userName);
        Task<BaseResult> SaveLayout(int userId, string userName, SaveLayoutModel model);
        Task<AddWidgetResult> AddWidget(int userId, string userName, AddWidgetModel model);
        Task<BaseResult> RemoveWidget(int userId, string userName, int id);
        Task<BaseResult> UpdateWidgetSettings(int userId, string userName, UpdateWidgetSettingsModel model);
        Task<WidgetDataResult> GetWidgetData(int userId, string userName, int id);
    }
}
