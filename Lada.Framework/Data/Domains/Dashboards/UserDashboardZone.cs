/*
 * Stores one zone of a user's dashboard: its title, its place in the order, its collapsed state
 * and the widgets it holds.
 */
using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Dashboards;

/// <summary>A titled, collapsible zone of a user's dashboard.</summary>
public class UserDashboardZone : BaseEntityWithKey<int>
{
    public int UserId { get; set; }
    public string Title { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public bool IsCollapsed { get; set; }
    public virtual ICollection<UserDashboardWidget> Widgets { get; set; } = new List<UserDashboardWidget>();
}
