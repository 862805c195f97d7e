/*
 * Holds one notification category's names, group, look, default priority, templates, audience and
 * ordering.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Notifications;

/// <summary>A notification category as the administration screens show it.</summary>
public class NotificationCategoryDto
{
    public int Id { get; set; }
    /// <summary>
    /// Required texts start empty rather than null; optional ones are nullable.
    /// </summary>
    public string SystemName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string GroupName { get; set; } = string.Empty;
    public string GroupDisplayName { get; set; } = string.Empty;
    public string? Icon { get; set; }
    public string? Color { get; set; }
    public int DefaultPriority { get; set; }
    public string? DefaultTitleTemplate { get; set; }
    public string? DefaultContentTemplate { get; set; }
    public string? DefaultActionUrlTemplate { get; set; }
    /// <summary>
    /// Defaults to "all" when not set.
    /// </summary>
    public string TargetAudience { get; set; } = "all";
    public bool IsActive { get; set; }
    public int SortOrder { get; set; }
}
