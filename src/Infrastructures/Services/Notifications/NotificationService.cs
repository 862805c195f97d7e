/*
 * Creates, stores and delivers in-app notifications, and serves each user's inbox, preferences and
 * device tokens from the EF Core context. A send looks up an active category by system name and
 * builds one Notification row plus one UserNotification row per recipient. It saves them together,
 * pushes a SignalR "ReceiveNotification" message, then starts a fire-and-forget push through the
 * push service. Inbox reads and read or archive changes act on UserNotification rows filtered by
 * user id, and read changes push an "UnreadCountUpdated" message. Preferences default to enabled
 * when no row exists, and that default is what SendToUsersAsync checks.
 */
using System.Text.Json;
using Lada.Framework.Data.Domains.Notifications;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services.Notifications;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Notifications;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Notifications;
using Soldevel.BackEnd.Infrastructures.Hubs;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Notifications;

public class NotificationService : INotificationService
{
    /// <summary>
    /// Each method that pushes to clients calls SaveChangesAsync on this context first, so a client
    /// reacting to a push can already query the new rows.
    /// </summary>
    private readonly LadaDbContext _context;
    private readonly IHubContext<NotificationHub> _hubContext;
    private readonly ILogger<NotificationService> _logger;
    /// <summary>
    /// Used only inside the fire-and-forget tasks, whose exceptions are logged and never reach the
    /// caller; those tasks never touch _context.
    /// </summary>
    private readonly IPushNotificationService _pushService;

    public NotificationService(
        LadaDbContext context,
        IHubContext<NotificationHub> hubContext,
        ILogger<NotificationService> logger,
        IPushNotificationService pushService)
    {
        _context = context;
        _hubContext = hubContext;
        _logger = logger;
        _pushService = pushService;
    }

    /// <summary>
    /// Wraps the single id in a list, so every rule of SendToUsersAsync applies, including the
    /// per-user preference check.
    /// </summary>
    public async Task SendAsync(string systemName, int targetUserId, Dictionary<string, string> data = null, string titleOverride = null, string contentOverride = null)
    {
        await SendToUsersAsync(systemName, new List<int> { targetUserId }, data, titleOverride, contentOverride);
    }

    public async Task SendToUsersAsync(string systemName, List<int> userIds, Dictionary<string, string> data = null, string titleOverride = null, string contentOverride = null)
    {
        // An unknown or inactive category is logged as a warning, and nothing is saved or pushed.
        var category = await GetCategoryBySystemNameAsync(systemName);
        if (category == null)
        {
            _logger.LogWarning("NotificationService: Category '{SystemName}' not found. Skipping.", systemName);
            return;
        }

        // An override wins; otherwise the category template is rendered with data, falling back to
        // systemName for the title and an empty string for the content. ActionUrl has no override
        // and no fallback.
        var title = titleOverride ?? ReplaceTemplatePlaceholders(category.DefaultTitleTemplate ?? systemName, data);
        var content = contentOverride ?? ReplaceTemplatePlaceholders(category.DefaultContentTemplate ?? "", data);
        var actionUrl = ReplaceTemplatePlaceholders(category.DefaultActionUrlTemplate, data);

        // ScopeValue records every requested id, including users skipped later by their
        // preferences. ActionData keeps data as JSON and is null when no data was given.
        var notification = new Notification
        {
            Id = Guid.NewGuid(),
            Title = title,
            Content = content,
            CategoryId = category.Id,
            Priority = category.DefaultPriority,
            ActionUrl = actionUrl,
            ActionData = data != null ? JsonSerializer.Serialize(data) : null,
            Scope = 2, // Multiple users
            ScopeValue = string.Join(",", userIds),
            Status = 2, // Sent
            SentAt = DateTimeHelper.CurrentTime(),
            CreatedTime = DateTimeHelper.CurrentTime(),
            CreatedBy = 0, // System
            CreatedByUserName = "System"
        };

        _context.Notifications.Add(notification);

        var now = DateTimeHelper.CurrentTime();
        var userNotifications = new List<UserNotification>();

        // Runs one preference query per user and checks only IsEnabled, with a missing row
        // counting as enabled. Example: ids [4, 9] with user 9 disabled create a row for user 4
        // only, while ScopeValue stays "4,9".
        foreach (var userId in userIds)
        {
            var isEnabled = await IsNotificationEnabledForUserAsync(userId, category.Id);
            if (!isEnabled) continue;

            userNotifications.Add(new UserNotification
            {
                Id = Guid.NewGuid(),
                NotificationId = notification.Id,
                UserId = userId,
                IsRead = false,
                IsArchived = false,
                CreatedTime = now
            });
        }

        if (userNotifications.Any())
        {
            _context.UserNotifications.AddRange(userNotifications);
            // One save commits the Notification row and all its recipient rows together.
            await _context.SaveChangesAsync();

            var pushDto = new NotificationPushDto
            {
                Id = notification.Id,
                NotificationId = notification.Id,
                Title = title,
                Content = content,
                ImageUrl = notification.ImageUrl,
                ActionUrl = actionUrl,
                ActionData = notification.ActionData,
                Priority = notification.Priority,
                CategorySystemName = category.SystemName,
                CategoryIcon = category.Icon,
                CategoryColor = category.Color,
                CreatedTime = now
            };

            // Push via SignalR to groups
            foreach (var un in userNotifications)
            {
                // The same DTO is reused. Id is set to this recipient's UserNotification id before
                // each send, which is the id MarkAsReadAsync and DeleteAsync look up, while
                // NotificationId stays the shared id.
                pushDto.Id = un.Id;
                await _hubContext.Clients.Group($"user_{un.UserId}")
                    .SendAsync("ReceiveNotification", pushDto);
            }

            // Push Notifications (background)
            _ = Task.Run(async () =>
            {
                // Not awaited, so the method returns before the push completes, and a failure is
                // only logged.
                try
                {
                    var targetUserIds = userNotifications.Select(x => x.UserId).ToList();
                    // Caller data is forwarded unchanged when present; only a null data gets the
                    // notificationId and type keys.
                    await _pushService.SendToUsersAsync(targetUserIds, title, content, data ?? new Dictionary<string, string>
                    {
                        ["notificationId"] = notification.Id.ToString(),
                        ["type"] = systemName
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Push notification failed for '{SystemName}'", systemName);
                }
            });

            _logger.LogInformation("NotificationService: Sent '{SystemName}' to {Count} users", systemName, userNotifications.Count);
        }
        else
        {
            // When no recipient remains, the Notification row is still saved with no recipient
            // rows and nothing is pushed.
            await _context.SaveChangesAsync();
        }
    }

    public async Task SendToRoleAsync(string systemName, string roleName, Dictionary<string, string> data = null, string titleOverride = null, string contentOverride = null)
    {
        // Collects users of any role whose name equals roleName. If none match, nothing is saved,
        // whereas an empty list passed straight to SendToUsersAsync still saves a Notification
        // row.
        var userIds = await (from ur in _context.UserRoles
                             join r in _context.Roles on ur.RoleId equals r.Id
                             where r.Name == roleName
                             select ur.UserId).ToListAsync();
        if (userIds.Any())
        {
            await SendToUsersAsync(systemName, userIds, data, titleOverride, contentOverride);
        }
    }

    public async Task SendBroadcastAsync(string systemName, Dictionary<string, string> data = null, string titleOverride = null, string contentOverride = null)
    {
        var category = await GetCategoryBySystemNameAsync(systemName);
        // A missing or inactive category returns silently, without a log entry.
        if (category == null) return;

        var title = titleOverride ?? ReplaceTemplatePlaceholders(category.DefaultTitleTemplate ?? systemName, data);
        var content = contentOverride ?? ReplaceTemplatePlaceholders(category.DefaultContentTemplate ?? "", data);
        var actionUrl = ReplaceTemplatePlaceholders(category.DefaultActionUrlTemplate, data);

        // Scope 0 with no ScopeValue marks the notification as sent to everyone.
        var notification = new Notification
        {
            Id = Guid.NewGuid(),
            Title = title,
            Content = content,
            CategoryId = category.Id,
            Priority = category.DefaultPriority,
            ActionUrl = actionUrl,
            ActionData = data != null ? JsonSerializer.Serialize(data) : null,
            Scope = 0, // All
            Status = 2,
            SentAt = DateTimeHelper.CurrentTime(),
            CreatedTime = DateTimeHelper.CurrentTime(),
            CreatedBy = 0,
            CreatedByUserName = "System"
        };

        _context.Notifications.Add(notification);

        // Get all active users
        var userIds = await _context.Users.Where(u => !u.IsDeleted).Select(u => u.Id).ToListAsync();
        var now = DateTimeHelper.CurrentTime();

        // Every non-deleted user gets a row; preferences are not consulted for broadcasts.
        var userNotifications = userIds.Select(userId => new UserNotification
        {
            Id = Guid.NewGuid(),
            NotificationId = notification.Id,
            UserId = userId,
            IsRead = false,
            IsArchived = false,
            CreatedTime = now
        }).ToList();

        _context.UserNotifications.AddRange(userNotifications);
        await _context.SaveChangesAsync();

        var pushDto = new NotificationPushDto
        {
            Id = notification.Id,
            NotificationId = notification.Id,
            Title = title,
            Content = content,
            ActionUrl = actionUrl,
            Priority = notification.Priority,
            CategorySystemName = category.SystemName,
            CategoryIcon = category.Icon,
            CategoryColor = category.Color,
            CreatedTime = now
        };

        // One message reaches every connected client, so Id carries the notification id rather
        // than a per-user row id, and ImageUrl and ActionData are not set.
        await _hubContext.Clients.All.SendAsync("ReceiveNotification", pushDto);

        // Push Notifications (background)
        _ = Task.Run(async () =>
        {
            try
            {
                // Pushes to the full user list with the fixed notificationId and type keys; the
                // caller's data is not forwarded here.
                await _pushService.SendToUsersAsync(userIds, title, content, new Dictionary<string, string>
                {
                    ["notificationId"] = notification.Id.ToString(),
                    ["type"] = systemName
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Push notification failed for broadcast '{SystemName}'", systemName);
            }
        });
    }

    /// <summary>
    /// Throws InvalidOperationException for an unknown or inactive category; otherwise returns the
    /// new notification id, whether it was delivered now or only scheduled.
    /// </summary>
    public async Task<Guid> SendFromAdminAsync(SendNotificationModel model, int senderId)
    {
        var category = await GetCategoryBySystemNameAsync(model.SystemName);
        if (category == null)
            throw new InvalidOperationException($"Category '{model.SystemName}' not found");

        // Title and content fall back to the raw category templates without placeholder rendering.
        // A scheduled send gets Status 1 and a null SentAt, and an immediate one gets Status 2 and
        // the current time.
        var notification = new Notification
        {
            Id = Guid.NewGuid(),
            Title = model.Title ?? category.DefaultTitleTemplate ?? model.SystemName,
            Content = model.Content ?? category.DefaultContentTemplate ?? "",
            ImageUrl = model.ImageUrl,
            CategoryId = category.Id,
            Priority = model.Priority ?? category.DefaultPriority,
            ActionUrl = model.ActionUrl,
            ActionData = model.ActionData,
            Scope = model.Scope,
            ScopeValue = model.ScopeValue,
            SenderId = senderId,
            ScheduledAt = model.ScheduledAt,
            Status = model.ScheduledAt.HasValue ? 1 : 2,
            SentAt = model.ScheduledAt.HasValue ? null : DateTimeHelper.CurrentTime(),
            CreatedTime = DateTimeHelper.CurrentTime(),
            CreatedBy = senderId,
            CreatedByUserName = "Admin"
        };

        _context.Notifications.Add(notification);

        // If not scheduled, deliver immediately
        if (!model.ScheduledAt.HasValue)
        {
            // Recipients come from Scope and ScopeValue, with no preference check.
            var userIds = await ResolveTargetUsersAsync(model.Scope, model.ScopeValue);
            var now = DateTimeHelper.CurrentTime();
            var userNotifications = userIds.Select(uid => new UserNotification
            {
                Id = Guid.NewGuid(),
                NotificationId = notification.Id,
                UserId = uid,
                IsRead = false,
                IsArchived = false,
                CreatedTime = now
            }).ToList();

            _context.UserNotifications.AddRange(userNotifications);
            await _context.SaveChangesAsync();

            var pushDto = new NotificationPushDto
            {
                Id = notification.Id,
                NotificationId = notification.Id,
                Title = notification.Title,
                Content = notification.Content,
                ImageUrl = notification.ImageUrl,
                ActionUrl = notification.ActionUrl,
                ActionData = notification.ActionData,
                Priority = notification.Priority,
                CategorySystemName = category.SystemName,
                CategoryIcon = category.Icon,
                CategoryColor = category.Color,
                CreatedTime = now
            };

            // Scope 0 goes to every connection carrying the notification id; other scopes go to
            // each user's group carrying that user's row id, as in SendToUsersAsync.
            if (model.Scope == 0)
            {
                await _hubContext.Clients.All.SendAsync("ReceiveNotification", pushDto);
            }
            else
            {
                foreach (var un in userNotifications)
                {
                    pushDto.Id = un.Id;
                    await _hubContext.Clients.Group($"user_{un.UserId}")
                        .SendAsync("ReceiveNotification", pushDto);
                }
            }

            // Push Notifications (background)
            _ = Task.Run(async () =>
            {
                try
                {
                    // The task captures the resolved userIds, so the push reaches the same users
                    // who got rows.
                    await _pushService.SendToUsersAsync(userIds, notification.Title, notification.Content, new Dictionary<string, string>
                    {
                        ["notificationId"] = notification.Id.ToString(),
                        ["type"] = model.SystemName
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Push notification failed for admin send");
                }
            });
        }
        else
        {
            // For a scheduled send only the Notification row is saved; no recipient rows or pushes
            // are produced here.
            await _context.SaveChangesAsync();
        }

        return notification.Id;
    }

    public async Task<NotificationListResult> GetUserNotificationsAsync(int userId, NotificationFilter filter)
    {
        // Archived rows never appear; the optional filters narrow this base query.
        var query = _context.UserNotifications
            .Include(un => un.Notification)
                .ThenInclude(n => n.Category)
            .Where(un => un.UserId == userId && !un.IsArchived)
            .AsQueryable();

        if (filter.IsRead.HasValue)
            query = query.Where(un => un.IsRead == filter.IsRead.Value);

        if (!string.IsNullOrEmpty(filter.GroupName))
            query = query.Where(un => un.Notification.Category.GroupName == filter.GroupName);

        if (!string.IsNullOrEmpty(filter.CategorySystemName))
            query = query.Where(un => un.Notification.Category.SystemName == filter.CategorySystemName);

        // totalCount follows the filters so paging matches the items, while unreadCount ignores
        // them, so it stays the same whichever filter is applied.
        var totalCount = await query.CountAsync();
        var unreadCount = await _context.UserNotifications
            .Where(un => un.UserId == userId && !un.IsArchived && !un.IsRead)
            .CountAsync();

        // Newest first with a 1-based Page: Page 3 and PageSize 10 skip 20 rows and take items 21
        // to 30. A null CreatedTime is shown as the current time.
        var items = await query
            .OrderByDescending(un => un.CreatedTime)
            .Skip((filter.Page - 1) * filter.PageSize)
            .Take(filter.PageSize)
            .Select(un => new UserNotificationDto
            {
                Id = un.Id,
                NotificationId = un.NotificationId,
                Title = un.Notification.Title,
                Content = un.Notification.Content,
                ImageUrl = un.Notification.ImageUrl,
                ActionUrl = un.Notification.ActionUrl,
                ActionData = un.Notification.ActionData,
                Priority = un.Notification.Priority,
                IsRead = un.IsRead,
                ReadAt = un.ReadAt,
                CreatedTime = un.CreatedTime ?? DateTimeHelper.CurrentTime(),
                CategorySystemName = un.Notification.Category.SystemName,
                CategoryDisplayName = un.Notification.Category.DisplayName,
                CategoryGroupName = un.Notification.Category.GroupName,
                CategoryGroupDisplayName = un.Notification.Category.GroupDisplayName,
                CategoryIcon = un.Notification.Category.Icon,
                CategoryColor = un.Notification.Category.Color
            }).ToListAsync();

        return new NotificationListResult
        {
            Items = items,
            TotalCount = totalCount,
            UnreadCount = unreadCount,
            Page = filter.Page,
            PageSize = filter.PageSize
        };
    }

    /// <summary>
    /// Same predicate as the unreadCount in GetUserNotificationsAsync, so both report the same
    /// number.
    /// </summary>
    public async Task<int> GetUnreadCountAsync(int userId)
    {
        return await _context.UserNotifications
            .Where(un => un.UserId == userId && !un.IsRead && !un.IsArchived)
            .CountAsync();
    }

    public async Task MarkAsReadAsync(int userId, Guid userNotificationId)
    {
        // Matching on userId as well means another user's row id finds nothing and changes
        // nothing.
        var un = await _context.UserNotifications
            .FirstOrDefaultAsync(x => x.Id == userNotificationId && x.UserId == userId);
        // An already read or missing row causes no write and no push. The count is taken after the
        // save, so the pushed number includes this change.
        if (un != null && !un.IsRead)
        {
            un.IsRead = true;
            un.ReadAt = DateTimeHelper.CurrentTime();
            await _context.SaveChangesAsync();

            var count = await GetUnreadCountAsync(userId);
            await _hubContext.Clients.Group($"user_{userId}").SendAsync("UnreadCountUpdated", count);
        }
    }

    public async Task MarkAllAsReadAsync(int userId)
    {
        var now = DateTimeHelper.CurrentTime();
        // Archived unread rows are left untouched, and every updated row gets the same ReadAt.
        var unread = await _context.UserNotifications
            .Where(un => un.UserId == userId && !un.IsRead && !un.IsArchived)
            .ToListAsync();

        foreach (var un in unread)
        {
            un.IsRead = true;
            un.ReadAt = now;
        }

        await _context.SaveChangesAsync();
        // Pushes 0 without recounting, even when nothing was unread.
        await _hubContext.Clients.Group($"user_{userId}").SendAsync("UnreadCountUpdated", 0);
    }

    public async Task DeleteAsync(int userId, Guid userNotificationId)
    {
        var un = await _context.UserNotifications
            .FirstOrDefaultAsync(x => x.Id == userNotificationId && x.UserId == userId);
        if (un != null)
        {
            // Archiving is a soft delete: the row stays but drops out of the list and both unread
            // counts.
            un.IsArchived = true;
            await _context.SaveChangesAsync();
        }
    }

    public async Task<List<NotificationPreferenceDto>> GetPreferencesAsync(int userId)
    {
        // Only active categories are returned, so preference rows for inactive categories are
        // ignored.
        var categories = await _context.NotificationCategories
            .Where(c => c.IsActive)
            .OrderBy(c => c.SortOrder)
            .ToListAsync();

        // Grouping keeps the first row per category, so duplicate preference rows don't make
        // ToDictionary throw.
        var existingPrefs = (await _context.NotificationPreferences
            .Where(p => p.UserId == userId)
            .ToListAsync())
            .GroupBy(p => p.CategoryId)
            .ToDictionary(g => g.Key, g => g.First());

        return categories.Select(cat =>
        {
            existingPrefs.TryGetValue(cat.Id, out var pref);
            // A category without a stored preference is reported with Id 0 and every flag true,
            // matching the default in IsNotificationEnabledForUserAsync.
            return new NotificationPreferenceDto
            {
                Id = pref?.Id ?? 0,
                CategoryId = cat.Id,
                CategorySystemName = cat.SystemName,
                CategoryDisplayName = cat.DisplayName,
                CategoryGroupName = cat.GroupName,
                CategoryGroupDisplayName = cat.GroupDisplayName,
                IsEnabled = pref?.IsEnabled ?? true,
                InAppEnabled = pref?.InAppEnabled ?? true,
                PushEnabled = pref?.PushEnabled ?? true,
                SoundEnabled = pref?.SoundEnabled ?? true
            };
        }).ToList();
    }

    public async Task UpdatePreferencesAsync(int userId, List<UpdatePreferenceModel> preferences)
    {
        // Updates or inserts one row per category with a query each, and a single save at the end
        // writes them all.
        foreach (var model in preferences)
        {
            var existing = await _context.NotificationPreferences
                .FirstOrDefaultAsync(p => p.UserId == userId && p.CategoryId == model.CategoryId);

            if (existing != null)
            {
                existing.IsEnabled = model.IsEnabled;
                existing.InAppEnabled = model.InAppEnabled;
                existing.PushEnabled = model.PushEnabled;
                existing.SoundEnabled = model.SoundEnabled;
            }
            else
            {
                _context.NotificationPreferences.Add(new NotificationPreference
                {
                    UserId = userId,
                    CategoryId = model.CategoryId,
                    IsEnabled = model.IsEnabled,
                    InAppEnabled = model.InAppEnabled,
                    PushEnabled = model.PushEnabled,
                    SoundEnabled = model.SoundEnabled,
                    CreatedTime = DateTimeHelper.CurrentTime(),
                    CreatedBy = userId
                });
            }
        }
        await _context.SaveChangesAsync();
    }

    public async Task RegisterDeviceTokenAsync(int userId, RegisterDeviceTokenModel model)
    {
        // Looked up by Token and Platform, not by user, so a device registered again under another
        // user moves to that user and is reactivated.
        var existing = await _context.DeviceTokens
            .FirstOrDefaultAsync(d => d.Token == model.Token && d.Platform == model.Platform);

        if (existing != null)
        {
            existing.UserId = userId;
            existing.DeviceName = model.DeviceName;
            existing.WebPushSubscription = model.WebPushSubscription;
            existing.LastActiveAt = DateTimeHelper.CurrentTime();
            existing.IsActive = true;
        }
        else
        {
            _context.DeviceTokens.Add(new Lada.Framework.Data.Domains.Notifications.DeviceToken
            {
                UserId = userId,
                Token = model.Token,
                Platform = model.Platform,
                DeviceName = model.DeviceName,
                WebPushSubscription = model.WebPushSubscription,
                LastActiveAt = DateTimeHelper.CurrentTime(),
                IsActive = true,
                CreatedTime = DateTimeHelper.CurrentTime(),
                CreatedBy = userId
            });
        }
        await _context.SaveChangesAsync();
    }

    public async Task RemoveDeviceTokenAsync(int userId, int tokenId)
    {
        // Only the owner's token matches; it is deactivated rather than removed, and a missing one
        // does nothing.
        var token = await _context.DeviceTokens
            .FirstOrDefaultAsync(d => d.Id == tokenId && d.UserId == userId);
        if (token != null)
        {
            token.IsActive = false;
            await _context.SaveChangesAsync();
        }
    }

    #region Private Helpers

    private async Task<NotificationCategory> GetCategoryBySystemNameAsync(string systemName)
    {
        // Inactive categories are treated exactly like missing ones by every send method.
        return await _context.NotificationCategories
            .FirstOrDefaultAsync(c => c.SystemName == systemName && c.IsActive);
    }

    private async Task<bool> IsNotificationEnabledForUserAsync(int userId, int categoryId)
    {
        var pref = await _context.NotificationPreferences
            .FirstOrDefaultAsync(p => p.UserId == userId && p.CategoryId == categoryId);
        // No preference row means the user receives the notification.
        return pref?.IsEnabled ?? true; // Default: enabled
    }

    private async Task<List<int>> ResolveTargetUsersAsync(int scope, string scopeValue)
    {
        // Scope 0 is every non-deleted user, 1 is users of the permission id in scopeValue, and 2
        // and 3 both read a comma-separated id list. Any other value gives no recipients. Listed
        // ids are not checked against the Users table.
        return scope switch
        {
            0 => await _context.Users.Where(u => !u.IsDeleted).Select(u => u.Id).ToListAsync(),
            1 => await ResolvePermissionUsersAsync(scopeValue),
            2 => ParseUserIds(scopeValue),
            3 => ParseUserIds(scopeValue),
            _ => new List<int>()
        };
    }

    private async Task<List<int>> ResolvePermissionUsersAsync(string permissionIdStr)
    {
        // An empty or non-numeric scopeValue yields no recipients instead of throwing.
        if (string.IsNullOrEmpty(permissionIdStr) || !int.TryParse(permissionIdStr, out var permissionId))
            return new List<int>();

        return await _context.Users
            .Where(u => !u.IsDeleted && u.PermissionId == permissionId)
            .Select(u => u.Id)
            .ToListAsync();
    }

    private static List<int> ParseUserIds(string value)
    {
        if (string.IsNullOrEmpty(value)) return new List<int>();
        // Example: "5, x,,7,-2" splits to "5", " x", "7" and "-2", which parse to 5, 0, 7 and -2,
        // and keeping ids above zero gives [5, 7]. Duplicates such as "3,3" are kept.
        return value.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => int.TryParse(s.Trim(), out var id) ? id : 0)
            .Where(id => id > 0)
            .ToList();
    }

    private static string ReplaceTemplatePlaceholders(string template, Dictionary<string, string> data)
    {
        // SendToUsersAsync and SendBroadcastAsync render through this call; SendFromAdminAsync
        // stores its templates unrendered.
        return NotificationTemplate.Render(template, data);
    }

    #endregion
}
