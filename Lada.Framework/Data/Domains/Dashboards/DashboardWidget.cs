/*
 * Library widget entity whose text fields start as empty strings, not null, and whose permission
 * collection starts empty, so a new instance never holds null there.
 */
using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Dashboards;

/// <summary>A widget of the library, identified by Code; WidgetPermissions name the permission groups allowed to use it.</summary>
public class DashboardWidget : BaseEntityWithKey<int>
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string Type { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
    public string? DefaultSettings { get; set; }
    public string? SettingsSchema { get; set; }
    public int RefreshSeconds { get; set; }
    /// <summary>
    /// A new widget takes width 6 unless another is set.
    /// </summary>
    public int DefaultWidth { get; set; } = 6;
    /// <summary>
    /// IsActive has no initializer, so a new widget starts inactive until it is set.
    /// </summary>
    public bool IsActive { get; set; }
    public int SortOrder { get; set; }
    public virtual ICollection<DashboardWidgetPermission> WidgetPermissions { get; set; } = new List<DashboardWidgetPermission>();
}
