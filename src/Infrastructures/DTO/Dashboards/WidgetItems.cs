/*
 * Plain data carriers for dashboard widgets: library entries a user can choose from, widgets
 * placed on a user's dashboard, and the row and edit form of the widget administration. The types
 * hold no logic and share no state. The admin list row names its permissions as text, while the
 * edit form carries permission ids. Settings and schemas are kept as strings, with null allowed
 * where a widget has none.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Dashboards
{
    /// <summary>A widget of the library a user may add to the dashboard.</summary>
    public class WidgetLibraryItem
    {
        public int Id { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        public string Type { get; set; } = string.Empty;
        public string GroupName { get; set; } = string.Empty;
        public string? DefaultSettings { get; set; }
        public string? SettingsSchema { get; set; }
        public int RefreshSeconds { get; set; }
        public int DefaultWidth { get; set; }
    }

    /// <summary>A widget placed on a user's dashboard; Settings is the default settings merged with the user's own.</summary>
    public class DashboardWidgetInstanceItem
    {
        public int Id { get; set; }
        public int WidgetId { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public int RefreshSeconds { get; set; }
        public int Width { get; set; }
        public int SortOrder { get; set; }
        /// <summary>
        /// Nullable, so a placed widget can carry no settings at all.
        /// </summary>
        public string? Settings { get; set; }
        public string? SettingsSchema { get; set; }
    }

    /// <summary>A row of the widget administration list.</summary>
    public class WidgetAdminItem
    {
        public int Id { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string GroupName { get; set; } = string.Empty;
        public int RefreshSeconds { get; set; }
        public int DefaultWidth { get; set; }
        public bool IsActive { get; set; }
        public int SortOrder { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null, so a row with no permissions can still be
        /// enumerated.
        /// </summary>
        public List<string> PermissionNames { get; set; } = new();
    }

    /// <summary>The widget edit form; PermissionIds are the permission groups allowed to use it.</summary>
    public class WidgetAdminModel
    {
        public int Id { get; set; }
        /// <summary>
        /// Code, Type and GroupName are nullable here although the list types default them to empty
        /// text, so a form may arrive without them.
        /// </summary>
        public string? Code { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        public string? Type { get; set; }
        public string? GroupName { get; set; }
        public string? DefaultSettings { get; set; }
        public string? SettingsSchema { get; set; }
        public int RefreshSeconds { get; set; }
        /// <summary>
        /// A new form starts with width 6 and marked active, rather than width 0 and inactive, when
        /// the caller sets neither.
        /// </summary>
        public int DefaultWidth { get; set; } = 6;
        public bool IsActive { get; set; } = true;
        public int SortOrder { get; set; }
        /// <summary>
        /// Starts empty rather than null, so ids can be added or enumerated without a null check.
        /// </summary>
        public List<int> PermissionIds { get; set; } = new();
    }
}
