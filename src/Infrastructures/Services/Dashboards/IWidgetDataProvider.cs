/*
 * Declares a Code-identified source that returns nullable widget data for a WidgetDataContext.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Dashboards
{
    public interface IWidgetDataProvider
    {
        string Code { get; }
        Task<object?> GetDataAsync(WidgetDataContext context);
    }
}
