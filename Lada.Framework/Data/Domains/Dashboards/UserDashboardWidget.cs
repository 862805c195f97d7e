using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Dashboards;

/// <summary>A widget placed in a zone of a user's dashboard, with its width and the user's own settings JSON.</summary>
public class UserDashboardWidget : BaseEntityWithKey<int>
{
    public int UserId { get; set; }
    public int ZoneId { get; set; }
    public virtual UserDashboardZone Zone { get; set; }
    public int WidgetId { get; set; }
    public virtual DashboardWidget Widget { get; set; }
    public int Width { get; set; }
    public int SortOrder { get; set; }
    public string? Settings { get; set; }
}
