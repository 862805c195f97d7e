/*
 * Links one dashboard widget to one permission through paired foreign keys and navigations,
 * forming a many-to-many join between them.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Identity;

namespace Lada.Framework.Data.Domains.Dashboards;

/// <summary>Allows one permission group to use one widget.</summary>
public class DashboardWidgetPermission : BaseEntityWithKey<int>
{
    public int WidgetId { get; set; }
    public virtual DashboardWidget Widget { get; set; }
    public int PermissionId { get; set; }
    public virtual Permission Permission { get; set; }
}
