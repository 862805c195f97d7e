/*
 * Incoming shapes for notifications: sending by category system name, defining a category,
 * per-category user preferences, registering a device token, and filtering a paged list. Required
 * and length limits are DataAnnotations attributes, so they only reject input where model
 * validation runs.
 */
using Lada.Framework.Data.Enums;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Notifications;

// ── Incoming models ──────────────────────────────────────────────────────────

/// <summary>
/// Model để gửi thông báo theo SystemName
/// </summary>
public class SendNotificationModel
{
    /// <summary>
    /// The null! initializer only silences the compiler's nullable warning; a missing value is
    /// rejected by Required, and only during validation.
    /// </summary>
    [Required, MaxLength(128)]
    public string SystemName { get; set; } = null!;

    [MaxLength(256)]
    public string? Title { get; set; }

    [MaxLength(2048)]
    public string? Content { get; set; }

    [MaxLength(1024)]
    public string? ImageUrl { get; set; }

    [MaxLength(512)]
    public string? ActionUrl { get; set; }

    [MaxLength(2048)]
    public string? ActionData { get; set; }

    /// <summary>
    /// Scope is a plain int with no range attribute, so any number binds.
    /// </summary>
    public int Scope { get; set; }

    [MaxLength(1024)]
    public string? ScopeValue { get; set; }

    /// <summary>
    /// Nullable, so an omitted time stays null rather than becoming a default date.
    /// </summary>
    public DateTimeOffset? ScheduledAt { get; set; }

    public int? Priority { get; set; }
}

public class NotificationCategoryModel
{
    [Required, MaxLength(128)]
    public string SystemName { get; set; } = null!;

    [Required, MaxLength(256)]
    public string DisplayName { get; set; } = null!;

    [MaxLength(512)]
    public string? Description { get; set; }

    [Required, MaxLength(64)]
    public string GroupName { get; set; } = null!;

    [Required, MaxLength(128)]
    public string GroupDisplayName { get; set; } = null!;

    [MaxLength(64)]
    public string? Icon { get; set; }

    [MaxLength(32)]
    public string? Color { get; set; }

    [MaxLength(512)]
    public string? DefaultTitleTemplate { get; set; }

    [MaxLength(2048)]
    public string? DefaultContentTemplate { get; set; }

    [MaxLength(512)]
    public string? DefaultActionUrlTemplate { get; set; }

    /// <summary>
    /// An omitted priority binds as 1, not 0.
    /// </summary>
    public int DefaultPriority { get; set; } = 1;
    
    /// <summary>
    /// TargetAudience falls back to "all" when the payload leaves it out.
    /// </summary>
    [MaxLength(128)]
    public string TargetAudience { get; set; } = "all";
    
    /// <summary>
    /// Defaults to true, so a category created without this field is active.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public int SortOrder { get; set; }
}

public class UpdatePreferenceModel
{
    public int CategoryId { get; set; }
    public bool IsEnabled { get; set; }
    public bool InAppEnabled { get; set; }
    public bool PushEnabled { get; set; }
    public bool SoundEnabled { get; set; }
}

public class RegisterDeviceTokenModel
{
    [Required, MaxLength(512)]
    public string Token { get; set; } = null!;

    /// <summary>web | android | ios</summary>
    public int Platform { get; set; }

    [MaxLength(256)]
    public string? DeviceName { get; set; }

    /// <summary>Browser push only: subscription JSON.</summary>
    [MaxLength(2048)]
    public string? WebPushSubscription { get; set; }
}

public class NotificationFilter
{
    /// <summary>
    /// Page starts at 1 and PageSize at 20. No range attributes are present, so zero or negative
    /// values bind unchanged.
    /// </summary>
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
    /// <summary>
    /// Nullable bool, so it has three states: true, false or unset.
    /// </summary>
    public bool? IsRead { get; set; }
    public string? GroupName { get; set; }
    public string? CategorySystemName { get; set; }
}
